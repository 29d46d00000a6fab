using System.Collections.Concurrent;
using System.IO;
using System.Net;
using QuadeNia.Nucleo;
using Timer = System.Threading.Timer;

namespace QuadeNia.Proveedor;

/// <summary>
/// Copy-back: lo escrito en la sync root se sube al servidor. Temporales de Office ignorados.
/// Edición existente → subida de la nueva versión; archivo nuevo → alta (y se convierte en placeholder);
/// carpeta nueva → alta; renombrado/mudanza de archivo o carpeta → se propaga. Los borrados NO se propagan aún.
/// </summary>
public sealed class Escrituras : IDisposable
{
    /// <summary>Debounce: una grabación de Excel/Word dispara varios eventos; se espera a que pasen N segundos sin cambios.</summary>
    static readonly TimeSpan Quietud = TimeSpan.FromSeconds(2.5);

    /// <summary>Atributo de placeholder sin contenido local (se trae del servidor al abrirlo).</summary>
    internal const FileAttributes RecallEnAcceso = (FileAttributes)0x00400000;

    // Supresión de falsos positivos del watcher: rutas recién hidratadas desde el servidor (ya coinciden,
    // no hay nada que propagar).
    private static readonly ConcurrentDictionary<string, DateTime> Hidratadas = new(StringComparer.OrdinalIgnoreCase);
    public static void MarcarHidratacion(string relativo) => Hidratadas[relativo] = DateTime.UtcNow;
    /// <summary>
    /// The suppression window is 15 s from the last MarcarHidratacion call for that path.
    /// </summary>
    private static bool RecienHidratada(string relativo) => Hidratadas.TryGetValue(relativo, out var t) && DateTime.UtcNow - t < TimeSpan.FromSeconds(15);

    public static bool EnVentanaSupresion(string relativo) => RecienHidratada(relativo);

