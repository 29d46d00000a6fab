using System.Collections.Concurrent;
using System.Net;
using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>Sincronización incremental: cada 45 s pregunta los cambios al servidor con el
/// cursor guardado y los aplica al árbol local (carpetas, documentos, carpetas compartidas y refrescos
/// pendientes).</summary>
public sealed class Delta : IDisposable
{
    /// <summary>Rutas con permiso de borrado; una ruta autorizada cubre también lo que cuelga de ella.</summary>
    private static readonly ConcurrentDictionary<string, byte> PermisosBorrado = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The exact path's permission is consumed on first use. A permission on a folder is not
    /// consumed by its descendants: "A\B" covers "A\B\c.pdf" but not "A\Bx", because of the
    /// appended separator. Comparison ignores case.
    /// </summary>
    internal static bool TomarPermisoBorrado(string relativo)
    {
        if (PermisosBorrado.TryRemove(relativo, out _)) return true;
        foreach (var autorizado in PermisosBorrado.Keys)
            if (relativo.StartsWith(autorizado + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    internal static void AutorizarBorrado(string relativo) => PermisosBorrado[relativo] = 1;
    internal static void RetirarAutorizacionBorrado(string relativo) => PermisosBorrado.TryRemove(relativo, out _);

    /// <summary>Refrescos y borrados diferidos del servidor (el archivo estaba en uso o con trabajo local en vuelo)
    /// que se reintentan al siguiente ciclo.</summary>
    private static readonly ConcurrentDictionary<int, DocumentoSync> RefrescosPendientes = new();
    /// <summary>
    /// Beyond this many distinct documents, new postponements are dropped. A document already
    /// queued is still replaced with its newer version.
    /// </summary>
    private const int MaxRefrescosPendientes = 200;
    /// <summary>Carpetas que el servidor borró y que no se pudieron borrar del disco (algo dentro en uso): se reintentan al siguiente ciclo.</summary>
    private static readonly ConcurrentDictionary<int, CarpetaSync> BorradosCarpetaPendientes = new();

    private readonly System.Threading.Timer _timer;
    private int _corriendo, _pendiente;
    /// <summary>Momento en que el canal pidió sincronizar; se consume al inicio de cada vuelta.</summary>
    private long _despertadoEnTicks;
    /// <summary>La app se está cerrando.</summary>
    private volatile bool _cerrado;

    public Delta()
    {
        // Without a saved cursor, sync starts from now, and earlier server changes are not
        // fetched.
        if (Sesion.CursorCambios is null) Sesion.CursorCambios = DateTime.UtcNow.ToString("o");
        // The first round runs 10 s after start, then every 45 s.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(45));
    }

    /// <summary>Sondeo inmediato disparado por el canal del despertador (long-poll). <paramref name="despertadoEn"/> es cuándo
    /// despertó el canal.</summary>
    public void TickYa(DateTime despertadoEn)
    {
        // This overwrites any earlier wake time. TickAplazado instead keeps an existing one.
        System.Threading.Interlocked.Exchange(ref _despertadoEnTicks, despertadoEn.Ticks);
        Tick();
    }

    /// <summary>Relanza un ciclo aplazado por la reconciliación de expedientes, salvo si la app se está cerrando.</summary>
    internal void TickAplazado(DateTime? despertadoEn)
    {
        if (_cerrado) return;
        // Solo se registra si no había ya un despertar pendiente.
        if (despertadoEn.HasValue) System.Threading.Interlocked.CompareExchange(ref _despertadoEnTicks, despertadoEn.Value.Ticks, 0);
        Tick();
    }

    private async Task Tick()
    {
        // Only one round runs at a time. A call during a round sets _pendiente and returns, so any
        // number of calls collapse into one extra round.
        if (System.Threading.Interlocked.Exchange(ref _corriendo, 1) == 1)
        {
            System.Threading.Interlocked.Exchange(ref _pendiente, 1);
            return;
        }
        try
        {
            do
            {
                // The flag is cleared before the round, so a request arriving during the round
                // triggers another pass.
                System.Threading.Interlocked.Exchange(ref _pendiente, 0);
                await UnaVuelta();
            } while (System.Threading.Interlocked.Exchange(ref _pendiente, 0) == 1);
        }
        finally { System.Threading.Interlocked.Exchange(ref _corriendo, 0); }
        // Un aviso llegado justo al terminar no se pierde: tick nuevo contra el cursor ya avanzado.
        if (System.Threading.Interlocked.Exchange(ref _pendiente, 0) == 1) Tick();
    }

    private async Task UnaVuelta()
    {
        try
        {
            var api = new ApiCliente();
            // The cursor is read here and advanced only after every step below completes. Any
            // exception leaves it unchanged, so the next round fetches the same changes again.
            var delta = await api.Cambios(Sesion.CursorCambios);

            // The wake time is consumed only after the change request succeeded. If that request
            // throws, the wake time is kept for the next round.
            var despertadoEn = System.Threading.Interlocked.Exchange(ref _despertadoEnTicks, 0);
            try
            {
                // A failure here is logged and does not stop the cursor from advancing.
                await ExpedientesLocales.Reconciliar(api, delta.Expedientes, despertadoEn > 0 ? new DateTime(despertadoEn, DateTimeKind.Utc) : null, TickAplazado);
            }
            catch (Exception ex) { Registro.Error("Expedientes: reconciliación fallida (se reintenta): " + ex.Message); }

            // Folders are applied before documents, because a document is placed only if its
            // folder already exists on disk.
            foreach (var carpeta in delta.CarpetasCambios ?? new()) AplicarCarpeta(carpeta);
            foreach (var doc in delta.Cambios) await AplicarDocumento(doc);
            // Si el usuario tiene carpetas compartidas vive su raíz; si deja de tenerlas se retira.
            await ReconciliarCompartidas(api);
            await ReintentarRefrescos();
            Revivir();
            // On 401 or any other error, this is not reached and the cursor stays where it was.
            Sesion.CursorCambios = delta.Cursor;
            if (delta.Cambios.Count > 0 || (delta.CarpetasCambios?.Count ?? 0) > 0)
                Registro.Info($"Delta: {delta.Cambios.Count} docs, {delta.CarpetasCambios?.Count ?? 0} carpetas");
        }
        catch (ApiException ex) when (ex.Status is HttpStatusCode.Unauthorized)
        { Registro.Error("Delta: clave revocada o sesión inválida (401)"); }
        catch (Exception ex) { Registro.Error("Delta: " + ex.Message); }
    }

    private static async Task AplicarDocumento(DocumentoSync doc)
    {
        Arbol.Listado.Aplicar(doc);
        var rutas = RutasLocalesDe(doc.Id).ToArray();
        if (doc.Eliminado)
        {
            // A deleted document drops any pending refresh. It is queued again only if its delete
            // fails below.
            RefrescosPendientes.TryRemove(doc.Id, out _);
            foreach (var rel in rutas)
            {
                var abs = Path.Combine(SyncRoot.RutaLocal, rel);
                // The permission lets our own delete pass NotifyDelete. The finally removes it so
                // it cannot approve a later user delete. A failed delete is postponed and retried
                // through ReintentarRefrescos, which sees Eliminado.
                PermisosBorrado[rel] = 1;
                try { if (File.Exists(abs)) File.Delete(abs); Arbol.OlvidarDoc(rel); }
                catch (Exception ex) { Registro.Error("tombstone " + rel + ": " + ex.Message); Posponer(doc, rel); } // se reintenta al siguiente ciclo
                finally { PermisosBorrado.TryRemove(rel, out _); }
            }
            return;
        }
        if (rutas.Length > 0)
        {
            // Movido o renombrado: el destino se recalcula siempre del árbol del servidor.
            rutas = UbicarDocumento(doc, rutas);
            // If every old path was relocated away, UbicarDocumento returns none and the document
            // is materialized in its new folder below.
            if (rutas.Length > 0) { await RefrescarConocido(doc, rutas); return; }
        }
        var carpetaLocal = CarpetaLocalDe(doc);
        if (carpetaLocal is null || !Directory.Exists(carpetaLocal)) return;
        var nombre = Arbol.Sanear(doc.Nombre);
        if (Escrituras.SubiendoNuevo(nombre)) return; // alta propia a medio subir: su sitio lo indexa Escrituras
        var placeholder = new Hijo(nombre, false, doc.Tamano ?? 0, doc.ActualizadoEn, QuadeNia.Nucleo.Secciones.EsSoloLectura(doc.Seccion ?? "documentos"), doc, null);
        Operaciones.CrearPlaceholdersPropios(carpetaLocal, new List<Hijo> { placeholder });
        // The relative path is taken by stripping the root prefix. With root C:\Q and folder
        // C:\Q\1. Mis documentos, this gives "1. Mis documentos", then "1. Mis documentos\x.pdf".
        var rel2 = carpetaLocal[SyncRoot.RutaLocal.Length..].Replace(Path.DirectorySeparatorChar, '\\').Trim('\\');
        rel2 = rel2.Length == 0 ? nombre : rel2 + "\\" + nombre;
        Arbol.IndexarDoc(rel2, doc);
        Registro.Info($"Novedad del servidor materializada: {rel2} (doc {doc.Id})");
    }

    /// <summary>Deja un refresco para reintentar en el próximo ciclo. Con tope
    /// (<see cref="MaxRefrescosPendientes"/>): la cola de pendientes no crece sin límite.</summary>
    private static void Posponer(DocumentoSync doc, string ruta)
    {
        if (RefrescosPendientes.Count >= MaxRefrescosPendientes && !RefrescosPendientes.ContainsKey(doc.Id))
        {
            Registro.Error($"cola de refrescos llena ({MaxRefrescosPendientes}): descartado doc {doc.Id} ({ruta})");
            return;
        }
        RefrescosPendientes[doc.Id] = doc;
    }

    /// <summary>¿El documento del delta es más nuevo que el que conocía el índice? Con versión
    /// en ambos decide ella sola; sin ella, decide la fecha de actualización.</summary>
    private static bool EsMasNuevo(DocumentoSync nuevo, DocumentoSync viejo)
    {
        // When both sides carry a version, the date is ignored. Version 3 over 2 is newer even
        // with an older date, and equal versions are not newer.
        if (nuevo.Version is int vn && viejo.Version is int vv) return vn > vv;
        return nuevo.ActualizadoEn > viejo.ActualizadoEn;
    }

    /// <summary>Refresco por contenido de un documento cuya ruta ya existe en el disco. Un placeholder
    /// sin hidratar o un contenido ya al día solo se reindexa; si hay trabajo local en vuelo el refresco
    /// se pospone; en otro caso se descarga y se reescribe.</summary>
    private static async Task RefrescarConocido(DocumentoSync doc, string[] rutas)
    {
        foreach (var ruta in rutas)
        {
            var abs = Path.Combine(SyncRoot.RutaLocal, ruta);
            if (!File.Exists(abs)) continue;
            // Offline | RECALL_ON_DATA_ACCESS: placeholder sin hidratar.
            var plena = (File.GetAttributes(abs) & (FileAttributes.Offline | Escrituras.RecallEnAcceso)) == 0;
            var conocido = Arbol.DocumentoDeRuta(ruta);
            // Read as !plena || (known && not newer). An unindexed hydrated file is refreshed. An
            // unhydrated placeholder is only reindexed, since no content is on disk to replace.
            if (!plena || conocido is not null && !EsMasNuevo(doc, conocido))
            {
                Arbol.IndexarDoc(ruta, doc);
                RefrescosPendientes.TryRemove(doc.Id, out _);
                continue;
            }
            // Una edición local en vuelo o la ventana de supresión tras un guardado: el servidor no pisa.
            if (Escrituras.EdicionEnVuelo(ruta) || Escrituras.EnVentanaSupresion(ruta))
            {
                Registro.Info("refresco pospuesto (trabajo local en vuelo): " + ruta);
                Posponer(doc, ruta);
                continue;
            }
            if (await Refrescar(ruta, abs, doc)) RefrescosPendientes.TryRemove(doc.Id, out _);
            else Posponer(doc, ruta);
        }
    }

    private static async Task<bool> Refrescar(string ruta, string abs, DocumentoSync doc)
    {
        // Descarga a memoria antes de tocar el disco: si la descarga falla no queda
        // un archivo a medias sustituyendo uno bueno.
        try
        {
            using var destino = new MemoryStream();
            await new ApiCliente().DescargarA(doc.Id, doc.Nombre, destino);
            var bytes = destino.ToArray();
            // Marked before the disk is written.
            Escrituras.MarcarHidratacion(ruta);
            // Escritura directa cuando el archivo está libre; se trunca al tamaño nuevo.
            bool refrescado = false;
            try
            {
                // FileShare.None makes any other open handle fail the open with IOException, which
                // postpones the refresh.
                using var fs = new FileStream(abs, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                fs.Write(bytes);
                // Truncates when the new content is shorter. With 10 KB old and 4 KB new, the
                // write covers 4 KB and the length drops to 4 KB.
                fs.SetLength(bytes.Length);
                refrescado = true;
            }
            catch (IOException)
            {
                // Bloqueado por alguien: el refresco espera a que se libere el archivo.
                Registro.Info("refresco pospuesto (archivo en uso): " + ruta);
                return false;
            }
            catch (Exception e)
            {
                // Cualquier otra falla de acceso → oplock.
                Registro.Info("refresco directo falló (" + e.Message + "); intento vía oplock: " + ruta);
                refrescado = Operaciones.EscribirViaOplock(abs, bytes);
            }
            if (!refrescado) return false;
            // Marked in sync and reindexed only after the bytes are fully written.
            Operaciones.MarcarEnSync(abs, true);
            Arbol.IndexarDoc(ruta, doc);
            Registro.Info($"Refrescado del servidor: {ruta} (doc {doc.Id}, {bytes.Length} bytes)");
            return true;
        }
        catch (Exception ex) { Registro.Error("refresco " + ruta + ": " + ex.Message); return false; }
    }

    /// <summary>Reintenta los refrescos y borrados diferidos; los que siguen bloqueados vuelven a quedar pendientes.</summary>
    private static async Task ReintentarRefrescos()
    {
        // The loop iterates a snapshot, and TryRemove claims each entry. Entries that are
        // postponed again during the loop wait for the next cycle. A live document with no local
        // paths is dropped.
        foreach (var pendiente in RefrescosPendientes.ToArray())
        {
            if (!RefrescosPendientes.TryRemove(pendiente.Key, out var doc)) continue;
            var rutas = RutasLocalesDe(doc.Id).ToArray();
            if (doc.Eliminado) await AplicarDocumento(doc);
            else if (rutas.Length > 0) await RefrescarConocido(doc, rutas);
        }
        // Keys is a snapshot, so a folder re-queued by a failed retry waits for the next cycle.
        foreach (var id in BorradosCarpetaPendientes.Keys)
            if (BorradosCarpetaPendientes.TryRemove(id, out var carpeta)) AplicarCarpeta(carpeta);
    }


    /// <summary>Carpeta local a la que pertenece un documento. Sin carpeta ni radicado cae a
    /// Mis documentos; con radicado cae a la carpeta del caso en el sistema (Reclamación o Elvinex).
    /// null = la carpeta aún no está en el disco.</summary>
    private static string? CarpetaLocalDe(DocumentoSync doc)
    {
        // CarpetaId takes precedence over Radicado. The first indexed path that exists on disk
        // wins. If none exists, the result is null and the case folders are not searched.
        if (doc.CarpetaId is int cid)
            return ArbolIndice.RutasDeCarpeta(cid).Select(r => Path.Combine(SyncRoot.RutaLocal, r)).FirstOrDefault(Directory.Exists);
        if (doc.Radicado is not int r) return Path.Combine(SyncRoot.RutaLocal, "1. Mis documentos");
        foreach (var s in new[] { Sistema.Reclamacion, Sistema.Elvinex })
        {
            var carpetaSistema = Path.Combine(SyncRoot.RutaLocal, Sistemas.NombreCarpeta(s));
            if (!Directory.Exists(carpetaSistema)) continue;
            // Matches the radicado followed by a space. For 1234, "1234 Pérez" matches but "12345
            // X" does not. Reclamacion is searched before Elvinex.
            var carpetaExpediente = Directory.EnumerateDirectories(carpetaSistema, $"{r} *").FirstOrDefault();
            if (carpetaExpediente is not null)
                return Path.Combine(carpetaExpediente, Secciones.NombreCarpeta(doc.Seccion ?? "documentos"));
        }
        return null;
    }

    // ---- Carpetas compartidas ----

    /// <summary>Última sonda de compartidas.</summary>
    private static DateTime _ultimaSondaRaiz = DateTime.MinValue;

    /// <summary>Compartidas se sondea con su propio reloj (<see cref="RaizCompartidas.TocaSondear"/>), no a
    /// cada ciclo. Si la sonda no responde, la raíz queda como está.</summary>
    internal static async Task ReconciliarCompartidas(ApiCliente api, bool forzar = false)
    {
        var ahora = DateTime.UtcNow;
        if (!forzar && !RaizCompartidas.TocaSondear(_ultimaSondaRaiz, ahora)) return;
        // The probe time is updated before the probe, so a failing probe also waits for its next
        // slot.
        _ultimaSondaRaiz = ahora;
        bool? hayCompartidas;
        try { hayCompartidas = (await api.Compartidas()).Compartidas.Count > 0; }
        catch (Exception ex) { Registro.Info("la sonda de compartidas no respondió (" + ex.Message + "); la raíz queda como está"); return; }
        var ruta = Path.Combine(SyncRoot.RutaLocal, "3. Carpetas compartidas");
        switch (RaizCompartidas.Decidir(hayCompartidas, Directory.Exists(ruta)))
        {
            case RaizCompartidas.Accion.Crear:
                Operaciones.CrearPlaceholders(SyncRoot.RutaLocal, new List<Hijo> { new("3. Carpetas compartidas", true, 0, DateTime.UtcNow, true, null, null) });
                Registro.Info("'3. Carpetas compartidas' creada (el usuario ya tiene carpetas compartidas)");
                break;
            case RaizCompartidas.Accion.Retirar:
                if (!RaizCompartidas.PuedeRetirarse(ruta))
                {
                    Registro.Error("'3. Carpetas compartidas' quedó sin compartidas pero contiene archivos que no puso el Drive; no se toca (revisar a mano)");
                    break;
                }
                // One permission on the root covers every file under it, through the prefix rule
                // in TomarPermisoBorrado.
                PermisosBorrado["3. Carpetas compartidas"] = 1;
                try
                {
                    // Attributes are cleared first, because Directory.Delete fails on read-only
                    // files.
                    foreach (var interno in Directory.EnumerateFiles(ruta, "*", SearchOption.AllDirectories))
                        File.SetAttributes(interno, FileAttributes.Normal);
                    Directory.Delete(ruta, recursive: true);
                    Arbol.OlvidarBajo("3. Carpetas compartidas");
                    Registro.Info("'3. Carpetas compartidas' retirada (el usuario ya no tiene carpetas compartidas)");
                }
                catch (Exception ex) { Registro.Error("no se pudo retirar '3. Carpetas compartidas': " + ex.Message); }
                finally { PermisosBorrado.TryRemove("3. Carpetas compartidas", out _); }
                break;
        }
    }

    /// <summary>Vuelve a crear como placeholder de solo lectura los documentos indexados en zonas vetadas
    /// cuyo archivo ya no está en el disco (si su carpeta sigue existiendo).</summary>
    private static void Revivir()
    {
        foreach (var (ruta, doc) in Arbol.DocsIndexados())
        {
            // Only vetoed zones revive. A document whose folder no longer exists is skipped.
            if (!Arbol.EsZonaVetada(ruta)) continue;
            var abs = Path.Combine(SyncRoot.RutaLocal, ruta);
            if (File.Exists(abs)) continue;
            var carpeta = Path.GetDirectoryName(abs);
            if (!Directory.Exists(carpeta)) continue;
            Registro.Info("Revive (zona vetada): " + ruta);
            Operaciones.CrearPlaceholders(carpeta, new List<Hijo>
            {
                new(Path.GetFileName(abs), false, doc.Tamano ?? 0, doc.ActualizadoEn, true, doc, null)
            });
        }
    }

    private static void AplicarCarpeta(CarpetaSync carpeta)
    {
        Arbol.Listado.Aplicar(carpeta);
        var rutas = RutasLocalesDeCarpeta(carpeta.Id).ToArray();
        if (carpeta.Eliminado)
        {
            foreach (var rel in rutas)
            {
                var abs = Path.Combine(SyncRoot.RutaLocal, rel);
                PermisosBorrado[rel] = 1;   // va con todo su contenido dentro
                try { if (Directory.Exists(abs)) Directory.Delete(abs, recursive: true); Arbol.OlvidarCarpeta(rel); }
                catch (Exception ex) { Registro.Error("tombstone carpeta " + rel + ": " + ex.Message); BorradosCarpetaPendientes[carpeta.Id] = carpeta; } // se reintenta al siguiente ciclo
                finally { PermisosBorrado.TryRemove(rel, out _); }
            }
            return;
        }
        if (rutas.Length == 0) { CrearSubcarpetaNueva(carpeta); return; }  // creada en el Drive
        var nombre = Arbol.Sanear(carpeta.Nombre);
        foreach (var rel in rutas)
        {
            // The comparison is ordinal, so a change in case alone counts as a rename.
            if (Path.GetFileName(rel).Equals(nombre, StringComparison.Ordinal)) continue;
            // Renombre por el servidor: se mueve el espejo local al nombre nuevo.
            var rutaVieja = Path.Combine(SyncRoot.RutaLocal, rel);
            if (!Directory.Exists(rutaVieja)) continue;
            var carpetaPadre = Path.GetDirectoryName(rel)?.Replace(Path.DirectorySeparatorChar, '\\');
            var rutaNueva = carpetaPadre is { Length: > 0 } ? carpetaPadre + "\\" + nombre : nombre;
            try
            {
                Arbol.ReindexarPrefijo(rel, rutaNueva);
                Arbol.IndexarCarpeta(rutaNueva, carpeta);   // primero el índice con el nombre nuevo
                Directory.Move(rutaVieja, Path.Combine(SyncRoot.RutaLocal, rutaNueva));
                        Registro.Info("Carpeta renombrada por el servidor: " + rel + " → " + rutaNueva);
            }
            catch (Exception ex)
            {
                // The new path is computed before the try, so the index can be restored here.
                Arbol.ReindexarPrefijo(rutaNueva, rel);     // el movimiento falló: el índice vuelve atrás
                Arbol.IndexarCarpeta(rel, carpeta);
                Registro.Error("rename carpeta " + rel + ": " + ex.Message);
            }
        }
        // Compara nombre y contenedor del servidor contra el disco y corrige la ubicación.
        UbicarCarpeta(carpeta);
    }

    /// <summary>Carpeta que el backend creó en el Drive: se arma su espejo vacío bajo la carpeta madre
    /// (por ParentId, por radicado o Mis documentos). Sin madre en el disco, no se hace nada.</summary>
    private static void CrearSubcarpetaNueva(CarpetaSync carpeta)
    {
        string? padre;
        if (carpeta.ParentId is int pid)
            padre = ArbolIndice.RutasDeCarpeta(pid).Select(r => Path.Combine(SyncRoot.RutaLocal, r)).FirstOrDefault(Directory.Exists);
        else if (carpeta.Radicado is int r)
            padre = CarpetaLocalDe(new DocumentoSync { Radicado = r, Seccion = "documentos" });
        else padre = Path.Combine(SyncRoot.RutaLocal, "1. Mis documentos");
        if (padre is null || !Directory.Exists(padre)) return;
        var nombre = Arbol.Sanear(carpeta.Nombre);
        // An existing folder with this name is left as is and is not indexed.
        if (Directory.Exists(Path.Combine(padre, nombre))) return;   // ya está en el sitio
        Operaciones.CrearPlaceholdersPropios(padre, new List<Hijo>
            { new(nombre, true, 0, carpeta.ActualizadoEn ?? DateTime.UtcNow, false, null, carpeta) });
        var rel = padre[SyncRoot.RutaLocal.Length..].Replace(Path.DirectorySeparatorChar, '\\').Trim('\\');
        var relNueva = rel.Length == 0 ? nombre : rel + "\\" + nombre;
        Arbol.IndexarCarpeta(relNueva, carpeta);
        Registro.Info($"Subcarpeta nueva del servidor materializada: {relNueva} (carpeta {carpeta.Id})");
    }

    private static IEnumerable<string> RutasLocalesDe(int documentoId)
        => ArbolIndice.RutasDeDocumento(documentoId);

    private static IEnumerable<string> RutasLocalesDeCarpeta(int carpetaId)
        => ArbolIndice.RutasDeCarpeta(carpetaId);

    public void Dispose()
    {
        // A round already running is not cancelled. _cerrado only stops deferred rounds from
        // starting.
        _cerrado = true;
        _timer.Dispose();
    }

    /// <summary>Ubicación de la carpeta: se compara su sitio en el disco con el del servidor y
    /// se mueve, se reubica o se retira la copia local según el plan de <c>MovimientoCarpeta</c>.</summary>
    private static void UbicarCarpeta(CarpetaSync carpeta)
    {
        var rutaMadre = MadreLocalRel(carpeta);
        var nombre = Arbol.Sanear(carpeta.Nombre);
        foreach (var rel in RutasLocalesDeCarpeta(carpeta.Id).ToArray())
        {
            var rutaAbs = Path.Combine(SyncRoot.RutaLocal, rel);
            if (!Directory.Exists(rutaAbs)) continue;
            var plan = MovimientoCarpeta.PlanLocal(rel, nombre, rutaMadre, Arbol.MismoContenedor);
            if (plan.Accion == MovimientoCarpeta.Accion.Nada) continue;
            if (plan.Accion == MovimientoCarpeta.Accion.Mover)
            {
                // Destino ya ocupado en el disco: se deja donde está.
                var destinoAbs = Path.Combine(SyncRoot.RutaLocal, plan.Destino!);
                // An occupied destination is never overwritten.
                if (Directory.Exists(destinoAbs))
                { Registro.Error($"mover carpeta {rel} → {plan.Destino}: ya existe en el disco; se deja donde está"); continue; }
                try
                {
                    Arbol.ReindexarPrefijo(rel, plan.Destino!);   // primero el índice
                    Arbol.IndexarCarpeta(plan.Destino!, carpeta);
                    Directory.Move(rutaAbs, destinoAbs);
                    Registro.Info("Carpeta movida por el servidor: " + rel + " → " + plan.Destino);
                }
                catch (Exception ex)
                {
                    Arbol.ReindexarPrefijo(plan.Destino!, rel);   // el movimiento falló: el índice vuelve atrás
                    Arbol.IndexarCarpeta(rel, carpeta);
                    Registro.Error("mover carpeta " + rel + ": " + ex.Message);
                }
                continue;
            }
            // Reubicar o retirar: la copia local se retira (salvo edición en vuelo).
            if (Escrituras.EdicionEnVueloBajo(rel))
            { Registro.Error("carpeta " + rel + ": el servidor la cambió de sitio, pero tiene una edición local en vuelo; se deja"); continue; }
            if (RetirarCopiaLocal(rel))
            {
                Registro.Info("Carpeta " + (plan.Accion == MovimientoCarpeta.Accion.Reubicar ? $"reubicada por el servidor: {rel} → {plan.Destino}" : "retirada (su nuevo sitio no está en el disco): " + rel));
                // Al reubicar se crea la carpeta vacía en su nuevo sitio.
                if (plan.Accion == MovimientoCarpeta.Accion.Reubicar) CrearSubcarpetaNueva(carpeta);
            }
        }
    }

    /// <summary>La carpeta madre de <paramref name="carpeta"/> como ruta relativa del espejo;
    /// null si no hay madre en el disco.</summary>
    private static string? MadreLocalRel(CarpetaSync carpeta)
    {
        string? padre;
        if (carpeta.ParentId is int pid)
            padre = ArbolIndice.RutasDeCarpeta(pid).Select(r => Path.Combine(SyncRoot.RutaLocal, r)).FirstOrDefault(Directory.Exists);
        else if (carpeta.Radicado is int r)
            padre = CarpetaLocalDe(new DocumentoSync { Radicado = r, Seccion = "documentos" });
        else padre = Path.Combine(SyncRoot.RutaLocal, "1. Mis documentos");
        if (padre is null || !Directory.Exists(padre)) return null;
        return padre[SyncRoot.RutaLocal.Length..].Replace(Path.DirectorySeparatorChar, '\\').Trim('\\');
    }

    /// <summary>Documentos del delta cuya ruta local ya no coincide con la carpeta del servidor: se mueven
    /// o, si hay que reubicarlos, se aparta la copia local a Recuperados y se borra. Una edición en vuelo,
    /// una zona vetada o un área no escribible dejan el archivo donde está. Devuelve las rutas vigentes.</summary>
    private static string[] UbicarDocumento(DocumentoSync doc, string[] rutas)
    {
        var carpetaLocal = CarpetaLocalDe(doc);
        if (carpetaLocal is null || !Directory.Exists(carpetaLocal)) return rutas;
        var relCarpeta = carpetaLocal[SyncRoot.RutaLocal.Length..].Replace(Path.DirectorySeparatorChar, '\\').Trim('\\');
        var devueltas = new List<string>();
        foreach (var rel in rutas)
        {
            var abs = Path.Combine(SyncRoot.RutaLocal, rel);
            // The target folder's writability is tested through a hypothetical child path, "x".
            if (!File.Exists(abs) || Arbol.EsZonaVetada(rel) || !Arbol.EsAreaEscribible(rel) || !Arbol.EsAreaEscribible(relCarpeta + "\\x"))
            { devueltas.Add(rel); continue; }
            var plan = MovimientoCarpeta.PlanLocal(rel, Path.GetFileName(rel), relCarpeta, Arbol.MismoContenedor);
            // For documents, a plan to remove the folder leaves the file in place.
            if (plan.Accion is MovimientoCarpeta.Accion.Nada or MovimientoCarpeta.Accion.Retirar) { devueltas.Add(rel); continue; }
            if (Escrituras.EdicionEnVuelo(rel) || Escrituras.EnVentanaSupresion(rel))
            { devueltas.Add(rel); continue; }
            if (plan.Accion == MovimientoCarpeta.Accion.Mover)
            {
                var destinoAbs = Path.Combine(SyncRoot.RutaLocal, plan.Destino!);
                // An existing file at the destination is never overwritten.
                if (File.Exists(destinoAbs)) { devueltas.Add(rel); continue; }
                try
                {
                    // On failure, the catch reverses both index changes.
                    Arbol.OlvidarDoc(rel);                         // primero la ruta vieja
                    Arbol.IndexarDoc(plan.Destino!, doc);
                    Escrituras.MarcarHidratacion(plan.Destino!);
                    File.Move(abs, destinoAbs);
                    devueltas.Add(plan.Destino!);
                    Registro.Info($"Documento movido por el servidor: {rel} → {plan.Destino} (doc {doc.Id})");
                }
                catch (Exception ex)
                {
                    Arbol.OlvidarDoc(plan.Destino!);
                    Arbol.IndexarDoc(rel, doc);
                    devueltas.Add(rel);
                    Registro.Error("mover documento " + rel + ": " + ex.Message);
                }
                continue;
            }
            // Reubicar: la copia local se aparta a Recuperados antes de borrarla.
            PermisosBorrado[rel] = 1;
            try
            {
                var recuperados = Path.Combine(ExpedientesLocales.CarpetaRecuperados,
                    $"{Path.GetFileNameWithoutExtension(rel)} {DateTime.Now:yyyyMMdd-HHmmss}");
                var apartados = ApartadoLocal.ApartarArchivo(abs, recuperados);
                File.Delete(abs);
                Registro.Info($"Documento reubicado por el servidor: {rel} → {plan.Destino} (doc {doc.Id})");
                if (apartados > 0) Program.Avisar("QuadeNia", "Un documento cambió de sitio en ELVINEX360. La copia que solo estaba en este equipo quedó en " + ExpedientesLocales.CarpetaRecuperados + ".");
            }
            catch (Exception ex) { Registro.Error("reubicar documento " + rel + ": " + ex.Message); devueltas.Add(rel); continue; }
            finally { PermisosBorrado.TryRemove(rel, out _); }
            // Reached only when the delete succeeded. The path is left out of the result, so when
            // no paths remain the caller materializes the document in its new folder.
            Arbol.OlvidarDoc(rel);                             // el índice de la ruta deja de valer
        }
        return devueltas.ToArray();
    }

    /// <summary>Retira la copia local de una carpeta que cambió de sitio en el servidor: los archivos que
    /// solo estaban en este equipo se apartan antes a Recuperados. Devuelve false si la copia quedó donde
    /// estaba (se reintenta en el próximo ciclo).</summary>
    private static bool RetirarCopiaLocal(string ruta)
    {
        var abs = Path.Combine(SyncRoot.RutaLocal, ruta);
        PermisosBorrado[ruta] = 1;
        try
        {
            var recuperados = Path.Combine(ExpedientesLocales.CarpetaRecuperados,
                $"{Path.GetFileName(ruta)} {DateTime.Now:yyyyMMdd-HHmmss}");
            // Files with an edit in flight go through the EdicionEnVuelo check. Errors while
            // clearing attributes are ignored, so that the delete itself reports the failure.
            var copiados = ApartadoLocal.ApartarYRetirar(abs, ruta, recuperados, Escrituras.EdicionEnVuelo, carpeta =>
            {
                foreach (var interno in Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(interno, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(carpeta, recursive: true);
            });
            // Everything indexed under the path is forgotten, not only the folder entry.
            Arbol.OlvidarTodoBajo(ruta);
            if (copiados > 0)
            {
                Registro.Info($"carpeta {ruta}: {copiados} archivo(s) copiados a Recuperados antes de retirarla");
                Program.Avisar("QuadeNia", $"Una carpeta cambió de sitio en ELVINEX360. {copiados} archivo(s) que solo estaban en este equipo quedaron en {ExpedientesLocales.CarpetaRecuperados}.");
            }
            return true;
        }
        catch (Exception ex) { Registro.Error($"retirar carpeta {ruta}: {ex.Message} (se deja donde está)"); return false; }
        finally { PermisosBorrado.TryRemove(ruta, out _); }
    }
}
