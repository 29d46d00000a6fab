using System.Collections.Concurrent;
using System.Net;

namespace QuadeNia.Nucleo;

/// <summary>
/// Un fallo del listado del árbol. El código permite tratar de forma distinta
/// un endpoint que este servidor no ofrece (404) y uno que falló (otro).
/// </summary>
public sealed class FuenteArbolException(HttpStatusCode estado, string? mensaje = null) : Exception(mensaje ?? $"HTTP {(int)estado}")
{
    public HttpStatusCode Status { get; } = estado;
}

/// <summary>
/// Copia local del árbol de documentos.
///
/// El servidor sirve el árbol listado por listado, así que no se puede pedir de una vez.
/// <see cref="Sincronizar"/> recorre el cursor hasta el final y guarda, por expediente, sus
/// secciones, sus subcarpetas y sus documentos.
///
/// Sustituye a dos cosas a la vez: los contadores de los cabeceros (<c>counts</c>) y la
/// consulta de carpetas y de documentos por cada expediente. Con el árbol completo las
/// carpetas de cada uno caben en memoria y se leen de la copia.
/// </summary>
public sealed class ArbolListado
{
    /// <summary>
    /// Expedientes ya con sus secciones, subcarpetas y documentos, por radicado.
    /// </summary>
    private readonly ConcurrentDictionary<int, RespuestaDocumentos> _expedientes = new();
    private RespuestaDocumentos? _personales;
    private readonly object _cerrojo = new();
    /// <summary>
    /// The run in progress, shared by all concurrent calls to Sincronizar.
    /// </summary>
    private Task? _enCurso;
    // Sube con cada Limpiar: un recorrido empezado antes no vuelve a llenar la copia vaciada.
    private int _generacion;

    /// <summary>
    /// Sí si la última sincronización recorrió el árbol entero. Un listado a medias no se usa:
    /// puerta y contadores escaparían con datos incompletos.
    /// </summary>
    public bool Completo { get; private set; }

    /// <summary>
    /// El servidor no ofrece el listado (<c>GET api/drive/sync/listado</c> devuelve 404). No
    /// es un fallo: es un servidor que el proveedor conoce y sabe usar de otro modo, de manera
    /// que se trata distinto de la caída o de la sesión que ha caducado.
    /// </summary>
    public bool ListadoNoDisponible { get; private set; }

    public RaizListado? Raiz { get; private set; }
    public string? CursorCambios { get; private set; }
    public int LlamadasDelUltimoListado { get; private set; }

    /// <summary>Documentos cargados, los sueltos del expediente incluidos.</summary>
    public int Documentos =>
        _expedientes.Values.Sum(e => e.Documentos.Count) + (_personales?.Documentos.Count ?? 0);

    public int Expedientes => _expedientes.Count;

    public void Limpiar()
    {
        lock (_cerrojo)
        {
            _generacion++;
            _expedientes.Clear();
            _personales = null;
            _enCurso = null;
            Completo = false;
            ListadoNoDisponible = false;
            Raiz = null;
            CursorCambios = null;
            LlamadasDelUltimoListado = 0;
        }
    }

    /// <summary>
    /// Recorre el listado entero. Las simultáneas esperan al mismo recorrido. False si el
    /// servidor no tiene listado o si el recorrido no terminó.
    /// </summary>
    public async Task<bool> Sincronizar(IFuenteArbol fuente, CancellationToken ct = default)
    {
        Task tarea;
        lock (_cerrojo)
        {
            // The first caller starts the run and later ones join it. Only the first caller's
            // token can cancel it, and that cancels it for everyone.
            tarea = _enCurso ?? (_enCurso = Recorrer(fuente, ct));
        }

        try
        {
            await tarea;
        }
        catch
        {
            // La causa queda en UltimoError; en falso el cliente pasa al árbol perezoso.
        }
        finally
        {
            lock (_cerrojo)
            {
                // It is only cleared if it is still this run: Limpiar may have emptied it and
                // another run may have started.
                if (ReferenceEquals(_enCurso, tarea)) _enCurso = null;
            }
        }

        // Returns the shared state, not how this run went: if Limpiar ran in the middle, the
        // result is false.
        return Completo;
    }

    /// <summary>
    /// Error del último recorrido, con su causa íntegra, para que no se pierda cuando el
    /// cliente cae al árbol perezoso.
    /// </summary>
    public Exception? UltimoError { get; private set; }

    /// <summary>
    /// Espera a que termine un recorrido que ya esté en marcha, como mucho hasta el tope.
    /// </summary>
    public async Task EsperarListadoEnCurso(TimeSpan tope)
    {
        Task? tarea;
        lock (_cerrojo) tarea = _enCurso;
        if (tarea == null) return;
        // WhenAny does not throw for a failed task. After the limit it returns with the run still
        // in progress.
        try { await Task.WhenAny(tarea, Task.Delay(tope)); }
        catch { }
    }

