/*
 * Stand-in de cldapi.dll (Cloud Files API de Windows) para Mono en Linux: no es la API real.
 *
 * Hace, sobre el disco de verdad, lo que el filtro de Windows hace detrás del Explorador:
 * los placeholders son carpetas y archivos VACÍOS (deshidratados), y de cada uno se recuerda
 * su tamaño, identidad, si está poblada (carpeta) o hidratado (archivo) y si está
 * sincronizado: en memoria y, como el filtro, en el disco (<raíz>.cldapi.estado), donde otra
 * conexión a la misma raíz lo vuelve a encontrar. El "Explorador" (stubs/bin/explorer.exe)
 * habla con este proceso por un socket Unix, <raíz>.cldapi.sock (o $CLDAPI_SOCKET), y sus
 * pedidos se vuelven callbacks del proveedor (FETCH_PLACEHOLDERS, FETCH_DATA, NOTIFY_DELETE,
 * NOTIFY_RENAME) que se contestan con CfExecute. Diseños de estructuras: los de cfapi.h en 64 bits.
 * Las cadenas que cruzan son UTF-16; "\" en una ruta se lee como "/".
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define EXPORTA __attribute__((visibility("default")))
typedef int32_t HRESULT;
#define HR_NO_EXISTE    ((HRESULT)0x80070002)
#define HR_SIN_RUTA     ((HRESULT)0x80070003)
#define HR_ACCESO       ((HRESULT)0x80070005)
#define HR_ARGUMENTO    ((HRESULT)0x80070057)
#define HR_YA_EXISTE    ((HRESULT)0x800700B7)
#define HR_YA_CONECTADO ((HRESULT)0x8007017A)
#define HR_NO_HALLADO   ((HRESULT)0x80070490)
#define HR_FALLO        ((HRESULT)0x80004005)

enum { FETCH_DATA = 0, FETCH_PLACEHOLDERS = 3, NOTIFY_DELETE = 9, NOTIFY_RENAME = 11, TIPOS = 13 };
enum { TRANSFER_DATA = 0, TRANSFER_PLACEHOLDERS = 4, ACK_DELETE = 6, ACK_RENAME = 7 };

typedef void (*CF_CALLBACK)(const void *info, const void *params);
typedef struct { uint32_t Type; CF_CALLBACK Callback; } CF_CALLBACK_REGISTRATION;

typedef struct {
    uint32_t StructSize;
    int64_t ConnectionKey;
    void *CallbackContext;
    const uint16_t *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const uint16_t *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    void *CorrelationVector, *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;
_Static_assert(sizeof(CF_CALLBACK_INFO) == 152 && offsetof(CF_CALLBACK_INFO, NormalizedPath) == 104
               && offsetof(CF_CALLBACK_INFO, RequestKey) == 144, "CF_CALLBACK_INFO");

typedef struct {
    uint32_t StructSize, Type;
    int64_t ConnectionKey, TransferKey;
    const void *CorrelationVector, *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;
_Static_assert(offsetof(CF_OPERATION_INFO, RequestKey) == 40, "CF_OPERATION_INFO");

typedef struct {
    const uint16_t *RelativeFileName;
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; /* FsMetadata.BasicInfo */
    uint32_t FileAttributes;
    int64_t FileSize;                                                /* FsMetadata.FileSize */
    const void *FileIdentity;
    uint32_t FileIdentityLength, Flags;
    int32_t Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;
_Static_assert(sizeof(CF_PLACEHOLDER_CREATE_INFO) == 88 && offsetof(CF_PLACEHOLDER_CREATE_INFO, FileSize) == 48
               && offsetof(CF_PLACEHOLDER_CREATE_INFO, Result) == 72, "CF_PLACEHOLDER_CREATE_INFO");

/* ---- Estado: todo bajo un solo mutex ---- */

typedef struct reg {            /* lo que el filtro sabe de un placeholder */
    struct reg *sig;
    char *ruta;
    dev_t dev; ino_t ino; int64_t nacio;   /* qué archivo es: inodo y fecha de nacimiento */
    int64_t tam;
    unsigned char *ident; uint32_t nident;
    int dir, deshidratado, poblado, ensync;
    struct timespec atime, mtime;
} reg;

typedef struct pend {           /* un pedido del Explorador esperando su CfExecute */
    struct pend *sig;
    int64_t conexion, tkey, rkey;
    uint32_t tipo;
    char *ruta;
    int hecho; int32_t estado;
} pend;

typedef struct {                /* la raíz conectada (se copia por valor para usarla sin el mutex) */
    int64_t clave;
    char raiz[PATH_MAX];
    CF_CALLBACK tabla[TIPOS];
    void *contexto;
} conexion;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static reg *regs;
static pend *pends;
static conexion actual;         /* una sola raíz por proceso; clave 0 = sin conectar */
static int escucha = -1;        /* el socket del canal del Explorador */
static pthread_t hilo_escucha;
static int64_t contador = 0x1000;

