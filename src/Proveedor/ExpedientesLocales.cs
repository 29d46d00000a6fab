using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>
/// Reconciliación del árbol de expedientes que cada computador tiene en disco. La lista
/// maestra viene del servidor y la arma <c>ReconciliadorExpedientes</c> (núcleo).
/// Acá queda solo ejecutar: placeholders locales para lo que falta, renombres de carpeta
/// para los que quedaron con nombre viejo y retiro de lo que ya no está en la lista. Todo
/// gesto de aplicar va por las rutas ya blindadas (<c>AutorizarBorrado</c> /
/// <c>PermitirRenombrePropio</c> + <c>Arbol.Reindexar*</c>); un gesto que falla
/// se reintenta en la próxima lista.
/// </summary>
public static class ExpedientesLocales
{
    public static string CarpetaRecuperados =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadeNia", "Recuperados");

    static readonly GuardaBajasMasivas Guarda = new();
    static readonly EspaciadorListas Espaciador = new();

    /// <param name="despertadoEn">
    /// Marca del último despertar del computador; sirve para medir cuánto tardó la
    /// reconciliación desde ese despertar.
    /// </param>
    /// <param name="volverAPedir">
    /// Vuelve a pedir la lista a la nube cuando la espera de una fuente aplazada vence.
    /// </param>
    public static async Task Reconciliar(ApiCliente api, HuellasExpedientesSync? servidor, DateTime? despertadoEn = null, Action<DateTime?>? volverAPedir = null)
    {
        // Nothing runs when the server sends no hashes or hashes from another algorithm, because
        // comparing hashes made by different algorithms would make every system look changed.
        if (servidor is null || servidor.Algoritmo != HuellaExpedientes.Algoritmo) return; // servidor sin marca de cambios: por llegada
        foreach (var (nombreSistema, huella) in servidor.Huellas)
        {
            // Only "reclamacion" and "elvinex" map to a system. Any other name in the server's
            // hashes is skipped.
            var sistema = nombreSistema switch
            {
                "reclamacion" => (Sistema?)Sistema.Reclamacion,
                "elvinex" => Sistema.Elvinex,
                _ => null,
            };
            // A hash equal to the saved one means the last applied list still holds, so no list is
            // requested.
            if (sistema is null || Sesion.HuellaExpedientes(nombreSistema) == huella) continue;
            var carpetaSistema = Path.Combine(SyncRoot.RutaLocal, Sistemas.NombreCarpeta(sistema.Value));
            if (!Directory.Exists(carpetaSistema)) continue; // el árbol del sistema se crea con el backfill, no en el arranque
            var ahora = DateTime.UtcNow;
            var decision = Espaciador.Decidir(nombreSistema, ahora);
            // Aplazar only schedules a later request. Every action except PedirYa, Aplazar
            // included, skips this system in this round.
            if (decision.Accion == AccionLista.Aplazar)
                Aplazar(nombreSistema, decision.Espera, despertadoEn, volverAPedir);
            if (decision.Accion != AccionLista.PedirYa) continue;
            List<string> locales;
            try
            {
                // Only the names of first-level folders are compared. Files lying directly in the
                // system folder play no part.
                locales = Directory.EnumerateDirectories(carpetaSistema)
                    .Select(Path.GetFileName).OfType<string>().ToList();
            }
            catch (Exception ex)
            {
                Registro.Error($"Expedientes '{nombreSistema}': no se pudo leer la carpeta del sistema: {ex.Message}");
                continue;
            }
            var planYLista = await ReconciliadorExpedientes.PlanearConLista(
                nombreSistema, locales, () => api.ArbolCompleto(sistema.Value), Arbol.Sanear,
                Guarda, ahora, mensaje => Registro.Error(mensaje));
            // A null result leaves the saved hash untouched, so the same system is tried again
            // with the next server hashes.
            if (planYLista is not (var plan, var expedientesCompletos)) continue;
            if (plan.BajasDiferidas > 0)
                Registro.Info($"Expedientes '{nombreSistema}': {plan.BajasDiferidas} bajas diferidas hasta confirmarlas con otra lista (guarda de bajas masivas)");
            var (creadas, renombradas, retiradas, aplicado) = Aplicar(carpetaSistema, sistema.Value, plan);
            // Time since waking is measured only when something was created. For example, a wake
            // 2.5 s before this point gives 2500 ms.
            long? desdeDespertar = (creadas > 0 && despertadoEn is { } d) ? (long)(DateTime.UtcNow - d).TotalMilliseconds : null;
            InformeReconciliacion.Sumar(creadas, retiradas, renombradas, plan.BajasDiferidas, desdeDespertar);
            if (creadas + renombradas + retiradas > 0)
            {
                var trasDespertar = desdeDespertar is { } ms
                    ? $" ({ms} ms desde el despertar)" : "";
                Registro.Info($"Expedientes '{nombreSistema}': {creadas} agregados, {renombradas} renombrados, {retiradas} retirados{trasDespertar}");
            }
            if (aplicado && plan.BajasDiferidas == 0) // La huella guardada es la del lote aplicado entero, no la del diferido
                Sesion.GuardarHuellaExpedientes(nombreSistema, HuellaExpedientes.De(expedientesCompletos));
        }
    }