    private async Task Recorrer(IFuenteArbol fuente, CancellationToken ct)
    {
        // These are written outside the lock, at the start of every run.
        UltimoError = null;
        Completo = false;
        // The generation is captured at the start; if it differs when publishing, the results are
        // discarded.
        int generacion = _generacion;
        var mapa = new Dictionary<int, RespuestaDocumentos>();
        var personales = new RespuestaDocumentos { Success = true, Carpetas = [], Documentos = [] };
        RaizListado? raiz = null;
        string? cursor = null;
        string? cambios = null;
        int llamadas = 0;
        int reinicios = 0;

        try
        {
            while (true)
            {
                RespuestaListado pagina;
                try
                {
                    pagina = await fuente.Listado(cursor, ct);
                }
                catch (FuenteArbolException fallo) when (fallo.Status == HttpStatusCode.NotFound && llamadas == 0)
                {
                    // El servidor no ofrece el listado: es lo primero que se pide, así que el
                    // 404 del endpoint api/drive/sync/listado aún no admite falso positivo. El
                    // cliente lo reconoce y trabaja con las llamadas por expediente. Los 404 de
                    // una página posterior serían otra cosa y se dejan pasar como fallo.
                    ListadoNoDisponible = true;
                    // Completo stays false, so Sincronizar returns false with no UltimoError.
                    return;
                }
                catch (FuenteArbolException fallo)
                    when (fallo.Status == HttpStatusCode.BadRequest && cursor != null && reinicios == 0)
                {
                    // BadRequest a mitad de recorrido. Se reinicia una sola vez por si el cursor
                    // queda caducado; si se repite, se aborta.
                    reinicios++;
                    // Neither llamadas nor raiz is reset, so after the restart a 404 is no longer
                    // taken as a missing listing.
                    cursor = null;
                    mapa.Clear();
                    personales = new RespuestaDocumentos { Success = true, Carpetas = [], Documentos = [] };
                    continue;
                }

                llamadas++;
                // The root is taken from the first page that brings one.
                raiz ??= pagina.Raiz;
                // The change cursor that counts is the one from the last page.
                cambios = pagina.CursorCambios;

                foreach (var expediente in pagina.Expedientes)
                {
                    Contenedor(mapa, expediente.Radicado, expediente);
                }

                // Las carpetas de una página se asignan antes que los documentos: así queda hecho
                // el mapa de qué carpetas cuelgan del expediente en esa página.
                foreach (var carpeta in pagina.Carpetas)
                {
                    if (carpeta.Radicado is { } r)
                        AgregarCarpeta(Contenedor(mapa, r, null), carpeta);
                    else
                        AgregarCarpeta(personales, carpeta);
                }

                foreach (var doc in pagina.Documentos)
                {
                    if (doc.Contenedor == "expediente" && doc.Radicado is { } r)
                    {
                        // Documents of any other kind, or of an expediente without a radicado, are
                        // dropped.
                        Contenedor(mapa, r, null).Documentos.Add(doc);
                    }
                    else if (doc.Contenedor == "personal")
                    {
                        personales.Documentos.Add(doc);
                    }
                }

                // An empty cursor ends the run, and counts it as complete, even if HayMas is true.
                if (!pagina.HayMas || string.IsNullOrEmpty(pagina.Cursor)) break;

                // Se usa el cursor tal cual lo devuelve el servidor, sin suponer su formato.
                cursor = pagina.Cursor;
            }
        }
        catch (Exception ex)
        {
            UltimoError = ex;
            // Even on failure the call count is published; nothing else from the run is.
            LlamadasDelUltimoListado = llamadas;
            throw;
        }

        lock (_cerrojo)
        {
            // Limpiar ran during the run: the results are discarded so the emptied copy is not
            // refilled.
            if (generacion != _generacion) return;
            _expedientes.Clear();
            // Replaces the whole copy: expedientes loaded one by one in the meantime are lost.
            foreach (var (radicado, resp) in mapa) _expedientes[radicado] = resp;
            _personales = personales;
            Raiz = raiz;
            CursorCambios = cambios;
            LlamadasDelUltimoListado = llamadas;
            Completo = true;
        }
    }

    /// <summary>
    /// Un expediente vacío (sin carpetas ni documentos) también consta en el mapa: hay que
    /// saber que existe para que no se vuelva a pedir el listado por él.
    /// </summary>
    private static RespuestaDocumentos Contenedor(
        Dictionary<int, RespuestaDocumentos> mapa, int radicado, ExpedienteListado? e)
    {
        if (!mapa.TryGetValue(radicado, out var c))
        {
            c = new RespuestaDocumentos
            {
                Success = true,
                Radicado = radicado,
                Carpetas = [],
                Documentos = [],
            };
            mapa[radicado] = c;
        }

        // Only the expediente entry on the page sets its metadata. Entries created from folders or
        // documents keep null Secciones, and ExpedienteEnMemoria ignores them.
        if (e != null)
        {
            c.Nombre = e.Nombre;
            c.Sistema = e.Sistema;
            c.Secciones = e.Secciones;
        }
        return c;
    }

