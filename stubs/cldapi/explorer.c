/*
 * Stand-in de explorer.exe (el Explorador de Windows) para Linux: no es el programa real.
 * Pasa el pedido al proceso que conectó la raíz con libcldapi.so, por el socket
 * <raíz>.cldapi.sock del primer ancestro de la ruta que lo tenga (o $CLDAPI_SOCKET), y muestra
 * lo que pasó en stdout y, si está $EXPLORER_LOG, al final de ese archivo. Fuera de toda raíz,
 * lista la carpeta o muestra el archivo por su cuenta (con el mismo código de libcldapi.so).
 *   explorer.exe <carpeta|archivo>      explorer.exe /delete <ruta>      explorer.exe /move <origen> <destino>
 * Salida: 0 bien, 1 error o vetado (o sin proveedor), 2 uso.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

int cldapi_explorador(const char *orden, const char *a, const char *b, FILE *out);

static char *absoluta(const char *s)
{
    char *t = strdup(s), *r, cwd[PATH_MAX];
    for (char *p = t; *p; p++) if (*p == '\\') *p = '/';
    if (t[0] == '/' || !getcwd(cwd, sizeof cwd)) return t;
    if (asprintf(&r, "%s/%s", cwd, t) < 0) exit(1);
    free(t);
    return r;
}

/* $CLDAPI_SOCKET, o <ancestro>.cldapi.sock del ancestro más cercano (la ruta misma incluida). */
static char *buscar_socket(const char *ruta)
{
    char *t = strdup(ruta), *s, *barra;
    struct stat st;
    if (getenv("CLDAPI_SOCKET")) return free(t), strdup(getenv("CLDAPI_SOCKET"));
    for (;;) {
        size_t n = strlen(t);
        while (n > 1 && t[n - 1] == '/') t[--n] = 0;
        if (asprintf(&s, "%s.cldapi.sock", t) < 0) exit(1);
        if (stat(s, &st) == 0 && S_ISSOCK(st.st_mode)) return free(t), s;
        free(s);
        if (!(barra = strrchr(t, '/')) || barra == t) break;
        *barra = 0;
    }
    free(t);
    return NULL;
}

/* Manda "orden\ta[\tb]\n" y lee "código\n" + texto. */
static int preguntar(const char *sock, const char *orden, const char *a, const char *b, FILE *out)
{
    struct sockaddr_un sa = {.sun_family = AF_UNIX};
    int fd = socket(AF_UNIX, SOCK_STREAM, 0), res = -1;
    char *req, buf[65536];
    ssize_t k;
    snprintf(sa.sun_path, sizeof sa.sun_path, "%s", sock);
    if (connect(fd, (struct sockaddr *)&sa, sizeof sa) != 0) {
        fprintf(out, "error: no hay proveedor conectado (%s: %s)\n", sock, strerror(errno));
        return 1;
    }
    if (asprintf(&req, "%s\t%s%s%s\n", orden, a, b ? "\t" : "", b ? b : "") < 0) exit(1);
    if (write(fd, req, strlen(req)) < 0) fprintf(out, "error: %s\n", strerror(errno));
    shutdown(fd, SHUT_WR);
    free(req);
    while ((k = read(fd, buf, sizeof buf)) > 0 || (k < 0 && errno == EINTR)) {
        char *p = buf;
        if (k < 0) continue;
        if (res < 0) {   /* la primera línea es el código */
            char *nl = memchr(buf, '\n', k);
            res = atoi(buf);
            if (!nl) continue;
            k -= nl + 1 - buf; p = nl + 1;
        }
        fwrite(p, 1, k, out);
    }
    close(fd);
    if (res < 0) fprintf(out, "error: el proveedor cortó sin responder (%s)\n", sock);
    return res < 0 ? 1 : res;
}

int main(int argc, char **argv)
{
    const char *orden = "abrir";
    char *a, *b = NULL, *sock, *cuerpo = NULL;
    size_t largo = 0;
    int i = 1, res;
    int borrar = argc > 1 && !strcasecmp(argv[1], "/delete"), mover = argc > 1 && !strcasecmp(argv[1], "/move");
    if (argc < 2 || (borrar && argc != 3) || (mover && argc != 4)) {
        fprintf(stderr, "uso: explorer.exe <carpeta|archivo> | /delete <ruta> | /move <origen> <destino>\n");
        return 2;
    }
    if (borrar) orden = "borrar", i = 2;
    if (mover) orden = "mover", i = 2, b = argv[3];
    a = argv[i];
    for (int j = i + 1; !borrar && !mover && j < argc; j++)   /* Process.Start("explorer.exe", ruta con espacios) */
        if (asprintf(&a, "%s %s", a, argv[j]) < 0) return 1;
    a = absoluta(a);
    if (b) b = absoluta(b);

    FILE *out = open_memstream(&cuerpo, &largo);
    if (strpbrk(a, "\t\n") || (b && strpbrk(b, "\t\n")))
        res = 1, fprintf(out, "error: ruta con tabulador o salto de línea\n");
    else if ((sock = buscar_socket(a))) res = preguntar(sock, orden, a, b, out), free(sock);
    else res = cldapi_explorador(orden, a, b, out);
    fclose(out);

    fwrite(cuerpo, 1, largo, stdout);
    const char *log = getenv("EXPLORER_LOG");
    FILE *f = log && *log ? fopen(log, "a") : NULL;
    if (f) {
        fprintf(f, "explorer.exe");
        for (int j = 1; j < argc; j++) fprintf(f, " %s", argv[j]);
        fprintf(f, "\n");
        fwrite(cuerpo, 1, largo, f);
        fprintf(f, "%s[salida %d]\n", largo && cuerpo[largo - 1] != '\n' ? "\n" : "", res);
        fclose(f);
    }
    free(cuerpo);
    return res;
}