static void traza(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void traza(const char *fmt, ...)
{
    if (!getenv("CLDAPI_TRAZA")) return;
    va_list ap; va_start(ap, fmt);
    fputs("cldapi: ", stderr); vfprintf(stderr, fmt, ap); fputc('\n', stderr);
    va_end(ap);
}

/* ---- UTF-16 <-> UTF-8 y rutas ---- */

static char *de16(const uint16_t *s)
{
    if (!s) return NULL;
    size_t n = 0; while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return o;
}

static uint16_t *a16(const char *s)
{
    const unsigned char *u = (const unsigned char *)s;
    uint16_t *o = malloc((strlen(s) + 1) * 2), *p = o;
    while (*u) {
        uint32_t c = *u++;
        int mas = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (mas) c &= 0x3F >> mas;
        while (mas-- && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 | c >> 10; *p++ = 0xDC00 | (c & 0x3FF); }
        else *p++ = c;
    }
    *p = 0;
    return o;
}

/* Ruta absoluta limpia: "\" → "/", sin "//", "." ni "..", sin "/" final. */
static char *normal(const char *s)
{
    char *o = malloc(strlen(s) + 2);
    size_t n = 0;
    o[0] = 0;
    while (*s) {
        while (*s == '/' || *s == '\\') s++;
        size_t l = strcspn(s, "/\\");
        if (l == 0) break;
        if (l == 2 && s[0] == '.' && s[1] == '.') { while (n > 0 && o[--n] != '/') ; }
        else if (!(l == 1 && s[0] == '.')) { o[n++] = '/'; memcpy(o + n, s, l); n += l; }
        o[n] = 0;
        s += l;
    }
    if (n == 0) strcpy(o, "/");
    return o;
}

static char *unir(const char *a, const char *b)
{
    char *t, *r;
    if (asprintf(&t, "%s/%s", a, b) < 0) abort();
    r = normal(t); free(t);
    return r;
}

/* La parte de `ruta` bajo `raiz` ("" si es la raíz misma), o NULL si está fuera. */
static const char *bajo(const char *raiz, const char *ruta)
{
    size_t n = strlen(raiz);
    if (strncmp(raiz, ruta, n) != 0) return NULL;
    if (ruta[n] == 0) return ruta + n;
    return ruta[n] == '/' ? ruta + n + 1 : NULL;
}

/* NormalizedPath: la raíz sin sus dos primeros caracteres (la "unidad"), luego "\" y lo de abajo con "\". */
static uint16_t *normalizada(const char *raiz, const char *ruta)
{
    const char *rel = bajo(raiz, ruta);
    char *t;
    if (!rel) t = strdup(strlen(ruta) > 2 ? ruta + 2 : "");
    else if (asprintf(&t, "%s%s%s", strlen(raiz) > 2 ? raiz + 2 : "", *rel ? "\\" : "", rel) < 0) abort();
    if (rel) for (char *p = t + (strlen(raiz) > 2 ? strlen(raiz) - 2 : 0); *p; p++) if (*p == '/') *p = '\\';
    uint16_t *r = a16(t);
    free(t);
    return r;
}

static struct timespec de_filetime(int64_t ft)
{
    struct timespec t = {0, UTIME_OMIT};
    if (ft > 0) {
        int64_t x = ft - 116444736000000000LL;
        t.tv_sec = x / 10000000; t.tv_nsec = (x % 10000000) * 100;
        if (t.tv_nsec < 0) { t.tv_sec--; t.tv_nsec += 1000000000; }
    }
    return t;
}

/* open() para escribir que también entra a un archivo de solo lectura (lo habilita un momento). */
static int abrir_escritura(const char *ruta, int flags)
{
    int fd = open(ruta, flags);
    struct stat st;
    if (fd < 0 && errno == EACCES && stat(ruta, &st) == 0 && chmod(ruta, st.st_mode | S_IWUSR) == 0) {
        fd = open(ruta, flags);
        chmod(ruta, st.st_mode);
    }
    return fd;
}

/* ---- Registros (con el mutex tomado) ---- */

static void soltar_reg(reg *r) { free(r->ruta); free(r->ident); free(r); }

/* Qué archivo hay en `ruta`: inodo y, si el disco la da, fecha de nacimiento (un inodo reusado
 * por un archivo nuevo no hereda el registro del viejo). */
static int mirar(const char *ruta, struct stat *st, int64_t *nacio)
{
    struct statx sx;
    if (lstat(ruta, st) != 0) return -1;
    *nacio = statx(AT_FDCWD, ruta, AT_SYMLINK_NOFOLLOW, STATX_BTIME, &sx) == 0 && (sx.stx_mask & STATX_BTIME)
             ? sx.stx_btime.tv_sec * 1000000000LL + sx.stx_btime.tv_nsec : 0;
    return 0;
}

static int es(const reg *r, const struct stat *st, int64_t nacio)
{
    return r->ino == st->st_ino && r->dev == st->st_dev && r->nacio == nacio;
}

/* El estado en el disco, como lo guarda el filtro: <raíz>.cldapi.estado, junto a la raíz (no dentro,
 * donde tocarlo se vería como un cambio del archivo). Por registro: la cabecera, la ruta bajo la raíz
 * y la identidad. Otra conexión a la misma raíz, en este proceso o en otro, lo vuelve a leer. */
typedef struct { int64_t dev, ino, nacio, tam; uint32_t nruta, nident; uint8_t dir, deshidratado, poblado, ensync; } guardado;

static char *ruta_estado(const char *raiz)
{
    char *s;
    if (asprintf(&s, "%s.cldapi.estado", raiz) < 0) abort();
    return s;
}

/* Reescribe el estado de la raíz conectada (con el mutex tomado). */
static void guardar(void)
{
    char *ruta, *tmp;
    FILE *f;
    if (!actual.clave) return;
    ruta = ruta_estado(actual.raiz);
    if (asprintf(&tmp, "%s.tmp", ruta) < 0) abort();
    f = fopen(tmp, "wb");
    for (reg *r = regs; f && r; r = r->sig) {
        const char *rel = bajo(actual.raiz, r->ruta);
        if (!rel) continue;
        guardado g = {r->dev, r->ino, r->nacio, r->tam, strlen(rel), r->nident, r->dir, r->deshidratado, r->poblado, r->ensync};
        fwrite(&g, sizeof g, 1, f); fwrite(rel, 1, g.nruta, f); fwrite(r->ident, 1, g.nident, f);
    }
    if (f && fclose(f) == 0) rename(tmp, ruta); else unlink(tmp);
    free(ruta); free(tmp);
}

/* Lee el estado guardado de `raiz` (con el mutex tomado): cada registro cuyo archivo sigue ahí. */
static void cargar(const char *raiz)
{
    char *ruta = ruta_estado(raiz), *rel;
    FILE *f = fopen(ruta, "rb");
    guardado g;
    struct stat st;
    free(ruta);
    while (f && fread(&g, sizeof g, 1, f) == 1) {
        reg *r = calloc(1, sizeof *r);
        rel = calloc(1, g.nruta + 1);
        r->ident = g.nident ? malloc(g.nident) : NULL; r->nident = g.nident;
        if (fread(rel, 1, g.nruta, f) != g.nruta || fread(r->ident, 1, g.nident, f) != g.nident) {
            free(rel); soltar_reg(r);
            break;
        }
        r->ruta = *rel ? unir(raiz, rel) : strdup(raiz);
        free(rel);
        r->dev = g.dev; r->ino = g.ino; r->tam = g.tam;
        r->dir = g.dir; r->deshidratado = g.deshidratado; r->poblado = g.poblado; r->ensync = g.ensync;
        if (mirar(r->ruta, &st, &r->nacio) != 0 || !es(r, &st, g.nacio)) { soltar_reg(r); continue; }
        r->atime = st.st_atim; r->mtime = st.st_mtim;
        r->sig = regs; regs = r;
    }
    if (f) fclose(f);
}

static void olvidar_todo(void)
{
    while (regs) { reg *r = regs; regs = r->sig; soltar_reg(r); }
}

/* El registro de una ruta que existe. Si se movió por fuera (el mismo archivo, y en su ruta vieja
 * ya no está) se lo reencuentra; si alguien llenó un archivo deshidratado, ya está hidratado. */
static reg *buscar(const char *ruta)
{
    struct stat st, sv;
    int64_t nacio, nv;
    reg *r = NULL, **pp;
    if (mirar(ruta, &st, &nacio) != 0) return NULL;
    for (pp = &regs; *pp && strcmp((*pp)->ruta, ruta) != 0; pp = &(*pp)->sig) ;
    if (*pp && es(*pp, &st, nacio)) r = *pp;
    else {
        if (*pp) { reg *x = *pp; *pp = x->sig; soltar_reg(x); }   /* otro archivo ocupa esa ruta */
        for (reg *x = regs; x && !r; x = x->sig)
            if (es(x, &st, nacio) && (mirar(x->ruta, &sv, &nv) != 0 || !es(x, &sv, nv))) {
                free(x->ruta); x->ruta = strdup(ruta); r = x;
                guardar();
            }
    }
    if (r && !r->dir && r->deshidratado && st.st_size > 0) r->deshidratado = 0, r->tam = st.st_size, guardar();
    return r;
}

static reg *registrar(const char *ruta, int dir)
{
    struct stat st;
    reg *r = buscar(ruta);
    if (!r) {
        r = calloc(1, sizeof *r);
        r->ruta = strdup(ruta); r->dir = dir; r->poblado = 1;
        r->sig = regs; regs = r;
    }
    if (mirar(ruta, &st, &r->nacio) == 0) {
        r->dev = st.st_dev; r->ino = st.st_ino; r->atime = st.st_atim; r->mtime = st.st_mtim;
        if (!r->deshidratado) r->tam = st.st_size;
    }
    return r;
}

static void poner_ident(reg *r, const void *ident, uint32_t n)
{
    free(r->ident);
    r->ident = n && ident ? memcpy(malloc(n), ident, n) : NULL;
    r->nident = r->ident ? n : 0;
}

/* Olvida (dst == NULL) o mueve a dst los registros de `ruta` y lo que cuelga de ella. */
static void reubicar(const char *ruta, const char *dst)
{
    size_t n = strlen(ruta);
    for (reg **pp = &regs; *pp;) {
        reg *r = *pp;
        if (strncmp(r->ruta, ruta, n) == 0 && (r->ruta[n] == 0 || r->ruta[n] == '/')) {
            if (!dst) { *pp = r->sig; soltar_reg(r); continue; }
            char *t;
            if (asprintf(&t, "%s%s", dst, r->ruta + n) < 0) abort();
            free(r->ruta); r->ruta = t;
        }
        pp = &r->sig;
    }
}

static int conexion_de(const char *ruta, conexion *c)
{
    if (!actual.clave || !bajo(actual.raiz, ruta)) return 0;
    *c = actual;
    return 1;
}

/* Crea los placeholders (con el mutex tomado). */
static HRESULT crear(const char *base, CF_PLACEHOLDER_CREATE_INFO *arr, uint32_t n, uint32_t *hechas)
{
    HRESULT hr = 0;
    *hechas = 0;
    for (uint32_t i = 0; i < n; i++) {
        CF_PLACEHOLDER_CREATE_INFO *e = &arr[i];
        char *nombre = de16(e->RelativeFileName);
        char *ruta = unir(base, nombre ? nombre : "");
        int dir = (e->FileAttributes & 0x10) != 0, fd = -1;
        struct stat st;
        free(nombre);
        if (lstat(ruta, &st) == 0) e->Result = HR_YA_EXISTE;
        else if (dir ? mkdir(ruta, 0777) : (fd = open(ruta, O_CREAT | O_EXCL | O_WRONLY, 0666)) < 0)
            e->Result = errno == ENOENT ? HR_SIN_RUTA : errno == EACCES ? HR_ACCESO : HR_FALLO;
        else {
            if (fd >= 0) close(fd);
            struct timespec t[2] = {de_filetime(e->LastAccessTime), de_filetime(e->LastWriteTime)};
            utimensat(AT_FDCWD, ruta, t, 0);
            if (!dir && (e->FileAttributes & 0x1) && stat(ruta, &st) == 0) chmod(ruta, st.st_mode & ~0222);
            reg *r = registrar(ruta, dir);
            r->dir = dir; r->tam = dir ? 0 : e->FileSize; r->deshidratado = !dir;
            r->poblado = !dir || (e->Flags & 0x1);   /* DISABLE_ON_DEMAND_POPULATION */
            r->ensync = (e->Flags & 0x2) != 0;        /* MARK_IN_SYNC */
            poner_ident(r, e->FileIdentity, e->FileIdentityLength);
            e->Result = 0;
            (*hechas)++;
            traza("placeholder %s %s (%lld bytes)", dir ? "carpeta" : "archivo", ruta, (long long)e->FileSize);
        }
        if (e->Result) hr = e->Result;
        free(ruta);
    }
    if (*hechas) guardar();
    return hr;
}

/* ---- Funciones de cldapi.dll ---- */

static void *escuchar(void *arg);

EXPORTA HRESULT CfConnectSyncRoot(const uint16_t *ruta16, const CF_CALLBACK_REGISTRATION *tabla,
                                  void *contexto, uint32_t flags, int64_t *clave)
{
    char *t = de16(ruta16), *ruta = normal(t ? t : "/"), *sock = NULL;
    struct sockaddr_un sa = {.sun_family = AF_UNIX};
    struct stat st;
    HRESULT hr = 0;
    (void)flags; free(t);
    pthread_mutex_lock(&mu);
    if (stat(ruta, &st) != 0 || !S_ISDIR(st.st_mode)) hr = HR_NO_EXISTE;
    else if (actual.clave || escucha >= 0) hr = HR_YA_CONECTADO;
    else {
        memset(&actual, 0, sizeof actual);
        actual.clave = *clave = ++contador;
        snprintf(actual.raiz, sizeof actual.raiz, "%s", ruta);
        actual.contexto = contexto;
        for (; tabla && tabla->Type != 0xFFFFFFFFu; tabla++)
            if (tabla->Type < TIPOS) actual.tabla[tabla->Type] = tabla->Callback;
        cargar(ruta);
        if (!buscar(ruta)) {   /* una raíz nueva (o borrada y vuelta a crear) empieza sin poblar y sin nada de antes */
            olvidar_todo();
            reg *r = registrar(ruta, 1);
            r->poblado = 0;
            guardar();
        }
        /* El canal del Explorador: <raíz>.cldapi.sock o $CLDAPI_SOCKET. */
        if (getenv("CLDAPI_SOCKET")) sock = strdup(getenv("CLDAPI_SOCKET"));
        else if (asprintf(&sock, "%s.cldapi.sock", ruta) < 0) abort();
        int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        snprintf(sa.sun_path, sizeof sa.sun_path, "%s", sock);
        unlink(sock);
        if (strlen(sock) >= sizeof sa.sun_path || bind(fd, (struct sockaddr *)&sa, sizeof sa) != 0 || listen(fd, 16) != 0) {
            fprintf(stderr, "cldapi: sin canal del Explorador en %s: %s\n", sock, strerror(errno));
            close(fd);
        } else if (pthread_create(&hilo_escucha, NULL, escuchar, (void *)(intptr_t)fd) == 0) escucha = fd;
        traza("conectada %s (clave %lld, canal %s)", ruta, (long long)actual.clave, sock);
    }
    pthread_mutex_unlock(&mu);
    free(ruta); free(sock);
    return hr;
}

EXPORTA HRESULT CfDisconnectSyncRoot(int64_t clave)
{
    pthread_mutex_lock(&mu);
    if (!clave || actual.clave != clave) { pthread_mutex_unlock(&mu); return HR_NO_HALLADO; }
    actual.clave = 0;
    olvidar_todo();   /* lo que queda está en el disco */
    for (pend *p = pends; p; p = p->sig)   /* los pedidos en curso fallan */
        if (p->conexion == clave && !p->hecho) p->hecho = 1, p->estado = -1;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    /* Se cierra el canal; el archivo del socket queda y el Explorador dirá que no hay proveedor. */
    if (escucha >= 0) { shutdown(escucha, SHUT_RDWR); pthread_join(hilo_escucha, NULL); close(escucha); }
    pthread_mutex_lock(&mu);
    escucha = -1;
    pthread_mutex_unlock(&mu);
    traza("desconectada (clave %lld)", (long long)clave);
    return 0;
}

EXPORTA HRESULT CfCreatePlaceholders(const uint16_t *base16, CF_PLACEHOLDER_CREATE_INFO *arr, uint32_t n,
                                     uint32_t flags, uint32_t *hechas)
{
    char *t = de16(base16), *base = normal(t ? t : "/");
    uint32_t h = 0;
    (void)flags; free(t);
    pthread_mutex_lock(&mu);
    HRESULT hr = crear(base, arr, n, &h);
    pthread_mutex_unlock(&mu);
    if (hechas) *hechas = h;
    free(base);
    return hr;
}

static int32_t leer32(const void *p, size_t o) { int32_t v; memcpy(&v, (const char *)p + o, 4); return v; }
static int64_t leer64(const void *p, size_t o) { int64_t v; memcpy(&v, (const char *)p + o, 8); return v; }
static void *leerp(const void *p, size_t o) { void *v; memcpy(&v, (const char *)p + o, sizeof v); return v; }

EXPORTA HRESULT CfExecute(const CF_OPERATION_INFO *op, void *params)
{
    static const uint32_t respuesta[] = {[TRANSFER_DATA] = FETCH_DATA, [TRANSFER_PLACEHOLDERS] = FETCH_PLACEHOLDERS,
                                         [ACK_DELETE] = NOTIFY_DELETE, [ACK_RENAME] = NOTIFY_RENAME};
    if (!op || !params || op->Type > ACK_RENAME || (op->Type != TRANSFER_DATA && !respuesta[op->Type]))
        return HR_ARGUMENTO;
    int32_t flags = leer32(params, 8), estado = leer32(params, 12);
    HRESULT hr = 0;
    pend *p;
    pthread_mutex_lock(&mu);
    for (p = pends; p; p = p->sig)
        if (!p->hecho && (p->tkey == op->TransferKey || p->rkey == op->RequestKey)) break;
    if (!p) hr = HR_NO_HALLADO;
    else if (p->tipo != respuesta[op->Type]) { hr = HR_ARGUMENTO; p = NULL; }
    else if (op->Type == TRANSFER_DATA) {
        const void *buf = leerp(params, 16);
        int64_t off = leer64(params, 24), len = leer64(params, 32);
        reg *r = buscar(p->ruta);
        int fd = abrir_escritura(p->ruta, O_WRONLY);
        if (estado == 0 && (fd < 0 || (len > 0 && pwrite(fd, buf, len, off) != len) || (off == 0 && ftruncate(fd, len))))
            estado = -1, hr = HR_FALLO;
        if (estado != 0 && fd >= 0 && ftruncate(fd, 0) != 0) hr = HR_FALLO;   /* nada a medias */
        if (fd >= 0) close(fd);
        if (r) {
            struct timespec t[2] = {r->atime, r->mtime};   /* hidratar no es modificar */
            struct stat st;
            utimensat(AT_FDCWD, p->ruta, t, 0);
            if (estado == 0 && stat(p->ruta, &st) == 0) r->deshidratado = 0, r->tam = st.st_size, guardar();
        }
    } else if (op->Type == TRANSFER_PLACEHOLDERS) {
        CF_PLACEHOLDER_CREATE_INFO *arr = leerp(params, 24);
        uint32_t cuantos = (uint32_t)leer32(params, 32), hechas = 0;
        if (estado == 0 && arr && cuantos) crear(p->ruta, arr, cuantos, &hechas);
        memcpy((char *)params + 36, &hechas, 4);   /* EntriesProcessed */
        reg *r = buscar(p->ruta);
        if (r && estado == 0 && (flags & 0x2)) r->poblado = 1, guardar();   /* DISABLE_ON_DEMAND_POPULATION */
    }
    if (p) {
        p->hecho = 1; p->estado = estado;
        pthread_cond_broadcast(&cv);
        traza("CfExecute %u de %s: estado 0x%x", op->Type, p->ruta, (unsigned)estado);
    }
    pthread_mutex_unlock(&mu);
    return hr;
}

/* ---- Handles "protegidos": el fd y la ruta. Para Mono, el handle win32 sale de MonoIO.Open ---- */

typedef struct { int fd; int escritura; char *ruta; intptr_t mono; } manija;

/* Mono no acepta un fd crudo en SafeFileHandle/FileStream ("Invalid handle"): sólo los que abrió
 * él. Dentro de Mono se le pide uno a System.IO.MonoIO con su API de embebido (símbolos públicos). */
#define MONO(tipo, nombre, ...) tipo (*nombre)(__VA_ARGS__) = dlsym(RTLD_DEFAULT, "mono_" #nombre)
static void *mono_io(const char *firma, void **args)
{
    MONO(void *, domain_get, void);
    MONO(void *, get_corlib, void);
    MONO(void *, class_from_name, void *, const char *, const char *);
    MONO(void *, method_desc_new, const char *, int);
    MONO(void *, method_desc_search_in_class, void *, void *);
    MONO(void, method_desc_free, void *);
    MONO(void *, runtime_invoke, void *, void *, void **, void **);
    if (!domain_get || !get_corlib || !class_from_name || !method_desc_new || !method_desc_search_in_class
        || !method_desc_free || !runtime_invoke || !domain_get())
        return NULL;
    void *clase = class_from_name(get_corlib(), "System.IO", "MonoIO"), *desc = method_desc_new(firma, 1);
    void *m = clase && desc ? method_desc_search_in_class(desc, clase) : NULL, *exc = NULL, *res;
    if (desc) method_desc_free(desc);
    res = m ? runtime_invoke(m, NULL, args, &exc) : NULL;
    return exc ? NULL : res;
}

EXPORTA HRESULT CfOpenFileWithOplock(const uint16_t *ruta16, uint32_t flags, intptr_t *h)
{
    char *t = de16(ruta16), *ruta = normal(t ? t : "");
    int escritura = (flags & 0x2) != 0;   /* WRITE_ACCESS */
    int fd = escritura ? abrir_escritura(ruta, O_RDWR | O_CLOEXEC) : open(ruta, O_RDONLY | O_CLOEXEC);
    if (fd < 0 && errno == EISDIR) fd = open(ruta, O_RDONLY | O_DIRECTORY | O_CLOEXEC), escritura = 0;
    if (fd < 0) {
        HRESULT hr = errno == ENOENT ? HR_NO_EXISTE : errno == ENOTDIR ? HR_SIN_RUTA : HR_ACCESO;
        free(t); free(ruta); *h = 0;
        return hr;
    }
    manija *m = calloc(1, sizeof *m);
    free(t);
    m->fd = fd; m->escritura = escritura; m->ruta = ruta; m->mono = -1;
    *h = (intptr_t)m;
    return 0;
}

EXPORTA intptr_t CfGetWin32HandleFromProtectedHandle(intptr_t h)
{
    manija *m = (manija *)h;
    MONO(void *, domain_get, void);
    MONO(void *, string_new, void *, const char *);
    MONO(void *, object_unbox, void *);
    if (!m) return -1;
    if (m->mono == -1 && domain_get && string_new && object_unbox && domain_get()) {
        struct stat st;
        int32_t modo = 3 /* Open */, acceso = m->escritura ? 3 : 1, comparte = 7, opciones = 0, error = 0;
        int ro = m->escritura && stat(m->ruta, &st) == 0 && !(st.st_mode & S_IWUSR);
        void *args[] = {string_new(domain_get(), m->ruta), &modo, &acceso, &comparte, &opciones, &error};
        if (ro) chmod(m->ruta, st.st_mode | S_IWUSR);
        void *res = mono_io("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,"
                            "System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", args);
        if (ro) chmod(m->ruta, st.st_mode);
        if (res) m->mono = *(intptr_t *)object_unbox(res);
        traza("handle de Mono para %s: %ld (error %d)", m->ruta, (long)m->mono, error);
    }
    return m->mono >= 0 ? m->mono : m->fd;   /* fuera de Mono: el fd mismo */
}

EXPORTA void CfCloseHandle(intptr_t h)
{
    manija *m = (manija *)h;
    if (!m) return;
    if (m->mono >= 0) {
        int32_t error = 0;
        void *args[] = {&m->mono, &error};
        mono_io("System.IO.MonoIO:Close(intptr,System.IO.MonoIOError&)", args);
    }
    close(m->fd);
    pthread_mutex_lock(&mu);
    buscar(m->ruta);   /* si se llenó un placeholder deshidratado, queda hidratado */
    pthread_mutex_unlock(&mu);
    free(m->ruta); free(m);
}

EXPORTA HRESULT CfConvertToPlaceholder(intptr_t h, const void *ident, uint32_t n, uint32_t flags,
                                       int64_t *usn, void *overlapped)
{
    manija *m = (manija *)h;
    struct stat st;
    (void)usn; (void)overlapped;
    if (!m || fstat(m->fd, &st) != 0) return HR_ARGUMENTO;
    pthread_mutex_lock(&mu);
    reg *r = registrar(m->ruta, S_ISDIR(st.st_mode));
    r->deshidratado = 0; r->tam = st.st_size;
    r->ensync = flags & 0x1;                      /* MARK_IN_SYNC */
    r->poblado = !r->dir || !(flags & 0x4);       /* ENABLE_ON_DEMAND_POPULATION */
    poner_ident(r, ident, n);
    guardar();
    pthread_mutex_unlock(&mu);
    return 0;
}

EXPORTA HRESULT CfSetInSyncState(intptr_t h, uint32_t estado, uint32_t flags, int64_t *usn)
{
    manija *m = (manija *)h;
    struct stat st;
    (void)flags; (void)usn;
    if (!m || fstat(m->fd, &st) != 0) return HR_ARGUMENTO;
    pthread_mutex_lock(&mu);
    reg *r = registrar(m->ruta, S_ISDIR(st.st_mode));
    r->ensync = estado == 1;
    guardar();
    pthread_mutex_unlock(&mu);
    return 0;
}

/* ---- El Explorador: sus pedidos se vuelven callbacks del proveedor ---- */

#define SIN_RESPUESTA ((int32_t)0x7FFFFFFF)

/* Llama al callback (el pedido queda registrado ANTES: la respuesta puede llegar dentro del
 * callback o más tarde desde otro hilo) y espera su CfExecute. Devuelve el CompletionStatus. */
static int32_t pedir(const conexion *c, uint32_t tipo, const char *ruta, uint32_t flags, const char *destino)
{
    CF_CALLBACK_INFO info = {0};
    unsigned char params[64] = {0};
    uint32_t tam = sizeof params;
    uint16_t *norm = normalizada(c->raiz, ruta), *dest = destino ? normalizada(c->raiz, destino) : NULL;
    uint16_t *patron = a16("*"), *dos = a16("C:"), *guid = a16("\\\\?\\Volume{00000000-0000-0000-0000-000000000000}\\");
    void *ident = NULL, *extra = tipo == NOTIFY_RENAME ? (void *)dest : tipo == FETCH_PLACEHOLDERS ? (void *)patron : NULL;
    CF_CALLBACK cb = c->tabla[tipo];
    struct stat st;
    struct timespec hasta;
    pend *p = calloc(1, sizeof *p);
    const char *e = getenv("CLDAPI_ESPERA");

    pthread_mutex_lock(&mu);
    reg *r = buscar(ruta);
    p->conexion = c->clave; p->tipo = tipo; p->ruta = strdup(ruta);
    p->tkey = ++contador; p->rkey = ++contador;
    p->sig = pends; pends = p;
    if (r && !r->dir) info.FileSize = r->deshidratado ? r->tam : (lstat(ruta, &st) == 0 ? st.st_size : 0);
    if (r && r->nident) ident = memcpy(malloc(r->nident), r->ident, r->nident), info.FileIdentityLength = r->nident;
    pthread_mutex_unlock(&mu);

    info.StructSize = sizeof info; info.ConnectionKey = c->clave; info.CallbackContext = c->contexto;
    info.VolumeGuidName = guid; info.VolumeDosName = dos; info.FileIdentity = ident; info.NormalizedPath = norm;
    info.TransferKey = p->tkey; info.RequestKey = p->rkey; info.PriorityHint = 15;
    if (lstat(ruta, &st) == 0) info.FileId = st.st_ino;
    if (stat(c->raiz, &st) == 0) info.SyncRootFileId = st.st_ino;
    memcpy(params, &tam, 4);
    memcpy(params + 8, &flags, 4);                                   /* Flags */
    if (tipo == FETCH_DATA) memcpy(params + 24, &info.FileSize, 8);     /* RequiredFileOffset 0, RequiredLength */
    else memcpy(params + 16, &extra, sizeof extra);                     /* Pattern / TargetPath */
    traza("callback %u para %s (clave %lld)", tipo, ruta, (long long)p->tkey);

    if (cb) cb(&info, params);

    pthread_mutex_lock(&mu);
    clock_gettime(CLOCK_REALTIME, &hasta);
    hasta.tv_sec += e && atoi(e) > 0 ? atoi(e) : 60;
    while (cb && !p->hecho && pthread_cond_timedwait(&cv, &mu, &hasta) != ETIMEDOUT) ;
    int32_t estado = !cb ? (tipo == FETCH_DATA ? -1 : 0) : p->hecho ? p->estado : SIN_RESPUESTA;
    for (pend **pp = &pends; *pp; pp = &(*pp)->sig)
        if (*pp == p) { *pp = p->sig; break; }
    pthread_mutex_unlock(&mu);
    free(p->ruta); free(p); free(ident); free(norm); free(dest); free(patron); free(dos); free(guid);
    return estado;
}

static int fallo(FILE *out, const char *que, const char *ruta, int32_t e)
{
    if (e == SIN_RESPUESTA) fprintf(out, "error: no se pudo %s %s: el proveedor no respondió\n", que, ruta);
    else fprintf(out, "error: no se pudo %s %s (estado 0x%08x)\n", que, ruta, (unsigned)e);
    return 1;
}

/* La primera vez que se abre una carpeta sin poblar: FETCH_PLACEHOLDERS. */
static int poblar(const conexion *c, const char *dir, FILE *out)
{
    pthread_mutex_lock(&mu);
    reg *r = buscar(dir);
    int falta = r && r->dir && !r->poblado;
    pthread_mutex_unlock(&mu);
    int32_t e = falta ? pedir(c, FETCH_PLACEHOLDERS, dir, 0, NULL) : 0;
    return e ? fallo(out, "poblar", dir, e) : 0;
}

/* Puebla la raíz y cada carpeta entre ella y `ruta` (no `ruta` misma). */
static int poblar_camino(const conexion *c, const char *ruta, FILE *out)
{
    char *t = strdup(ruta);
    int mal = 0;
    for (size_t j = strlen(c->raiz); t[j] && !mal; j++)
        if (t[j] == '/') { t[j] = 0; mal = poblar(c, t[0] ? t : "/", out); t[j] = '/'; }
    free(t);
    return mal;
}

static int por_nombre(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

static int listar(const char *dir, FILE *out)
{
    DIR *d = opendir(dir);
    char **nombres = NULL;
    size_t n = 0;
    struct dirent *e;
    if (!d) return fprintf(out, "error: %s: %s\n", dir, strerror(errno)), 1;
    while ((e = readdir(d)))
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) {
            nombres = realloc(nombres, (n + 1) * sizeof *nombres);
            nombres[n++] = strdup(e->d_name);
        }
    closedir(d);
    qsort(nombres, n, sizeof *nombres, por_nombre);
    for (size_t i = 0; i < n; i++) {
        char *ruta;
        struct stat st;
        if (asprintf(&ruta, "%s/%s", strcmp(dir, "/") ? dir : "", nombres[i]) < 0) abort();
        if (stat(ruta, &st) == 0 && S_ISDIR(st.st_mode)) fprintf(out, "d %s\n", nombres[i]);
        else if (stat(ruta, &st) == 0 && S_ISREG(st.st_mode)) {
            pthread_mutex_lock(&mu);
            reg *r = buscar(ruta);
            long long tam = r && r->deshidratado ? r->tam : st.st_size;
            pthread_mutex_unlock(&mu);
            fprintf(out, "f %s %lld\n", nombres[i], tam);
        }
        free(ruta); free(nombres[i]);
    }
    free(nombres);
    return 0;
}

static int mostrar(const char *ruta, FILE *out)
{
    char buf[65536];
    size_t k;
    FILE *f = fopen(ruta, "rb");
    if (!f) return fprintf(out, "error: %s: %s\n", ruta, strerror(errno)), 1;
    while ((k = fread(buf, 1, sizeof buf, f)) > 0) fwrite(buf, 1, k, out);
    fclose(f);
    return 0;
}

static int quitar(const char *p, const struct stat *s, int t, struct FTW *f)
{
    (void)s; (void)f;
    return t == FTW_DP || t == FTW_DNR ? rmdir(p) : unlink(p);
}

/* Lo que hace el Explorador: orden "abrir" (a), "borrar" (a) o "mover" (a → b). Escribe en `out`
 * lo que pasó y devuelve el código de salida. Fuera de toda raíz conectada, sin callbacks. */
EXPORTA int cldapi_explorador(const char *orden, const char *a, const char *b, FILE *out)
{
    conexion c, cd;
    int hay, hay_d = 0, res = 1;
    struct stat st, sd;
    char *ruta = normal(a ? a : "/"), *dst = NULL;
    pthread_mutex_lock(&mu);
    hay = conexion_de(ruta, &c);
    pthread_mutex_unlock(&mu);
    if (hay && poblar_camino(&c, ruta, out)) goto fin;
    if (lstat(ruta, &st) != 0) { fprintf(out, "error: no existe %s\n", ruta); goto fin; }

    if (strcmp(orden, "abrir") == 0 && S_ISDIR(st.st_mode)) {
        res = hay && poblar(&c, ruta, out) ? 1 : listar(ruta, out);
    } else if (strcmp(orden, "abrir") == 0) {
        pthread_mutex_lock(&mu);
        reg *r = buscar(ruta);
        int falta = hay && r && r->deshidratado;
        pthread_mutex_unlock(&mu);
        int32_t e = falta ? pedir(&c, FETCH_DATA, ruta, 0, NULL) : 0;
        res = e ? fallo(out, "abrir", ruta, e) : mostrar(ruta, out);
    } else if (strcmp(orden, "borrar") == 0) {
        int32_t e = hay ? pedir(&c, NOTIFY_DELETE, ruta, S_ISDIR(st.st_mode) ? 0x1 : 0, NULL) : 0;
        if (e) fprintf(out, "vetado\n");
        else if (nftw(ruta, quitar, 16, FTW_DEPTH | FTW_PHYS) != 0)
            fprintf(out, "error: no se pudo borrar %s: %s\n", ruta, strerror(errno));
        else {
            pthread_mutex_lock(&mu); reubicar(ruta, NULL); guardar(); pthread_mutex_unlock(&mu);
            fprintf(out, "borrado\n");
            res = 0;
        }
    } else if (strcmp(orden, "mover") == 0 && b) {
        dst = normal(b);
        pthread_mutex_lock(&mu);
        hay_d = conexion_de(dst, &cd);
        pthread_mutex_unlock(&mu);
        if (hay_d && poblar_camino(&cd, dst, out)) goto fin;
        if (stat(dst, &sd) == 0 && S_ISDIR(sd.st_mode)) {   /* a una carpeta: adentro, con el mismo nombre */
            char *t = unir(dst, strrchr(ruta, '/') + 1);
            free(dst); dst = t;
            if (hay_d && poblar_camino(&cd, dst, out)) goto fin;
        }
        if (lstat(dst, &sd) == 0) { fprintf(out, "error: ya existe %s\n", dst); goto fin; }
        uint32_t fl = (S_ISDIR(st.st_mode) ? 0x1 : 0) | 0x2 | (hay_d && cd.clave == c.clave ? 0x4 : 0);
        int32_t e = hay ? pedir(&c, NOTIFY_RENAME, ruta, fl, dst) : 0;
        if (e) fprintf(out, "vetado\n");
        else if (rename(ruta, dst) != 0) fprintf(out, "error: no se pudo mover %s: %s\n", ruta, strerror(errno));
        else {
            pthread_mutex_lock(&mu); reubicar(ruta, dst); guardar(); pthread_mutex_unlock(&mu);
            fprintf(out, "movido\n");
            res = 0;
        }
    } else {
        fprintf(out, "error: orden desconocida '%s'\n", orden);
    }
fin:
    free(ruta); free(dst);
    return res;
}

static void enviar(int fd, const char *p, size_t n)
{
    while (n > 0) {
        ssize_t k = send(fd, p, n, MSG_NOSIGNAL);
        if (k < 0 && errno == EINTR) continue;
        if (k <= 0) return;
        p += k; n -= k;
    }
}

/* Un pedido por conexión: "orden\truta[\tdestino]\n"; respuesta: "código\n" y el texto. */
static void *atender(void *arg)
{
    int fd = (int)(intptr_t)arg;
    char req[3 * PATH_MAX], *s = req, *campo[3] = {0}, *cuerpo = NULL, cab[16];
    size_t n = 0, largo = 0;
    while (n < sizeof req - 1 && !memchr(req, '\n', n)) {
        ssize_t k = read(fd, req + n, sizeof req - 1 - n);
        if (k < 0 && errno == EINTR) continue;
        if (k <= 0) break;
        n += k;
    }
    req[n] = 0;
    req[strcspn(req, "\n")] = 0;
    for (int i = 0; i < 3 && s; i++) campo[i] = strsep(&s, "\t");
    FILE *out = open_memstream(&cuerpo, &largo);
    int res = campo[1] ? cldapi_explorador(campo[0], campo[1], campo[2], out)
                       : (fprintf(out, "error: pedido vacío\n"), 2);
    fclose(out);
    enviar(fd, cab, snprintf(cab, sizeof cab, "%d\n", res));
    enviar(fd, cuerpo, largo);
    free(cuerpo);
    close(fd);
    return NULL;
}

static void *escuchar(void *arg)   /* hilo del canal: un hilo por pedido */
{
    int lfd = (int)(intptr_t)arg;
    pthread_attr_t at;
    pthread_attr_init(&at);
    pthread_attr_setdetachstate(&at, PTHREAD_CREATE_DETACHED);
    for (;;) {
        pthread_t t;
        int fd = accept4(lfd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0 && (errno == EINTR || errno == ECONNABORTED)) continue;
        if (fd < 0) break;   /* CfDisconnectSyncRoot: shutdown() */
        if (pthread_create(&t, &at, atender, (void *)(intptr_t)fd) != 0) close(fd);
    }
    pthread_attr_destroy(&at);
    return NULL;
}