    // Rutas con una escritura en cola o recién registrada: se sostienen unos segundos más allá del
    // registro para que no se pisen con lo que trae el servidor.
    private static readonly ConcurrentDictionary<string, DateTime> Recientes
        = new(StringComparer.OrdinalIgnoreCase);
    public static bool EdicionEnVuelo(string relativo)
    {
        var actual = Actual;
        // A path counts as in flight while it is queued in the current instance, or for 10 s after
        // its last registration.
        return actual?._pendientes.ContainsKey(relativo) == true
            || (Recientes.TryGetValue(relativo, out var t) && DateTime.UtcNow - t < TimeSpan.FromSeconds(10));
    }
    public static bool EdicionEnVueloBajo(string prefijo)
    {
        var actual = Actual;
        // The separator is appended so that the prefix "A\B" matches "A\B\x" but not "A\BC\x".
        if (actual != null && actual._pendientes.Keys.Any(k => k.StartsWith(prefijo + '\\', StringComparison.OrdinalIgnoreCase))) return true;
        return Recientes.Any(kv => kv.Key.StartsWith(prefijo + '\\', StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - kv.Value < TimeSpan.FromSeconds(10));
    }
    internal static Escrituras? Actual;

    // Nombres de archivos nuevos a medio subir: hasta moverlos a su carpeta el servidor los tiene en la raíz del
    // contenedor, y Delta no los trae allí como novedad.
    private static readonly ConcurrentDictionary<string, byte> NuevosEnSubida = new(StringComparer.OrdinalIgnoreCase);
    public static bool SubiendoNuevo(string nombre) => NuevosEnSubida.ContainsKey(nombre);

    private readonly FileSystemWatcher _watcher;
    private readonly ConcurrentDictionary<string, DateTime> _pendientes = new(StringComparer.OrdinalIgnoreCase); // relativo → último evento
    private readonly ConcurrentDictionary<string, string> _renombres = new(StringComparer.OrdinalIgnoreCase);    // relativo nuevo → relativo viejo (Rename/Move)
    private readonly Timer _timer;
    private int _corriendo;

    public Escrituras()
    {
        // If the 64 KB event buffer overflows, the Error handler runs and only logs, so those
        // changes are not queued.
        _watcher = new FileSystemWatcher(SyncRoot.RutaLocal)
        {
            IncludeSubdirectories = true,
            InternalBufferSize = 65536,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _watcher.Changed += (_, e) => Registrar(e.FullPath);
        _watcher.Created += (_, e) => Registrar(e.FullPath);
        _watcher.Renamed += (_, e) => Renombrado(e.OldFullPath, e.FullPath);
        _watcher.Error += (_, e) => Registro.Error("watcher: " + e.GetException().Message);
        _watcher.EnableRaisingEvents = true;
        // This is fire-and-forget. Procesar catches per-path exceptions itself.
        _timer = new Timer(_ => _ = Procesar(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // Actual is set last, so the static queries only see an instance whose watcher and timer
        // are already running.
        Actual = this;
    }

    /// <summary>Movimiento avisado desde fuera del watcher: si el origen está indexado (documento o carpeta),
    /// se registra como renombre del destino para que <see cref="Procesar"/> lo propague.</summary>
    public void RegistrarMovimiento(string origen, string destino)
    {
        if (EsTemporal(Path.GetFileName(origen)) || EsTemporal(Path.GetFileName(destino))) return;
        // A move whose origin is not indexed is not recorded.
        if (Arbol.DocumentoDeRuta(origen) is null && Arbol.CarpetaDeRuta(origen) is null) return;
        _renombres[destino] = origen;
        _pendientes[destino] = DateTime.UtcNow;
        Recientes[destino] = DateTime.UtcNow;
    }

    /// <summary>
    /// Paths not longer than the root give "". For example, root "C:\Q" and "C:\Q\A\b.docx" give
    /// "A\b.docx".
    /// </summary>
    private static string Rel(string abs) => abs.Length > SyncRoot.RutaLocal.Length ? abs[SyncRoot.RutaLocal.Length..].Replace(Path.DirectorySeparatorChar, '\\').Trim('\\') : "";
    private static bool EsTemporal(string nombre) => nombre.StartsWith("~$") || nombre.StartsWith("~wrd", StringComparison.OrdinalIgnoreCase) || nombre.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    private void Registrar(string abs)
    {
        var rel = Rel(abs);
        if (rel.Length == 0 || EsTemporal(Path.GetFileName(rel))) return;
        if (Arbol.EsZonaVetada(rel) || !Arbol.EsAreaEscribible(rel)) return;
        if (RecienHidratada(rel)) return;
        _pendientes[rel] = DateTime.UtcNow;
        Recientes[rel] = DateTime.UtcNow;
    }

    /// <summary>
    /// Renombrado en la sync root: la ruta nueva queda pendiente; si la vieja no era un temporal y estaba
    /// indexada (documento o carpeta), se recuerda para propagarlo como renombre/mudanza.</summary>
    private void Renombrado(string viejoAbs, string nuevoAbs)
    {
        var rel = Rel(nuevoAbs);
        var vieja = Rel(viejoAbs);
        if (rel.Length == 0 || EsTemporal(Path.GetFileName(rel))) return;
        if (Arbol.EsZonaVetada(rel) || !Arbol.EsAreaEscribible(rel)) return;
        // A rename from a temporary name, as when an editor saves through a temp file, is not
        // recorded as a rename. The destination is then handled as an edit or a new file.
        if (!EsTemporal(Path.GetFileName(vieja)) && (Arbol.DocumentoDeRuta(vieja) is not null || Arbol.CarpetaDeRuta(vieja) is not null))
            _renombres[rel] = vieja;
        _pendientes[rel] = DateTime.UtcNow;
        Recientes[rel] = DateTime.UtcNow;
    }

    private async Task Procesar()
    {
        // The timer fires every second, and one pass can outlast a tick. Overlapping ticks return
        // at once and leave their paths queued for the next pass.
        if (Interlocked.Exchange(ref _corriendo, 1) == 1) return; // un procesador a la vez
        try
        {
            var ahora = DateTime.UtcNow;
            foreach (var kv in _pendientes.ToArray())
            {
                // A path is handled only after 2.5 s with no new event. For example, an event at
                // t=0 is skipped at t=1 and t=2 and processed at t=3. Another event at t=2 moves
                // it to t=5.
                if (ahora - kv.Value < Quietud) continue;
                // TryRemove takes the path out of the queue before its upload starts, so an event
                // that arrives during the upload queues it again for a later pass. A path that
                // fails is not put back; only a new watcher event brings it back.
                if (!_pendientes.TryRemove(kv.Key, out _)) continue;
                try { await ProcesarRuta(kv.Key); }
                // 422 ARCHIVO_RECHAZADO: reintentar el mismo contenido no puede cambiar la respuesta, así que
                // queda en el log y no se reintenta en bucle. Va antes del catch genérico de ApiException.
                catch (ApiException ex) when (ex.Status == (HttpStatusCode)422)
                    { Registro.Error($"escritura {kv.Key}: rechazada por el servidor (422 ARCHIVO_RECHAZADO), no se reintenta"); }
                catch (ApiException ex) { Registro.Error($"escritura {kv.Key}: HTTP {(int)ex.Status}"); }
                catch (Exception ex) { Registro.Error($"escritura {kv.Key}: " + ex.Message); }
            }
        }
        finally { Interlocked.Exchange(ref _corriendo, 0); }
    }

    private async Task ProcesarRuta(string rel)
    {
        var abs = Path.Combine(SyncRoot.RutaLocal, rel);
        // The rename record is consumed here even if the path is skipped later, so it is never
        // applied twice.
        _renombres.TryRemove(rel, out var rutaVieja);

        if (Directory.Exists(abs))
        {
            // Carpeta madre aún no listada: se carga del servidor para indexar lo que ya existe allá.
            if (Arbol.CarpetaDeRuta(rel) is null && rutaVieja is null)
                try { await Arbol.HijosDe(Path.GetDirectoryName(rel)?.Replace(Path.DirectorySeparatorChar, '\\') ?? ""); } catch { /* sin red */ }
            await ProcesarCarpeta(rel, rutaVieja);
            return;
        }
        // A file that has gone away by the time it is processed is dropped without logging.
        if (!File.Exists(abs)) return; // borrado o renombrado fuera del área escribible
        var api = new ApiCliente();

        if (Arbol.DocumentoDeRuta(rel) is null && rutaVieja is null)
            try { await Arbol.HijosDe(Path.GetDirectoryName(rel)?.Replace(Path.DirectorySeparatorChar, '\\') ?? ""); } catch { /* sin red */ }

        // This is treated as a rename only while the new path is not yet indexed. An indexed
        // destination falls through to the edit branch.
        if (rutaVieja is not null && Arbol.DocumentoDeRuta(rel) is null)
        {
            // Renombrado o mudanza de un archivo existente (Move llega como destino nuevo + origen en _renombres).
            var doc = Arbol.DocumentoDeRuta(rutaVieja);
            if (doc is not null) { await PropagarRenameMove(api, doc, rutaVieja, rel); return; }
        }
        var existente = Arbol.DocumentoDeRuta(rel);
        if (existente is not null)
        {
            if ((File.GetAttributes(abs) & (FileAttributes.Offline | RecallEnAcceso)) != 0) return; // placeholder sin hidratar: no hay contenido local que subir.
            if (RecienHidratada(rel)) return;                                         // eventos espurios justo tras una hidratación.
            var tamanoEd = new FileInfo(abs).Length;
            // An edit that leaves the file empty is never uploaded.
            if (tamanoEd == 0) return;                                                 // placeholder recién creado, todavía sin datos reales.

            // Subida directa (multipart); si el endpoint no existe se usa la ruta con el binario en el cuerpo.
            try { await api.SubirEdicionDirecta(existente.Id, abs, existente.MimeType); }
            catch (ApiRechazoException ex) when (ex.Status == HttpStatusCode.NotFound && ex.Codigo is null)
            {
                // 404 puro (sin código de error del API): el endpoint directo no está disponible.
                var bytes = await File.ReadAllBytesAsync(abs);
                await api.SubirEdicion(existente.Id, existente.Nombre, bytes, existente.MimeType);
            }
            catch (ApiRechazoException ex) // otro rechazo del API: nunca se sube
            {
                Registro.Error($"edición {rel}: rechazada ({(int)ex.Status} {ex.Codigo}) {ex.Message}");
                Program.Avisar("No se pudo guardar en ELVINEX360", existente.Nombre + ": " + ex.Message);
                return; // NO se marca en-sync — el contenido del servidor sigue siendo el anterior, válido.
            }
            // The file is marked in sync only after one of the two uploads has succeeded.
            Operaciones.MarcarEnSync(abs, true); Registro.Info($"Edición subida: {rel} (doc {existente.Id}, {tamanoEd} bytes)");
            return;
        }
        // The key is the bare file name, not the path, because that is how the server holds the
        // file before it is moved.
        var nombreNuevo = rel.Split('\\')[^1];
        NuevosEnSubida[nombreNuevo] = 1;
        // The finally block clears the name even when the upload throws or returns early.
        try { await SubirArchivoNuevo(api, rel, abs); }
        finally { NuevosEnSubida.TryRemove(nombreNuevo, out _); }
    }

    /// <summary>Renombrado/mudanza de un archivo existente → renombrar (solo si cambia el nombre) + mover
    /// (solo si cambia la carpeta). Entre contenedores distintos queda solo local.</summary>
    private static async Task PropagarRenameMove(ApiCliente api, DocumentoSync doc, string vieja, string nueva)
    {
        if (!Arbol.MismoContenedor(vieja, nueva))
        {
            Registro.Error($"move entre contenedores sin contrato en el API: {vieja} → {nueva} (queda solo local)");
            return;
        }
        var nombreViejo = Path.GetFileName(vieja);
        var nombreNuevo = Path.GetFileName(nueva);
        var dirViejo = Path.GetDirectoryName(vieja)?.Replace(Path.DirectorySeparatorChar, '\\') ?? "";
        var dirNuevo = Path.GetDirectoryName(nueva)?.Replace(Path.DirectorySeparatorChar, '\\') ?? "";
        // The name is compared case-sensitively, so a rename that only changes case is still sent.
        // The folder is compared ignoring case, so a folder that only differs in case does not
        // cause a move.
        if (!string.Equals(nombreViejo, nombreNuevo, StringComparison.Ordinal))
        {
            await api.Renombrar(doc.Id, nombreNuevo);
            doc.Nombre = nombreNuevo;
            Registro.Info($"Renombrado en el servidor: doc {doc.Id} → '{nombreNuevo}'");
        }
        if (!string.Equals(dirViejo, dirNuevo, StringComparison.OrdinalIgnoreCase))
        {
            var carpetaId = Arbol.CarpetaDeRuta(dirNuevo)?.Id; // null si el destino es la raíz
            await api.Mover(doc.Id, carpetaId);
            doc.CarpetaId = carpetaId;
            Registro.Info($"Movido en el servidor: doc {doc.Id} → carpeta {carpetaId?.ToString() ?? "raíz"}");
        }
        // The index changes only after the server calls. If one throws, the old path stays indexed
        // and Procesar logs the error.
        Arbol.OlvidarDoc(vieja);
        Arbol.IndexarDoc(nueva, doc);
    }

    private static async Task SubirArchivoNuevo(ApiCliente api, string rel, string abs)
    {
        // Placeholder sin indexar: ya existe en el servidor, subirlo lo duplicaría.
        if (File.GetAttributes(abs).HasFlag(FileAttributes.ReparsePoint))
        { Registro.Info("omitido (placeholder sin indexar, no se duplica): " + rel); return; }
        var partes = rel.Split('\\');
        var nombre = partes[^1];
        // El radicado se determina por la carpeta del expediente, segundo nivel de la ruta.
        int? radicado = partes[0] == "1. Mis documentos" ? null : Arbol.RadicadoDeNombre(partes[1]);
        if (partes[0] != "1. Mis documentos" && radicado is null) return; // fuera del árbol de contrato
        var tamano = new FileInfo(abs).Length;
        if (tamano == 0) return; // placeholder aún sin datos reales: no crear doc vacío.
        int id;
        try
        {
            // Subida directa (multipart); si el endpoint no existe se usa la ruta con el binario en el cuerpo.
            id = await api.SubirNuevoDirecto(nombre, radicado, abs, null);
        }
        catch (ApiRechazoException ex) when (ex.Status == HttpStatusCode.NotFound && ex.Codigo is null)
        {
            // 404 puro (sin código de error del API): el endpoint directo no está disponible.
            var bytes = await File.ReadAllBytesAsync(abs);
            var creado = await api.SubirNuevo(nombre, radicado, bytes);
            if (creado is not int id2) { Registro.Error("subir " + rel + ": el API no devolvió id (REPORTAR)"); return; }
            id = id2;
        }
        catch (ApiRechazoException ex) // otro rechazo del API
        {
            Registro.Error($"subir {rel}: rechazado ({(int)ex.Status} {ex.Codigo}) {ex.Message}");
            Program.Avisar("No se pudo subir a ELVINEX360", nombre + ": " + ex.Message);
            return; // NO se convierte en placeholder/`en-sync`: el archivo sigue siendo local nomás.
        }
        var dir = Path.GetDirectoryName(rel)?.Replace(Path.DirectorySeparatorChar, '\\') ?? "";
        var carpetaId = Arbol.CarpetaDeRuta(dir)?.Id; // null si quedó en la raíz del expediente
        // A failed move does not undo the creation. carpetaId becomes null so the index records
        // the document where the server left it.
        if (carpetaId is not null)
            try { await api.Mover(id, carpetaId); }
            catch (Exception ex) // el doc ya existe en el servidor: se indexa donde quedó, para no subirlo otra vez
            { Registro.Error($"subir {rel}: no se movió a la carpeta {carpetaId}: {ex.Message}"); carpetaId = null; }
        // Conversion happens only once a server id exists. A rejected upload returns before this
        // point and stays a plain local file.
        Operaciones.ConvertirEnPlaceholder(abs, id); // de ahora en más viaja por la API
        Arbol.IndexarDoc(rel, new() { Id = id, Nombre = nombre, Tamano = tamano, ActualizadoEn = DateTime.UtcNow, Radicado = radicado, CarpetaId = carpetaId,
                                      Seccion = radicado is null ? null : "documentos" });
        Registro.Info($"Nuevo doc subido: {rel} (doc {id}, {tamano} bytes)");
    }

    /// <summary>Carpeta renombrada, movida o nueva en la sync root: renombrado en el mismo padre → renombrar
    /// en el servidor; cambio de padre → mover; carpeta sin indexar → crear.</summary>
    private static async Task ProcesarCarpeta(string rel, string? rutaVieja)
    {
        if (Arbol.CarpetaDeRuta(rel) is not null) return; // ya está en la posición esperada, nada que hacer.
        if (rutaVieja is not null
            && Arbol.CarpetaDeRuta(rutaVieja) is { } encontrada)
        {
            var nuevoNombre = rel.Split('\\')[^1];
            // A change of parent goes through a move, which also carries any rename. Only a change
            // within the same parent uses RenombrarCarpeta.
            if ((Path.GetDirectoryName(rutaVieja) ?? "") != (Path.GetDirectoryName(rel) ?? ""))
            {
                await MoverCarpetaEnServidor(encontrada, rutaVieja, rel, nuevoNombre);
                return;
            }
            // Mismo padre, solo cambió el nombre.
            if (Arbol.Sanear(encontrada.Nombre) == nuevoNombre) return;
            await new ApiCliente().RenombrarCarpeta(encontrada.Id, nuevoNombre);
            encontrada.Nombre = nuevoNombre;
            // Descendants are re-keyed first, then the folder itself is indexed under its new
            // path.
            Arbol.ReindexarPrefijo(rutaVieja, rel); // subcarpetas y documentos que ya estaban indexados bajo esta carpeta
            Arbol.IndexarCarpeta(rel, encontrada);
            Registro.Info($"Carpeta renombrada en el servidor: {rutaVieja} → {rel} (id {encontrada.Id})");
            return;
        }
        // Carpeta sin indexar: un placeholder (reparse point) ya existe en el servidor y no se crea de nuevo.
        var info = new DirectoryInfo(Path.Combine(SyncRoot.RutaLocal, rel));
        // A reparse-point folder already exists on the server.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        var partes = rel.Split('\\');
        var nombre = partes[^1];
        int? radicado = partes[0] == "1. Mis documentos" ? null : Arbol.RadicadoDeNombre(partes[1]);
        if (partes[0] != "1. Mis documentos" && radicado is null) return; // fuera del árbol de contrato
        var dir = Path.GetDirectoryName(rel)?.Replace(Path.DirectorySeparatorChar, '\\') ?? "";
        var parentId = Arbol.CarpetaDeRuta(dir)?.Id;
        var id = await new ApiCliente().CrearCarpeta(nombre, radicado, parentId);
        // Nothing is indexed here, so a later event on this folder will try to create it again.
        if (id is null) { Registro.Error("carpeta " + rel + ": el API no devolvió id (REPORTAR)"); return; }
        Arbol.IndexarCarpeta(rel, new CarpetaSync { Id = id.Value, Nombre = nombre,
            ParentId = parentId, Radicado = radicado, ActualizadoEn = DateTime.UtcNow });
        Registro.Info($"Carpeta creada en el servidor: {rel} (id {id})");
    }

    /// <summary>Mueve una carpeta que ya existe en el servidor a su nueva madre, renombrándola solo si el
    /// nombre cambió.</summary>
    private static async Task MoverCarpetaEnServidor(CarpetaSync carpeta, string rutaVieja, string rel, string nuevoNombre)
    {
        var partes = rel.Split('\\');
        int? radicado = partes[0] == "1. Mis documentos" ? null : Arbol.RadicadoDeNombre(partes[1]);
        if (partes[0] != "1. Mis documentos" && radicado is null)
        {
            Registro.Error($"mover carpeta {rutaVieja} → {rel}: fuera de contrato (sin expediente)");
            return;
        }
        var madreId = Arbol.CarpetaDeRuta(Path.GetDirectoryName(rel)?.Replace(Path.DirectorySeparatorChar, '\\') ?? "")?.Id;
        // When the name did not change, null is sent for the name, so the move never renames.
        var cambiaNombre = Arbol.Sanear(carpeta.Nombre) != nuevoNombre;
        try
        {
            await new ApiCliente().MoverCarpeta(carpeta.Id, MovimientoCarpeta.Cuerpo(radicado, madreId, cambiaNombre ? nuevoNombre : null));
        }
        catch (ApiRechazoException ex)
        {
            Registro.Error($"mover carpeta {rutaVieja} → {rel}: rechazado ({(int)ex.Status} {ex.Codigo}) {ex.Message}");
            Program.Avisar("No se pudo mover en ELVINEX360", nuevoNombre + ": " + ex.Message);
            return;
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Conflict)
        {
            Registro.Error($"mover carpeta {rutaVieja} → {rel}: ya hay una carpeta «{nuevoNombre}» en el destino (409)");
            Program.Avisar("No se pudo mover en ELVINEX360", "Ya hay una carpeta «" + nuevoNombre + "» en ese lugar.");
            return;
        }
        // Local state is updated only after the server accepted the move. Both error branches
        // return before this point.
        carpeta.ParentId = madreId;
        if (cambiaNombre) carpeta.Nombre = nuevoNombre;
        Arbol.ReindexarPrefijo(rutaVieja, rel);
        Arbol.IndexarCarpeta(rel, carpeta);
        Registro.Info($"Carpeta movida en el servidor: {rutaVieja} → {rel} (id {carpeta.Id})");
    }

    public void Dispose()
    {
        // Actual is cleared only if it still points here, so disposing an older instance does not
        // unregister a newer one.
        if (ReferenceEquals(Actual, this)) Actual = null;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        // Disposing the timer stops further ticks, but a pass already running is not awaited.
        _timer.Dispose();
    }
}
