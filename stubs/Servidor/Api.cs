// Stand-in del servidor Elvinex 360 para pruebas y uso local; no es el servidor real.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Servidor;

/// <summary>La API /api/drive/* que llama el cliente (src/Nucleo/ApiCliente.cs), más el almacén que hace de S3.</summary>
public static class Api
{
    // Tamaños de página: pequeños a propósito para que el cliente recorra páginas con la semilla.
    public const int PaginaListado = 3, PaginaArbol = 50, PaginaCompartida = 2;

    public sealed record CuerpoNombre(string? Nombre);
    public sealed record CuerpoSubida(string? Nombre, long? Tamano, string? ContentType, string? Md5Base64,
        string? CabeceraBase64, string? ClaveIdempotencia, int? Radicado, string? Carpeta);
    public sealed record CuerpoCarpeta(string? Nombre, int? Radicado, string? Carpeta, int? ParentId);
    public sealed record CuerpoMoverCarpeta(int? CarpetaId, string? CarpetaDestino, int? ExpedienteRadicado, string? Nombre);
    public sealed record CuerpoMoverDoc(int? CarpetaId);

    private static Usuario U(HttpContext c) => (Usuario)c.Items["usuario"]!;

    /// <summary>Un expediente sin secciones sale sin la lista, como los que el cliente lleva a "documentos".</summary>
    private static List<string>? Secciones(Expediente x) => x.Secciones.Count > 0 ? x.Secciones.ToList() : null;

