/*
 * Cloud-filter callbacks are turned into answers here: the fetch handlers copy the callback info,
 * then do the tree lookup or download on a thread-pool task and finish through Operaciones. On any
 * exception they report failure instead. The notify handlers answer synchronously with one ACK
 * that allows or vetoes a delete or rename.
 */
using System.IO;
using System.Runtime.InteropServices;
using QuadeNia.Interop;
using QuadeNia.Nucleo;
using static QuadeNia.Interop.CldApi;

namespace QuadeNia.Proveedor;

/// <summary>
/// Manejadores de los callbacks críticos. FETCH_DATA descarga el documento
/// y lo transfiere; los NOTIFY_* responden con su ACK permitiendo o vetando la operación.
/// </summary>
internal static class Callbacks
{
    public static void FetchPlaceholders(nint infoPtr, nint paramsPtr)
    {
        var info = Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPtr);
        // The callback returns at once and the transfer is completed later from the task; a
        // failure sends an empty, unsuccessful transfer rather than leaving the request
        // unanswered.
        _ = Task.Run(async () =>
        {
            try
            {
                var relativo = Arbol.RelativoAlRoot(info.NormalizedPath);
                var hijos = await Arbol.HijosDe(relativo);
                Registro.Info($"FETCH_PLACEHOLDERS '{relativo}': {hijos.Count} hijos");
                Operaciones.TransferirPlaceholders(in info, hijos, true);
            }
            catch (Exception ex)
            {
                Registro.Error($"FETCH_PLACEHOLDERS {info.NormalizedPath}: {ex.Message}");
                Operaciones.TransferirPlaceholders(in info, [], false);
            }
        });
    }

    public static void FetchData(nint infoPtr, nint paramsPtr)
    {
        var info = Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPtr);
        _ = Task.Run(async () =>
        {
            try
            {
                var relativo = Arbol.RelativoAlRoot(info.NormalizedPath);
                // An unknown path makes the handler list its parent folder first, the text before
                // the last backslash, so the lookup below can find it; e.g. "A\B\doc.pdf" asks for
                // "A\B". A path with no backslash makes the range throw, which ends in the abort
                // below.
                if (Arbol.DocumentoDeRuta(relativo) is null) // de otro arranque: su carpeta ya poblada no se vuelve a pedir
                    await Arbol.HijosDe(relativo[..relativo.LastIndexOf('\\')]);
                var documento = Arbol.DocumentoDeRuta(relativo) ?? throw new InvalidOperationException("ruta sin documento");
                Registro.Info($"FETCH_DATA '{relativo}' (doc {documento.Id})");
                // The path is marked as hydrating before the download starts.
                Escrituras.MarcarHidratacion(relativo);
                // The whole document is buffered in memory and handed over as one byte array.
                using var ms = new MemoryStream();
                await new ApiCliente().DescargarA(documento.Id, documento.Nombre, ms);
                Operaciones.TransferirDatos(in info, ms.ToArray());
            }
            catch (Exception ex)
            {
                Registro.Error($"FETCH_DATA {info.NormalizedPath}: {ex.Message}");
                // Every failure, including a path still without a document, aborts the hydration.
                Operaciones.AbortarHidratacion(in info);
            }
        });
    }

    public static void NotifyDelete(nint infoPtr, nint paramsPtr)
    {
        var info = Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPtr);
        var relativo = Arbol.RelativoAlRoot(info.NormalizedPath);
        // The delete is allowed only when Delta.TomarPermisoBorrado grants it for this relative
        // path.
        var permitido = Delta.TomarPermisoBorrado(relativo);
        if (!permitido)
        {
            Registro.Info($"NOTIFY_DELETE vetado: '{relativo}'");
        }
        Operaciones.ResponderAck(in info, CF_OPERATION_TYPE.ACK_DELETE, permitido);
    }

    public static void NotifyRename(nint infoPtr, nint paramsPtr)
    {
        var info = Marshal.PtrToStructure<CF_CALLBACK_INFO>(infoPtr);
        var relativoAntiguo = Arbol.RelativoAlRoot(info.NormalizedPath);
        // The flags are read at offset 8 and the target path pointer at offset 16 of the parameter
        // block; a null pointer leaves the target empty.
        var flags = Marshal.ReadInt32(paramsPtr, 8);
        var puntero = Marshal.ReadIntPtr(paramsPtr, 16);
        var nuevoNormalizado = puntero != IntPtr.Zero ? Marshal.PtrToStringUni(puntero) ?? "" : "";  // 16 bytes en x64
        // A target outside the sync scope is vetoed without further checks.
        var permitido = (flags & 0x4) != 0;  // CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE
        if (permitido)
        {
            var nuevoRelativo = Arbol.RelativoAlRoot(nuevoNormalizado);
            // An authorized root rename is acknowledged straight away, skipping the zone checks
            // and recording no move.
            if (Arbol.EsRenombreRaizAutorizado(relativoAntiguo, nuevoRelativo))
            {
                Operaciones.ResponderAck(in info, CF_OPERATION_TYPE.ACK_RENAME, true);
                return;
            }
            // Otherwise both paths must be outside vetoed zones and in writable areas, and must
            // share the same container.
            permitido = !Arbol.EsZonaVetada(relativoAntiguo)
                && !Arbol.EsZonaVetada(nuevoRelativo)
                && Arbol.EsAreaEscribible(relativoAntiguo)
                && Arbol.EsAreaEscribible(nuevoRelativo)
                && Arbol.MismoContenedor(relativoAntiguo, nuevoRelativo);
            if (permitido)
            {
                // Movimiento autorizado dentro del mismo contenedor: se registra para el backend.
                Escrituras.Actual?.RegistrarMovimiento(relativoAntiguo, nuevoRelativo);
            }
        }
        if (!permitido)
        {
            Registro.Info($"NOTIFY_RENAME vetado: '{relativoAntiguo}'");
        }
        Operaciones.ResponderAck(in info, CF_OPERATION_TYPE.ACK_RENAME, permitido);
    }
}