    static void Aplazar(string slug, TimeSpan espera, DateTime? despertadoEn, Action<DateTime?>? volverAPedir)
    {
        // Al vencer la espera se libera la fuente y la lista se pide de nuevo
        _ = Task.Run(async () =>
        {
            // Task.Delay throws for negative spans other than -1 ms. The finally still releases
            // the source, but then volverAPedir is not called.
            try { await Task.Delay(espera); }
            finally { Espaciador.Vencida(slug); }
            volverAPedir?.Invoke(despertadoEn);
        });
    }

    /// <returns>placeholders creados, renombres hechos, retiros hechos, ¿todo el lote se aplicó?</returns>
    static (int, int, int, bool) Aplicar(string carpetaSistema, Sistema sistema, PlanExpedientes plan)
    {
        // Any failed creation, rename or removal leaves this false, which keeps the hash unsaved
        // so the whole list is retried.
        var todoAplicado = true;
        var nombreSistema = Sistemas.NombreCarpeta(sistema);
        var creadas = 0;
        if (plan.Altas.Count > 0)
        {
            var hijos = plan.Altas
                .Select(e => new Hijo(ReconciliadorExpedientes.NombreCarpeta(e, Arbol.Sanear), true, 0, DateTime.UtcNow, false, null, null)).ToList();
            // The names are registered as the provider's own before creation, so the next
            // FETCH_PLACEHOLDERS of this folder skips them. Its return value is not used; the disk
            // check below decides.
            Operaciones.CrearPlaceholdersPropios(carpetaSistema, hijos);
            foreach (var h in hijos)
            {
                // Se cuenta lo que realmente quedó en disco; lo que falta deja el lote como no aplicado
                if (Directory.Exists(Path.Combine(carpetaSistema, h.Nombre))) creadas++; else { todoAplicado = false; Registro.Error($"Expedientes: no quedó creada la carpeta '{nombreSistema}\\{h.Nombre}'"); }
            }
        }
        var renombradas = 0;
        foreach (var (local, exp) in plan.Renombres)
        {
            var nombreEsperado = ReconciliadorExpedientes.NombreCarpeta(exp, Arbol.Sanear);
            var relVieja = nombreSistema + "\\" + local.Nombre;
            var relNueva = nombreSistema + "\\" + nombreEsperado;
            var absNueva = Path.Combine(SyncRoot.RutaLocal, relNueva);
            // A change only in letter case is let through, because on a case-insensitive disk
            // Directory.Exists finds the old folder itself under the new name.
            if (Directory.Exists(absNueva) && !string.Equals(local.Nombre, nombreEsperado, StringComparison.OrdinalIgnoreCase))
            {
                todoAplicado = false;
                Registro.Error($"Expedientes: no se renombra '{relVieja}': ya existe '{relNueva}' (revisar a mano)");
                continue;
            }
            // Permission is granted before the move so the provider's own rename is accepted. The
            // finally withdraws it on every path.
            Arbol.PermitirRenombrePropio(relVieja, relNueva);
            try
            {
                // The index moves to the new prefix before the disk does. If the move throws, the
                // catch moves it back so index and disk agree.
                Arbol.ReindexarPrefijo(relVieja, relNueva);
                Directory.Move(Path.Combine(SyncRoot.RutaLocal, relVieja), absNueva);
                renombradas++;
            }
            catch (Exception ex)
            {
                Arbol.ReindexarPrefijo(relNueva, relVieja); // volver si el rename no se hizo
                todoAplicado = false;
                Registro.Error($"Expedientes: no se pudo renombrar '{relVieja}' (se reintenta): {ex.Message}");
            }
            finally { Arbol.RetirarPermisoRenombrePropio(relVieja); }
        }
        var retiradas = 0;
        foreach (var baja in plan.Bajas)
        {
            if (Retirar(carpetaSistema, nombreSistema, baja)) retiradas++; else todoAplicado = false;
        }
        return (creadas, renombradas, retiradas, todoAplicado);
    }