    public static async Task<byte[]> Leer(HttpRequest r)
    {
        using var ms = new MemoryStream();
        await r.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    public static void Mapear(WebApplication app, Estado e, TimeSpan latido)
    {
        var g = app.MapGroup("/api/drive");

        // MARK: lectura del árbol

        g.MapGet("/sync/listado", (HttpContext c, string? cursor) => { lock (e.Cerrojo) return Listado(e, U(c), cursor); });

        g.MapGet("/sync/arbol", (HttpContext c, string? sistema, int? offset) =>
        {
            var u = U(c);
            sistema = string.IsNullOrEmpty(sistema) ? null : sistema.ToLowerInvariant();
            int desde = offset ?? 0;
            if (desde < 0) throw new Rechazo(400, "OFFSET_INVALIDO", "offset negativo");
            if (sistema is not (null or "elvinex" or "reclamacion")) throw new Rechazo(400, "SISTEMA_DESCONOCIDO", $"Sistema desconocido: {sistema}");
            if (sistema is not null && !Estado.SistemasDe(u).Contains(sistema)) throw new Rechazo(403, "SIN_ACCESO_SISTEMA", $"Sin acceso a {sistema}");
            lock (e.Cerrojo)
            {
                var todos = e.ExpedientesVisibles(u, sistema);
                var pagina = todos.Skip(desde).Take(PaginaArbol).Select(x => new ExpedienteSync(x.Radicado, x.Nombre, x.Sistema)).ToList();
                return Results.Ok(new { success = true, total = todos.Count, offset = desde, hayMas = desde + pagina.Count < todos.Count, expedientes = pagina });
            }
        });

        g.MapGet("/sync/arbol/{radicado:int}", (HttpContext c, int radicado) =>
        {
            lock (e.Cerrojo)
            {
                var x = e.ExpedienteVisible(U(c), radicado);
                return Results.Ok(new
                {
                    success = true, radicado = x.Radicado, nombre = x.Nombre, sistema = x.Sistema, secciones = Secciones(x),
                    carpetas = e.Carpetas.Where(k => !k.Eliminado && k.Radicado == radicado).Select(e.ASync).ToList(),
                    documentos = e.Documentos.Where(d => !d.Eliminado && d.CompartidaId is null && d.Radicado == radicado).Select(e.ASync).ToList(),
                });
            }
        });

        g.MapGet("/sync/arbol/mis-documentos", (HttpContext c) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
                return Results.Ok(new
                {
                    success = true, radicado = (int?)null, nombre = "Mis documentos", sistema = (string?)null, secciones = (List<string>?)null,
                    carpetas = CarpetasPersonales(e, u).Select(e.ASync).ToList(),
                    documentos = DocsPersonales(e, u).Select(e.ASync).ToList(),
                });
        });

        g.MapGet("/sync/compartidas", (HttpContext c) =>
        {
            lock (e.Cerrojo)
                return Results.Ok(new { success = true, compartidas = e.CompartidasDe(U(c)).Select(x => new CompartidaSync(x.Id, x.Nombre)).ToList() });
        });

        g.MapGet("/sync/compartidas/{id:int}", (HttpContext c, int id, string? ruta, int? offset) =>
        {
            int desde = Math.Max(0, offset ?? 0);
            lock (e.Cerrojo)
            {
                var comp = e.CompartidasDe(U(c)).FirstOrDefault(x => x.Id == id)
                    ?? throw new Rechazo(404, "COMPARTIDA_NO_ENCONTRADA", $"No existe la compartida {id}");
                string r = Estado.RutaCompartida(ruta);
                if (r.Length > 0 && !comp.Carpetas.Contains(r)) throw new Rechazo(404, "RUTA_NO_ENCONTRADA", $"No existe «{r}»");
                var carpetas = comp.Carpetas
                    .Where(k => k.Length > r.Length && k.StartsWith(r) && !k[r.Length..^1].Contains('/'))
                    .OrderBy(k => k).Select(k => new { nombre = k[r.Length..^1], ruta = k }).ToList();
                var docs = e.Documentos.Where(d => !d.Eliminado && d.CompartidaId == id && d.Ruta == r).OrderBy(d => d.Id).ToList();
                var pagina = docs.Skip(desde).Take(PaginaCompartida).Select(e.ASync).ToList();
                return Results.Ok(new { success = true, soloLectura = true, ruta = r, carpetas, documentos = pagina, hayMas = desde + pagina.Count < docs.Count });
            }
        });

        g.MapGet("/sync/doc/{id:int}", (HttpContext c, int id) =>
        {
            lock (e.Cerrojo) return Results.Ok(new { success = true, documento = e.ASync(e.DocumentoVisible(U(c), id)) });
        });

        // MARK: cambios y espera larga

        g.MapGet("/sync/cambios", (HttpContext c, string? desde, string? sistemas, string? misDocumentos, string? huellas) =>
        {
            var u = U(c);
            long? seqDesde = null;
            DateTime fecha = default;
            if (long.TryParse(desde, NumberStyles.None, CultureInfo.InvariantCulture, out long n)) seqDesde = n;
            else if (DateTimeOffset.TryParse(desde, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var f)) fecha = f.UtcDateTime;
            else throw new Rechazo(400, "DESDE_INVALIDO", "desde debe ser un cursor del servidor o una fecha ISO");
            var pedidos = (sistemas ?? "elvinex,reclamacion").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => s.ToLowerInvariant()).Where(Estado.SistemasDe(u).Contains).Distinct().ToList();
            bool mis = misDocumentos is "1" or "true";
            string? reconciliado = c.Request.Headers["X-QuadeNia-Reconciliado"].LastOrDefault();
            lock (e.Cerrojo)
            {
                if (reconciliado is not null)
                {
                    e.UltimoReconciliado = reconciliado;
                    e.Reconciliados.Add(reconciliado);
                    if (e.Reconciliados.Count > 200) e.Reconciliados.RemoveAt(0);
                }
                bool Posterior(Elemento x) => seqDesde is long s ? x.Seq > s : x.Cambiado > fecha;
                bool Dentro(int? radicado, string? usuario) => radicado is int r
                    ? e.ExpedienteDe(r) is { } x && pedidos.Contains(x.Sistema)
                    : mis && usuario == u.Correo;
                var docs = e.Documentos.Where(d => d.CompartidaId is null && Posterior(d) && Dentro(d.Radicado, d.Usuario))
                    .OrderBy(d => d.Seq).Select(e.ASync).ToList();
                var carpetas = e.Carpetas.Where(k => Posterior(k) && Dentro(k.Radicado, k.Usuario))
                    .OrderBy(k => k.Seq).Select(e.ASync).ToList();
                var expedientes = huellas is "1" or "true"
                    ? new { algoritmo = 1, huellas = pedidos.ToDictionary(s => s, s => Estado.Huella(e.Expedientes.Where(x => x.Sistema == s))) }
                    : null;
                return Results.Ok(new
                {
                    success = true, cambios = docs, carpetasCambios = carpetas, hayMas = false,
                    cursor = e.Secuencia.ToString(CultureInfo.InvariantCulture), expedientes,
                });
            }
        });

        g.MapGet("/sync/esperar", async (long desde, CancellationToken ct) =>
        {
            var (despertar, en, motivo) = await e.Esperar(desde, latido, ct);
            return Results.Ok(new { success = true, despertar, en, motivo });
        });

        // MARK: contenido