    private static void AgregarCarpeta(RespuestaDocumentos contenedor, CarpetaSync c)
    {
        contenedor.Carpetas ??= [];
        // A repeated folder is replaced in its position instead of being duplicated.
        int i = contenedor.Carpetas.FindIndex(x => x.Id == c.Id);
        if (i >= 0) contenedor.Carpetas[i] = c;
        else contenedor.Carpetas.Add(c);
    }

    /// <summary>Radicados cargados. Para el diagnóstico.</summary>
    public IReadOnlyCollection<int> RadicadosCargados => _expedientes.Keys.ToArray();

    /// <summary>
    /// Expediente del árbol por radicado, sólo si ya está en la copia con sus secciones. No
    /// hay red. Si falta, devuelve null.
    /// </summary>
    public RespuestaDocumentos? ExpedienteEnMemoria(int radicado) =>
        _expedientes.TryGetValue(radicado, out var e) && e.Secciones != null ? e : null;

    /// <summary>
    /// Expediente por radicado: del árbol si está ahí, y si no, una llamada al servidor que
    /// se guarda con las secciones y subcarpetas junto a sus documentos.
    /// </summary>
    public async Task<RespuestaDocumentos> Expediente(IFuenteArbol fuente, int radicado, CancellationToken ct = default)
    {
        // Entries without Secciones are treated as missing and are fetched from the server.
        if (_expedientes.TryGetValue(radicado, out var cacheado) && cacheado.Secciones != null)
            return cacheado;

        var r = await fuente.DocumentosDeExpediente(radicado, ct);
        // Fills in the radicado when the server leaves it out, so later Aplicar calls can find the
        // expediente.
        r.Radicado ??= radicado;
        if (r.Carpetas != null)
            foreach (var c in r.Carpetas) c.Radicado ??= radicado;
        _expedientes[radicado] = r;
        return r;
    }

    /// <summary>Caudal personal. Si no está, una sola llamada.</summary>
    public async Task<RespuestaDocumentos> Personales(IFuenteArbol fuente, CancellationToken ct = default)
    {
        // Not locked: two concurrent calls can both ask the server, and the last one wins.
        if (_personales != null) return _personales;
        var r = await fuente.MisDocumentos(ct);
        _personales = r;
        return r;
    }


    /// <summary>
    /// Lleva un documento que el evento ha dado como tocado a la copia guardada. Sustituye
    /// al que hubiera con ese identificador. Si <c>eliminado</c> es true lo retira: las
    /// convocatorias de borrado no traen el soporte, así que sin esto el borrado no se
    /// reflejaría hasta el refresco del árbol entero.
    /// </summary>
    public void Aplicar(DocumentoSync doc)
    {
        lock (_cerrojo)
        {
            if (doc.Radicado is { } r)
            {
                // An expediente that is not in the copy is ignored; it will be fetched complete
                // when needed.
                if (!_expedientes.TryGetValue(r, out var contenedor)) return;
                if (!doc.Eliminado && doc.Seccion == null)
                {
                    // A live document with no section drops the whole expediente, so the next call
                    // to Expediente fetches it again.
                    _expedientes.TryRemove(r, out _);
                    return;
                }
                contenedor.Documentos = Reemplazado(contenedor.Documentos, doc);
                return;
            }

            // Sin radicado, el documento pertenece al caudal personal.
            if (_personales != null)
                _personales.Documentos = Reemplazado(_personales.Documentos, doc);
        }
    }

    /// <summary>
    /// Lleva una carpeta que la señal ha dado como tocada a la copia guardada, en el
    /// expediente de su radicado o, sin radicado, en el caudal personal. Sustituye a la que
    /// hubiera con ese identificador; si está eliminada, la retira.
    /// </summary>
    public void Aplicar(CarpetaSync carpeta)
    {
        lock (_cerrojo)
        {
            RespuestaDocumentos? donde = carpeta.Radicado is { } r
                ? (_expedientes.TryGetValue(r, out var e) ? e : null)
                : _personales;
            if (donde == null) return;

            // Removes by id and adds at the end. A deleted folder is only removed.
            var carpetas = (donde.Carpetas ?? []).Where(c => c.Id != carpeta.Id).ToList();
            if (!carpeta.Eliminado) carpetas.Add(carpeta);
            donde.Carpetas = carpetas;
        }
    }

    private static List<DocumentoSync> Reemplazado(List<DocumentoSync> lista, DocumentoSync doc)
    {
        // Builds a new list instead of changing it in place, so whoever is reading the old one is
        // not affected.
        var nueva = lista.Where(d => d.Id != doc.Id).ToList();
        if (!doc.Eliminado) nueva.Add(doc);
        return nueva;
    }

    public void Olvidar(int radicado) => _expedientes.TryRemove(radicado, out _);
}