    /// <summary>
    /// Retira una carpeta de expediente que ya no está en el Drive. Autoriza el borrado
    /// mientras dura y en todos los caminos retira la autorización. Lo del usuario que
    /// hay en la carpeta se copia antes a Recuperados.
    /// </summary>
    static bool Retirar(string carpetaSistema, string nombreSistema, CarpetaExpedienteLocal baja)
    {
        var rel = nombreSistema + "\\" + baja.Nombre;
        var abs = Path.Combine(SyncRoot.RutaLocal, rel);
        // The folder is marked as leaving and its deletion authorized before the disk is touched.
        // Both are undone in the finally, whatever happens.
        Arbol.MarcarEnBaja(rel);
        Delta.AutorizarBorrado(rel);
        try
        {
            // User files are set aside first. If that throws, nothing is deleted and the method
            // returns false.
            var apartados = ApartarLoDelUsuario(abs, rel, baja.Nombre);
            foreach (var archivo in Directory.EnumerateFiles(abs, "*", SearchOption.AllDirectories))
            {
                // Read-only attributes are cleared so the recursive delete is not stopped by them.
                // A file that can't be changed is skipped here, and any resulting failure surfaces
                // from Directory.Delete.
                try { File.SetAttributes(archivo, FileAttributes.Normal); }
                catch { }
            }
            Directory.Delete(abs, true);
            // The index, the listing and the own-children record are cleared only after the delete
            // succeeded.
            Arbol.OlvidarTodoBajo(rel);
            Arbol.Listado.Olvidar(baja.Radicado);
            Operaciones.OlvidarPropio(carpetaSistema, baja.Nombre);
            if (apartados > 0)
                Program.Avisar("QuadeNia", $"Un proceso ya no está en tu Drive. {apartados} archivo(s) que solo estaban en este equipo quedaron en {CarpetaRecuperados}.");
            return true;
        }
        catch (Exception ex)
        {
            Registro.Info($"Expedientes: '{rel}' sigue en el disco (se reintenta): {ex.Message}");
            return false;
        }
        finally
        {
            Delta.RetirarAutorizacionBorrado(rel);
            Arbol.QuitarEnBaja(rel);
        }
    }

    /// <summary>
    /// Copia a Recuperados lo del usuario que hay en la carpeta antes de retirarla.
    /// Devuelve cuántos archivos se apartaron.
    /// </summary>
    static int ApartarLoDelUsuario(string abs, string rel, string nombreCarpeta)
    {
        // A folder already gone yields 0 set-aside files.
        if (!Directory.Exists(abs)) return 0;
        // The local time stamp, down to the second, keeps removals of the same folder made at
        // different seconds in separate folders.
        var destino = Path.Combine(CarpetaRecuperados, $"{nombreCarpeta} {DateTime.Now:yyyyMMdd-HHmmss}");
        var apartados = ApartadoLocal.Apartar(abs, rel, destino, Escrituras.EdicionEnVuelo);
        if (apartados > 0) Registro.Info($"Expedientes: {apartados} archivo(s) de '{rel}' copiados a Recuperados antes de retirarla");
        return apartados;
    }
}