        g.MapGet("/webdav/doc/{id:int}/{*nombre}", (HttpContext c, int id) =>
        {
            lock (e.Cerrojo)
            {
                var d = e.DocumentoVisible(U(c), id);
                if (d.Falla) throw new Rechazo(500, "CONTENIDO_NO_DISPONIBLE", $"No se pudo leer el contenido de «{d.Nombre}»");
                return Results.Bytes(d.Bytes, d.MimeType ?? "application/octet-stream");
            }
        });

        g.MapPut("/webdav/doc/{id:int}/{*nombre}", async (HttpContext c, int id) =>
        {
            var bytes = await Leer(c.Request);
            lock (e.Cerrojo)
            {
                var d = e.DocumentoVisible(U(c), id);
                Estado.Escribible(d);
                e.NuevaVersion(d, bytes, c.Request.ContentType);
                return Results.Ok(new { success = true, documento = e.ASync(d) });
            }
        });

        // MARK: subidas directas (iniciar → PUT al almacén → confirmar)

        g.MapPost("/sync/subir/iniciar", (HttpContext c, CuerpoSubida b) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
            {
                if (YaConfirmada(e, u, b.ClaveIdempotencia) is { } ya) return ya;
                if (b.Radicado is int r) e.ExpedienteVisible(u, r);
                else if (b.Carpeta != "usuario") throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta radicado o carpeta: \"usuario\"");
                var s = e.NuevaSubida(new Subida
                {
                    Usuario = u.Correo, Nombre = Estado.NombreValido(b.Nombre), Tamano = b.Tamano ?? -1,
                    ContentType = b.ContentType, Md5 = Md5Valido(b.Md5Base64), Clave = b.ClaveIdempotencia, Radicado = b.Radicado,
                });
                return Iniciada(c, s);
            }
        });

        g.MapPost("/sync/subir/edicion/{docId:int}/iniciar", (HttpContext c, int docId, CuerpoSubida b) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
            {
                if (YaConfirmada(e, u, b.ClaveIdempotencia) is { } ya) return ya;
                var d = e.DocumentoVisible(u, docId);
                Estado.Escribible(d);
                var s = e.NuevaSubida(new Subida
                {
                    Usuario = u.Correo, Nombre = d.Nombre, Tamano = b.Tamano ?? -1, ContentType = b.ContentType ?? d.MimeType,
                    Md5 = Md5Valido(b.Md5Base64), Clave = b.ClaveIdempotencia, EdicionDe = d.Id,
                });
                return Iniciada(c, s);
            }
        });

        g.MapPost("/sync/subir/{id:int}/confirmar", (HttpContext c, int id) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
            {
                if (!e.Subidas.TryGetValue(id, out var s) || s.Usuario != u.Correo)
                    throw new Rechazo(404, "SUBIDA_NO_ENCONTRADA", $"No existe la subida {id}");
                if (s.DocumentoId is int hecho)
                    return Results.Ok(new { success = true, documento = e.ASync(e.Documentos.First(d => d.Id == hecho)) });
                if (s.Bytes is null) throw new Rechazo(400, "SUBIDA_INCOMPLETA", "El archivo no llegó al almacenamiento");
                if (s.Tamano >= 0 && s.Bytes.LongLength != s.Tamano)
                    throw new Rechazo(400, "TAMANO_DISTINTO", $"Se anunciaron {s.Tamano} bytes y llegaron {s.Bytes.LongLength}");
                Documento d;
                if (s.EdicionDe is int de)
                {
                    d = e.DocumentoVisible(u, de);
                    Estado.Escribible(d);
                    e.NuevaVersion(d, s.Bytes, s.ContentType);
                }
                else d = e.CrearDocumento(s.Nombre, s.Bytes, s.ContentType, s.Radicado, "documentos", null,
                    s.Radicado is null ? u.Correo : null, como: "subida");
                s.DocumentoId = d.Id;
                s.Bytes = null;
                if (s.Clave is not null) e.Confirmadas[$"{u.Correo}\n{s.Clave}"] = d.Id;
                return Results.Ok(new { success = true, documento = e.ASync(d) });
            }
        });

        g.MapDelete("/sync/subir/{id:int}", (HttpContext c, int id) =>
        {
            lock (e.Cerrojo)
            {
                if (!e.Subidas.TryGetValue(id, out var s) || s.Usuario != U(c).Correo || s.DocumentoId is not null)
                    throw new Rechazo(404, "SUBIDA_NO_ENCONTRADA", $"No existe la subida {id}");
                e.Subidas.Remove(id);
                return Results.Ok(new { success = true });
            }
        });

        // Ruta de respaldo: el binario va en el cuerpo.
        g.MapPost("/sync/subir", async (HttpContext c, int? radicado, string? carpeta, string? nombre) =>
        {
            var u = U(c);
            var bytes = await Leer(c.Request);
            lock (e.Cerrojo)
            {
                if (radicado is int r) e.ExpedienteVisible(u, r);
                else if (carpeta != "usuario") throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta radicado o carpeta=usuario");
                var d = e.CrearDocumento(nombre, bytes, c.Request.ContentType, radicado, "documentos", null, radicado is null ? u.Correo : null, como: "subida");
                return Results.Ok(new { success = true, documento = e.ASync(d) });
            }
        });

        // MARK: carpetas, renombrar, mover

        g.MapPost("/sync/carpeta", (HttpContext c, CuerpoCarpeta b) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
            {
                if (b.Radicado is int r) e.ExpedienteVisible(u, r);
                else if (b.Carpeta != "usuario") throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta radicado o carpeta: \"usuario\"");
                var k = e.CrearCarpeta(b.Nombre, b.Radicado, b.Radicado is null ? u.Correo : null, b.ParentId);
                return Results.Ok(new { success = true, carpeta = e.ASync(k) });
            }
        });

        g.MapPatch("/sync/doc/{id:int}/renombrar", (HttpContext c, int id, CuerpoNombre b) =>
        {
            lock (e.Cerrojo)
            {
                var d = e.DocumentoVisible(U(c), id);
                Estado.Escribible(d);
                e.RenombrarDocumento(d, b.Nombre);
                return Results.Ok(new { success = true, documento = e.ASync(d) });
            }
        });

        g.MapPatch("/sync/carpeta/{id:int}/renombrar", (HttpContext c, int id, CuerpoNombre b) =>
        {
            lock (e.Cerrojo)
            {
                var k = e.CarpetaVisible(U(c), id);
                e.RenombrarCarpeta(k, b.Nombre);
                return Results.Ok(new { success = true, carpeta = e.ASync(k) });
            }
        });

        g.MapPost("/sync/carpeta/{id:int}/mover", (HttpContext c, int id, CuerpoMoverCarpeta b) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
            {
                var k = e.CarpetaVisible(u, id);
                if (b.ExpedienteRadicado is int r) e.ExpedienteVisible(u, r);
                else if (b.CarpetaDestino != "usuario")
                    throw new Rechazo(400, "DESTINO_REQUERIDO", "Falta expedienteRadicado o carpetaDestino: \"usuario\"");
                e.MoverCarpeta(k, b.CarpetaId, b.ExpedienteRadicado, b.ExpedienteRadicado is null ? u.Correo : null, b.Nombre);
                return Results.Ok(new { success = true, carpeta = e.ASync(k) });
            }
        });

        g.MapPut("/sync/doc/{id:int}/mover", (HttpContext c, int id, CuerpoMoverDoc b) =>
        {
            var u = U(c);
            lock (e.Cerrojo)
            {
                var d = e.DocumentoVisible(u, id);
                Estado.Escribible(d);
                if (b.CarpetaId is int cid)
                {
                    var k = e.CarpetaVisible(u, cid);
                    if (k.Radicado != d.Radicado || k.Usuario != d.Usuario)
                        throw new Rechazo(400, "CARPETA_DESTINO_INVALIDA", $"La carpeta {cid} no está en el mismo contenedor que el documento");
                    e.MoverDocumento(d, null, null, cid, null);
                }
                else e.MoverDocumento(d, d.Radicado, d.Seccion, null, d.Usuario);
                return Results.Ok(new { success = true, documento = e.ASync(d) });
            }
        });

        // MARK: el almacén (hace de S3): sin autenticación, comprueba Content-MD5

        app.MapPut("/_almacen/{id:int}", async (HttpContext c, int id) =>
        {
            var bytes = await Leer(c.Request);
            string? md5 = c.Request.Headers["Content-MD5"];
            lock (e.Cerrojo)
            {
                if (!e.Subidas.TryGetValue(id, out var s) || s.DocumentoId is not null) return ErrorS3(404, "NoSuchUpload");
                byte[] declarado;
                try { declarado = Convert.FromBase64String(md5 ?? ""); }
                catch (FormatException) { return ErrorS3(400, "InvalidDigest"); }
                if (declarado.Length != 16) return ErrorS3(400, "InvalidDigest");
                if (md5 != s.Md5) return ErrorS3(403, "SignatureDoesNotMatch");
                var real = MD5.HashData(bytes);
                if (!real.AsSpan().SequenceEqual(declarado)) return ErrorS3(400, "BadDigest");
                s.Bytes = bytes;
                c.Response.Headers.ETag = $"\"{Convert.ToHexString(real).ToLowerInvariant()}\"";
                return Results.Ok();
            }
        });
    }

    /// <summary>
    /// Error bodies here hold only the Code element, while S3 error responses also carry Message
    /// and RequestId elements.
    /// </summary>
    private static IResult ErrorS3(int status, string codigo) =>
        Results.Content($"<Error><Code>{codigo}</Code></Error>", "application/xml", Encoding.UTF8, status);

    private static string Md5Valido(string? md5)
    {
        try { if (md5 is not null && Convert.FromBase64String(md5).Length == 16) return md5; }
        catch (FormatException) { }
        throw new Rechazo(400, "MD5_INVALIDO", "md5Base64 no es un MD5 en Base64");
    }

    private static IResult? YaConfirmada(Estado e, Usuario u, string? clave)
    {
        if (clave is null || !e.Confirmadas.TryGetValue($"{u.Correo}\n{clave}", out int id)) return null;
        var d = e.Documentos.First(d => d.Id == id);
        return Results.Ok(new { success = true, yaConfirmada = true, documento = e.ASync(d) });
    }

    private static IResult Iniciada(HttpContext c, Subida s) => Results.Ok(new
    {
        success = true, subidaId = s.Id, url = $"https://{c.Request.Host}/_almacen/{s.Id}",
        headers = new Dictionary<string, string> { ["Content-Type"] = s.ContentType ?? "application/octet-stream", ["Content-MD5"] = s.Md5 },
    });

    private static IEnumerable<Carpeta> CarpetasPersonales(Estado e, Usuario u) =>
        e.Carpetas.Where(k => !k.Eliminado && k.Radicado is null && k.Usuario == u.Correo);

    private static IEnumerable<Documento> DocsPersonales(Estado e, Usuario u) =>
        e.Documentos.Where(d => !d.Eliminado && d.Contenedor == "personal" && d.Usuario == u.Correo);

    // MARK: listado completo paginado

    /// <summary>Cursor opaco: posición en la lista de expedientes y la secuencia al empezar el recorrido.</summary>
    private static IResult Listado(Estado e, Usuario u, string? cursor)
    {
        int inicio = 0;
        long secuencia = e.Secuencia;
        if (cursor is not null)
        {
            try
            {
                var partes = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(cursor)).Split(':');
                if (partes.Length != 3 || partes[0] != "listado") throw new FormatException();
                inicio = int.Parse(partes[1], CultureInfo.InvariantCulture);
                secuencia = long.Parse(partes[2], CultureInfo.InvariantCulture);
                if (inicio < 0) throw new FormatException();
            }
            catch (Exception) { throw new Rechazo(400, "CURSOR_INVALIDO", "Cursor de listado no válido"); }
        }
        var todos = e.ExpedientesVisibles(u);
        var pagina = todos.Skip(inicio).Take(PaginaListado).ToList();
        var radicados = pagina.Select(x => x.Radicado).ToHashSet();
        var carpetas = e.Carpetas.Where(k => !k.Eliminado && k.Radicado is int r && radicados.Contains(r)).ToList();
        var docs = e.Documentos.Where(d => !d.Eliminado && d.CompartidaId is null && d.Radicado is int r && radicados.Contains(r)).ToList();
        if (inicio == 0)
        {
            carpetas.AddRange(CarpetasPersonales(e, u));
            docs.AddRange(DocsPersonales(e, u));
        }
        var visibles = todos.Select(x => x.Radicado).ToHashSet();
        int total = e.Documentos.Count(d => !d.Eliminado && d.CompartidaId is null
            && (d.Radicado is int r ? visibles.Contains(r) : d.Usuario == u.Correo));
        bool hayMas = inicio + pagina.Count < todos.Count;
        return Results.Ok(new
        {
            success = true, version = 1,
            raiz = new { sistemas = Estado.SistemasDe(u), compartidas = e.CompartidasDe(u).Select(x => new CompartidaSync(x.Id, x.Nombre)).ToList() },
            expedientes = pagina.Select(x => new ExpedienteListado(x.Radicado, x.Nombre, x.Sistema, Secciones(x))).ToList(),
            carpetas = carpetas.Select(e.ASync).ToList(),
            totalDocumentos = total,
            documentos = docs.Select(e.ASync).ToList(),
            hayMas,
            cursor = hayMas ? Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"listado:{inicio + pagina.Count}:{secuencia}")) : null,
            cursorCambios = secuencia.ToString(CultureInfo.InvariantCulture),
        });
    }
}
