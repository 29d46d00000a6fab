/*
 * Wraps the server's sync REST API and the direct uploads to object storage, all authenticated
 * with one Basic header built from the current session. Every API call goes through Req, which
 * resolves the route against the session base URL and adds the version header. Replies are read by
 * Json<T> (any failure becomes ApiException) or by JsonConRechazo (listed terminal statuses become
 * ApiRechazoException carrying the server's code and message). Direct uploads take three steps: an
 * iniciar call that sends the file's MD5, size and first bytes, a PUT of the file to the signed
 * URL it returns, then confirmar. Only ApiRechazoException in the last two steps triggers a
 * cancel.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace QuadeNia.Nucleo;

/// <summary>
/// Cliente HTTP contra la API REST /api/drive/sync/*.
/// </summary>
public sealed class ApiCliente : IFuenteArbol
{
    /// <summary>
    /// Sent with every request through Req as the X-QuadeNia-Version header.
    /// </summary>
    public const string VersionCliente = "1.11.2"; // <Version> del .csproj
    /// <summary>
    /// Shared by every API call except Esperar. The 10-minute timeout covers whole-body uploads and
    /// downloads made through this client.
    /// </summary>
    private static readonly HttpClient Http = new(new Ritmo429Handler(new HttpClientHandler())) { Timeout = TimeSpan.FromMinutes(10) };
    // S3: sin Ritmo429, el destino no es nuestro servidor.
    private static readonly HttpClient HttpS3 = new() { Timeout = TimeSpan.FromHours(1) };
    /// <summary>
    /// Only these statuses make JsonConRechazo read the server's code and message; any other
    /// failing status stays a plain ApiException.
    /// </summary>
    private static readonly HashSet<int> StatusTerminales = new() { 400, 403, 404, 413, 422, 507 };
    /// <summary>
    /// Every route string is resolved against this URI by Req.
    /// </summary>
    private readonly Uri _base;
    private readonly AuthenticationHeaderValue _auth;

    /// <summary>
    /// Throws InvalidOperationException when there is no session URL or no stored key, so an
    /// instance exists only with a complete session. The credentials are read once here; later
    /// changes to Sesion need a new instance.
    /// </summary>
    public ApiCliente()
    {
        _base = Sesion.UrlBase ?? throw new InvalidOperationException("Sin sesión configurada");
        string clave = Sesion.LeerClave() ?? throw new InvalidOperationException("Sin clave de aplicación");
        _auth = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Sesion.Correo}:{clave}")));
    }

    /// <summary>
    /// Used only by Esperar, which handles 429 itself through Compuerta429 instead of going through
    /// the Http pipeline. The 70-second limit bounds each wait call.
    /// </summary>
    private static readonly HttpClient HttpEspera = new(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(70) };

    /// <summary>
    /// Routes have no leading slash, so Uri resolves them relative to _base. If _base has no
    /// trailing slash, its last path segment is replaced rather than extended.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod metodo, string ruta, HttpContent cuerpo = null)
    {
        var req = new HttpRequestMessage(metodo, new Uri(_base, ruta)) { Content = cuerpo, Headers = { Authorization = _auth } };
        // Identifica la versión de la app ante el servidor.
        req.Headers.TryAddWithoutValidation("X-QuadeNia-Version", VersionCliente);
        return req;
    }

    /// <summary>Como Json, pero los códigos terminales llegan como ApiRechazoException con el código y el mensaje del servidor.</summary>
    private async Task<JsonElement> JsonConRechazo(HttpRequestMessage req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await Http.SendAsync(req, ct);
        // The body is read before the status check because a rejection's code and message come
        // from it.
        string cuerpo = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            if (StatusTerminales.Contains((int)resp.StatusCode))
            {
                // A body that is not JSON, or whose fields are not strings, leaves both values
                // null, and the rejection is still thrown with just the status.
                string codigo = null, mensaje = null;
                try
                {
                    JsonElement e = JsonSerializer.Deserialize<JsonElement>(cuerpo);
                    if (e.TryGetProperty("code", out var c)) codigo = c.GetString();
                    // The message comes from "message" when present, otherwise from "error".
                    if (e.TryGetProperty("message", out var m)) mensaje = m.GetString();
                    else if (e.TryGetProperty("error", out var em)) mensaje = em.GetString();
                }
                catch { }
                throw new ApiRechazoException(resp.StatusCode, codigo, mensaje);
            }
            throw new ApiException(resp.StatusCode);
        }
        // A non-JSON success body makes this deserialization throw JsonException.
        return JsonSerializer.Deserialize<JsonElement>(cuerpo);
    }

    /// <summary>
    /// Any non-2xx status becomes ApiException. A body that deserializes to null, such as the
    /// literal null, is reported as BadGateway.
    /// </summary>
    private async Task<T> Json<T>(HttpRequestMessage req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await Http.SendAsync(req, ct);
        // The body is never read on failure, so server error details are lost here.
        if (!resp.IsSuccessStatusCode) throw new ApiException(resp.StatusCode);
        return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct))
            ?? throw new ApiException(HttpStatusCode.BadGateway);
    }

    // MARK: sync/listado — paginado por cursor

    public async Task<RespuestaListado> Listado(string cursor, CancellationToken ct = default)
    {
        // A null cursor asks for the first page. A cursor is escaped because it is server-issued
        // text.
        string ruta = cursor is null ? "api/drive/sync/listado" : $"api/drive/sync/listado?cursor={Uri.EscapeDataString(cursor)}";
        // 400 and 404 are turned into FuenteArbolException; all other failures pass through as
        // ApiException.
        try { return await Json<RespuestaListado>(Req(HttpMethod.Get, ruta), ct); }
        catch (ApiException e) when (e.Status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
        { throw new FuenteArbolException(e.Status); }
    }

    // MARK: IFuenteArbol — descubrimiento

    public Task<RespuestaArbol> Arbol(Sistema? sistema = null, int offset = 0, CancellationToken ct = default)
    {
        // Omitting sistema lists every system from the given offset.
        string ruta = sistema is { } s
            ? $"api/drive/sync/arbol?sistema={Sistemas.Slug(s)}&offset={offset}"
            : $"api/drive/sync/arbol?offset={offset}";
        return Json<RespuestaArbol>(Req(HttpMethod.Get, ruta), ct);
    }

    /// <summary>
    /// Pages by offset until the server stops reporting more or returns an empty page; the
    /// empty-page check prevents an endless loop. Example: pages of 100, 100 and 40 items with
    /// HayMas true, true, false request offsets 0, 100 and 200 and return 240 items.
    /// </summary>
    public async Task<List<ExpedienteSync>> ArbolCompleto(Sistema sistema, CancellationToken ct = default)
    {
        var todos = new List<ExpedienteSync>();
        int offset = 0;
        while (true)
        {
            RespuestaArbol r = await Arbol(sistema, offset, ct);
            todos.AddRange(r.Expedientes);
            // A null HayMas counts as no more pages.
            if (r.HayMas != true || r.Expedientes.Count == 0) break;
            offset += r.Expedientes.Count;
        }
        return todos;
    }

    public Task<RespuestaDocumentos> DocumentosDeExpediente(int radicado, CancellationToken ct = default)
        => Json<RespuestaDocumentos>(Req(HttpMethod.Get, $"api/drive/sync/arbol/{radicado}"), ct);

    public Task<RespuestaDocumentos> MisDocumentos(CancellationToken ct = default)
        => Json<RespuestaDocumentos>(Req(HttpMethod.Get, "api/drive/sync/arbol/mis-documentos"), ct);

    // MARK: sync/compartidas

    public Task<RespuestaCompartidas> Compartidas(CancellationToken ct = default)
        => Json<RespuestaCompartidas>(Req(HttpMethod.Get, "api/drive/sync/compartidas"), ct);

    /// <summary>
    /// ruta defaults to the share's root; it is always sent, escaped, even when empty.
    /// </summary>
    public Task<RespuestaContenidoCompartida> ContenidoCompartida(int id, string ruta = "", int offset = 0, CancellationToken ct = default)
        => Json<RespuestaContenidoCompartida>(
            Req(HttpMethod.Get, $"api/drive/sync/compartidas/{id}?ruta={Uri.EscapeDataString(ruta)}&offset={offset}"), ct);

    /// <summary>
    /// Appends each later page into the first response's list, so primera.Documentos.Count is also
    /// the offset of the next page. Example: 50 items on the first page give offset 50; 50 more
    /// give 100, and so on until HayMas is not true or a page is empty.
    /// </summary>
    public async Task<RespuestaContenidoCompartida> ContenidoCompartidaCompleto(int id, string ruta = "", CancellationToken ct = default)
    {
        RespuestaContenidoCompartida primera = await ContenidoCompartida(id, ruta, 0, ct);
        RespuestaContenidoCompartida previa = primera;
        while (previa.HayMas == true && previa.Documentos.Count > 0)
        {
            previa = await ContenidoCompartida(id, ruta, primera.Documentos.Count, ct);
            primera.Documentos.AddRange(previa.Documentos);
        }
        return primera;
    }

    // MARK: sync/doc/{id}

    public async Task<DocumentoSync> Documento(int id, CancellationToken ct = default)
    {
        // The document is wrapped in a "documento" property; GetProperty throws
        // KeyNotFoundException if the reply lacks it.
        JsonElement raiz = await Json<JsonElement>(Req(HttpMethod.Get, $"api/drive/sync/doc/{id}"), ct);
        return JsonSerializer.Deserialize<DocumentoSync>(raiz.GetProperty("documento"))!;
    }

    // MARK: sync/cambios — GET; el 429 llega como ApiException sin tratamiento específico

    public Task<RespuestaCambios> Cambios(string desde, CancellationToken ct = default)
    {
        // desde is escaped; the systems and flags are fixed in the query.
        var req = Req(HttpMethod.Get, $"api/drive/sync/cambios?desde={Uri.EscapeDataString(desde)}&sistemas=elvinex,reclamacion&misDocumentos=1&huellas=1");
        string huella = InformeReconciliacion.Tomar();
        // The reconciliation header is added only when InformeReconciliacion.Tomar returns a
        // value.
        if (huella != null) req.Headers.TryAddWithoutValidation("X-QuadeNia-Reconciliado", huella);
        return Json<RespuestaCambios>(req, ct);
    }

    // MARK: sync/esperar — GET
    public async Task<RespuestaEspera> Esperar(long desde, CancellationToken ct = default)
    {
        // Honors a pause set by an earlier 429 before sending again; the delay is cancellable
        // through ct.
        var pausa = Compuerta429.PausaHastaUtc - DateTime.UtcNow;
        if (pausa > TimeSpan.Zero) await Task.Delay(pausa, ct);
        using HttpResponseMessage resp = await HttpEspera.SendAsync(Req(HttpMethod.Get, $"api/drive/sync/esperar?desde={desde}"), ct);
        // Records the first Retry-After value (null if absent) in Compuerta429 so the next call
        // waits, then fails like any other status.
        if (resp.StatusCode == (HttpStatusCode)429)
        {
            resp.Headers.TryGetValues("Retry-After", out var vs);
            Compuerta429.Registrar429(vs?.FirstOrDefault());
            throw new ApiException(resp.StatusCode);
        }
        if (!resp.IsSuccessStatusCode) throw new ApiException(resp.StatusCode);
        return JsonSerializer.Deserialize<RespuestaEspera>(await resp.Content.ReadAsStringAsync(ct))
            ?? throw new ApiException(HttpStatusCode.BadGateway);
    }

    // MARK: doc/{id}/{nombre} — descarga en streaming

    public async Task DescargarA(int documentoId, string nombre, Stream destino, CancellationToken ct = default)
    {
        // Uses the webdav route; the name is escaped as a single path segment.
        var req = Req(HttpMethod.Get, $"api/drive/webdav/doc/{documentoId}/{Uri.EscapeDataString(nombre)}");
        using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // ResponseHeadersRead lets the status be checked before the body is read, and the body is
        // then streamed into destino without being buffered. destino is written to but not
        // disposed here.
        if (!resp.IsSuccessStatusCode) throw new ApiException(resp.StatusCode);
        await resp.Content.CopyToAsync(destino, ct);
    }

    // MARK: edición — PUT doc/{id}/{nombre} con el binario en el cuerpo

    public static string MimeDe(string nombre)
    {
        // Extension matching ignores case. Unknown extensions and names without an extension fall
        // back to application/octet-stream.
        return Path.GetExtension(nombre).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".txt" => "text/plain",
            ".zip" => "application/zip",
            ".eml" => "message/rfc822",
            ".msg" => "application/vnd.ms-outlook",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Sends the whole byte array in one PUT; a null mime is inferred from the name's extension.
    /// </summary>
    public async Task SubirEdicion(int documentoId, string nombre, byte[] contenido, string mime, CancellationToken ct = default)
    {
        var body = new ByteArrayContent(contenido);
        body.Headers.ContentType = new MediaTypeHeaderValue(mime ?? MimeDe(nombre));
        using HttpResponseMessage resp = await Http.SendAsync(Req(HttpMethod.Put, $"api/drive/webdav/doc/{documentoId}/{Uri.EscapeDataString(nombre)}", body), ct);
        if (!resp.IsSuccessStatusCode) throw new ApiException(resp.StatusCode);
    }

    // MARK: subida directa a S3

    /// <summary>
    /// MD5 en Base64 del archivo completo, los primeros bytes en Base64 y el tamaño.
    /// </summary>
    public static (string Md5, string Cabecera, long Tamano) Md5YCabecera(string ruta, int cabeceraBytes = 8192)
    {
        // FileShare.ReadWrite lets the file be opened while another process holds it for writing.
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        // The header buffer is never larger than the file. Example: a 3,000-byte file gives a
        // 3,000-byte buffer, and a 20 MB file gives 8,192 bytes.
        var cabecera = new byte[Math.Min(cabeceraBytes, (int)Math.Min(fs.Length, int.MaxValue))];
        int leidos = 0;
        // Read may return fewer bytes than asked, so it loops until the buffer is full or the
        // stream ends.
        while (leidos < cabecera.Length)
        {
            int n = fs.Read(cabecera, leidos, cabecera.Length - leidos);
            if (n <= 0) break;
            leidos += n;
        }
        // Rewinds so the MD5 covers the whole file, not just the bytes after the header.
        fs.Position = 0;
        using var md5 = System.Security.Cryptography.MD5.Create();
        // Only the bytes actually read are encoded, so a short read never sends zero padding.
        return (Convert.ToBase64String(md5.ComputeHash(fs)), Convert.ToBase64String(cabecera, 0, leidos), fs.Length);
    }

    /// <summary>
    /// Fields are nullable because each reply only carries some of them: an already-confirmed
    /// upload has DocumentoId, and a new one has SubidaId, Url and Headers.
    /// </summary>
    public sealed record SubidaIniciada(int? SubidaId, string Url, Dictionary<string, string> Headers, bool YaConfirmada, int? DocumentoId);

    public async Task<SubidaIniciada> IniciarSubida(string nombre, int? radicado, string ruta, string mime, string claveIdempotencia, CancellationToken ct = default)
    {
        var (md5, cabecera, tamano) = Md5YCabecera(ruta);
        var cuerpo = new Dictionary<string, object>
        {
            ["nombre"] = nombre,
            ["tamano"] = tamano,
            ["contentType"] = mime ?? MimeDe(nombre),
            ["md5Base64"] = md5,
            ["cabeceraBase64"] = cabecera,
            ["claveIdempotencia"] = claveIdempotencia,
        };
        // Without a radicado the file goes to the user's own folder.
        if (radicado is { } r) cuerpo["radicado"] = r; else cuerpo["carpeta"] = "usuario";
        var req = Req(HttpMethod.Post, "api/drive/sync/subir/iniciar", JsonContent(cuerpo));
        JsonElement raiz = await JsonConRechazo(req, ct);
        // Only a JSON true counts; a missing field or any other value means the upload still has
        // to be done.
        bool yaConfirmada = raiz.TryGetProperty("yaConfirmada", out var yc) && yc.ValueKind == JsonValueKind.True;
        int? docId = raiz.TryGetProperty("documento", out var d) && d.ValueKind == JsonValueKind.Object
            && d.TryGetProperty("id", out var did) ? did.GetInt32() : null;
        Dictionary<string, string> headers = null;
        if (raiz.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Object)
        {
            headers = new Dictionary<string, string>();
            // Null header values become empty strings so PutDirecto can add them.
            foreach (var kv in h.EnumerateObject()) headers[kv.Name] = kv.Value.GetString() ?? "";
        }
        int? subidaId = raiz.TryGetProperty("subidaId", out var s) ? s.GetInt32() : null;
        return new SubidaIniciada(subidaId, raiz.TryGetProperty("url", out var u) ? u.GetString() : null, headers, yaConfirmada, docId);
    }


    /// <remarks>
    /// El archivo se envía en streaming con las cabeceras firmadas tal cual las devolvió el servidor.
    /// </remarks>
    public async Task PutDirecto(string url, Dictionary<string, string> headers, string ruta, CancellationToken ct = default)
    {
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, useAsync: true);
        var body = new StreamContent(fs, 1 << 20);
        // The length is set from the file so the request carries a fixed Content-Length rather
        // than a chunked body.
        body.Headers.ContentLength = fs.Length;
        var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = body };
        foreach (var (k, v) in headers)
        {
            // Content-Type and Content-MD5 are content headers and cannot go into request headers,
            // so they are set on the body. All other signed headers are added as returned.
            if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) body.Headers.ContentType = MediaTypeHeaderValue.Parse(v);
            else if (k.Equals("Content-MD5", StringComparison.OrdinalIgnoreCase)) body.Headers.ContentMD5 = Convert.FromBase64String(v);
            else req.Headers.TryAddWithoutValidation(k, v);
        }
        using var resp = await HttpS3.SendAsync(req, ct);
        if (resp.IsSuccessStatusCode) return;
        string cuerpoS3 = await resp.Content.ReadAsStringAsync(ct);
        // Storage errors come as XML; the text of the first <Code> element is taken, and an empty
        // string means none was found.
        string codigo = System.Text.RegularExpressions.Regex.Match(cuerpoS3, "<Code>([^<]+)").Groups[1].Value;
        // Only 400 and 403 count as a rejection of the file itself; other statuses stay
        // ApiException.
        if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
            throw new ApiRechazoException(resp.StatusCode, string.IsNullOrEmpty(codigo) ? null : codigo, "El almacenamiento rechazó el archivo");
        throw new ApiException(resp.StatusCode);
    }


    public async Task<int> ConfirmarSubida(int subidaId, CancellationToken ct = default)
    {
        // The reply must contain documento.id; otherwise GetProperty throws.
        JsonElement raiz = await JsonConRechazo(Req(HttpMethod.Post, $"api/drive/sync/subir/{subidaId}/confirmar", JsonContent(new { })), ct);
        return raiz.GetProperty("documento").GetProperty("id").GetInt32();
    }

    /// <summary>
    /// Takes no cancellation token and swallows every failure, so it can run inside a catch block
    /// without masking the original exception.
    /// </summary>
    public async Task CancelarSubida(int subidaId)
    {
        try { using var resp = await Http.SendAsync(Req(HttpMethod.Delete, $"api/drive/sync/subir/{subidaId}")); }
        catch { /* best-effort */ }
    }

    public async Task<int> SubirNuevoDirecto(string nombre, int? radicado, string ruta, string mime, CancellationToken ct = default)
    {
        var fi = new FileInfo(ruta);
        // Same file, size and modification time give the same key. Example: no radicado, "a.pdf",
        // 1,024 bytes gives "win:0:a.pdf:1024:" followed by the last write time in ticks.
        string clave = $"win:{radicado ?? 0}:{nombre}:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}";
        SubidaIniciada iniciada = await IniciarSubida(nombre, radicado, ruta, mime, clave, ct);
        // An upload the server already confirmed returns its document id with no PUT.
        if (iniciada.YaConfirmada && iniciada.DocumentoId is int ya) return ya;
        // Any missing piece needed for the PUT is treated as a bad server reply.
        if (iniciada.SubidaId is not int subidaId || iniciada.Url is null || iniciada.Headers is null)
            throw new ApiException(HttpStatusCode.BadGateway);
        try
        {
            await PutDirecto(iniciada.Url, iniciada.Headers, ruta, ct);
            return await ConfirmarSubida(subidaId, ct);
        }
        catch (ApiRechazoException)
        {
            // Only rejections cancel the pending upload. Network errors, other statuses and
            // cancellation leave it open on the server.
            await CancelarSubida(subidaId);
            throw;
        }
    }

    /// <summary>
    /// Works like SubirNuevoDirecto but targets an existing document. The key depends on the
    /// document id, size and write time rather than the name.
    /// </summary>
    public async Task SubirEdicionDirecta(int documentoId, string ruta, string mime, CancellationToken ct = default)
    {
        var fi = new FileInfo(ruta);
        var (md5, cabecera, tamano) = Md5YCabecera(ruta);
        var cuerpo = new Dictionary<string, object>
        {
            ["tamano"] = tamano, ["contentType"] = mime ?? MimeDe(ruta), ["md5Base64"] = md5, ["cabeceraBase64"] = cabecera,
            ["claveIdempotencia"] = $"win-ed:{documentoId}:{tamano}:{fi.LastWriteTimeUtc.Ticks}",
        };
        JsonElement ini = await JsonConRechazo(Req(HttpMethod.Post, $"api/drive/sync/subir/edicion/{documentoId}/iniciar", JsonContent(cuerpo)), ct);
        // An edit the server already holds ends here without uploading.
        if (ini.TryGetProperty("yaConfirmada", out var yc) && yc.ValueKind == JsonValueKind.True) return;
        // subidaId, url and headers are required here; a missing field throws
        // KeyNotFoundException.
        int subidaId = ini.GetProperty("subidaId").GetInt32();
        string url = ini.GetProperty("url").GetString() ?? throw new ApiException(HttpStatusCode.BadGateway);
        var headers = new Dictionary<string, string>();
        foreach (var kv in ini.GetProperty("headers").EnumerateObject()) headers[kv.Name] = kv.Value.GetString() ?? "";
        try
        {
            await PutDirecto(url, headers, ruta, ct);
            await ConfirmarSubida(subidaId, ct);
        }
        catch (ApiRechazoException)
        {
            await CancelarSubida(subidaId);
            throw;
        }
    }

    // MARK: sync/subir — crear

    public async Task<int?> SubirNuevo(string nombre, int? radicado, byte[] contenido, string mime = null, CancellationToken ct = default)
    {
        // The destination goes in the query string because the body carries the raw file.
        string destino = radicado is { } r ? $"radicado={r}" : $"carpeta=usuario";
        var body = new ByteArrayContent(contenido);
        body.Headers.ContentType = new MediaTypeHeaderValue(mime ?? MimeDe(nombre));
        JsonElement raiz = await Json<JsonElement>(
            Req(HttpMethod.Post, $"api/drive/sync/subir?{destino}&nombre={Uri.EscapeDataString(nombre)}", body), ct);
        // Returns null when the reply has no documento.id.
        return raiz.TryGetProperty("documento", out var d) && d.TryGetProperty("id", out var id) ? id.GetInt32() : null;
    }

    // MARK: sync/carpeta

    public async Task<int?> CrearCarpeta(string nombre, int? radicado, int? parentId, CancellationToken ct = default)
    {
        // parentId is always serialized, as JSON null when absent.
        object cuerpo = radicado is { } r
            ? new { nombre, radicado = r, parentId }
            : new { nombre, carpeta = "usuario", parentId };
        JsonElement raiz = await Json<JsonElement>(Req(HttpMethod.Post, "api/drive/sync/carpeta", JsonContent(cuerpo)), ct);
        // Accepts the id either nested under "carpeta" or at the top level, and returns null when
        // neither is present.
        if (raiz.TryGetProperty("carpeta", out var c) && c.TryGetProperty("id", out var id)) return id.GetInt32();
        return raiz.TryGetProperty("id", out var i) ? i.GetInt32() : null;
    }

    // MARK: renombrar / mover

    public Task Renombrar(int documentoId, string nombre, CancellationToken ct = default)
        => Json<JsonElement>(Req(new HttpMethod("PATCH"), $"api/drive/sync/doc/{documentoId}/renombrar", JsonContent(new { nombre })), ct);

    /// <summary>
    /// The reply is discarded; failures surface as ApiException.
    /// </summary>
    public Task RenombrarCarpeta(int carpetaId, string nombre, CancellationToken ct = default)
        => Json<JsonElement>(Req(new HttpMethod("PATCH"), $"api/drive/sync/carpeta/{carpetaId}/renombrar", JsonContent(new { nombre })), ct);

    /// <summary>
    /// Uses JsonConRechazo so terminal statuses reach the caller with the server's code. The body
    /// is sent as given.
    /// </summary>
    public Task MoverCarpeta(int carpetaId, Dictionary<string, object> cuerpo, CancellationToken ct = default)
        => JsonConRechazo(Req(HttpMethod.Post, $"api/drive/sync/carpeta/{carpetaId}/mover", JsonContent(cuerpo)), ct);

    /// <summary>
    /// A null carpetaId is sent as JSON null.
    /// </summary>
    public Task Mover(int documentoId, int? carpetaId, CancellationToken ct = default)
        => Json<JsonElement>(Req(HttpMethod.Put, $"api/drive/sync/doc/{documentoId}/mover", JsonContent(new { carpetaId })), ct);

    /// <summary>
    /// Uses default serializer options, so property names such as nombre and parentId are sent
    /// exactly as declared.
    /// </summary>
    private static StringContent JsonContent(object o)
        => new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");
}
