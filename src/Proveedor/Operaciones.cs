using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using QuadeNia.Interop;
using static QuadeNia.Interop.CldApi;

namespace QuadeNia.Proveedor;

/// <summary>
/// Respuestas e instrucciones al sistema. Cada FETCH_* se debe responder
/// exactamente una vez con CfExecute (TRANSFER_DATA o TRANSFER_PLACEHOLDERS);
/// sin eso Explorer espera 60 segundos y cancela la apertura.
/// </summary>
public static class Operaciones
{
    /// <summary>
    /// NTSTATUS codes sent as CompletionStatus: generic failure for failed transfers, access denied
    /// for refused acknowledgements.
    /// </summary>
    private const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);
    private const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
    /// <summary>
    /// HRESULT form of Win32 ERROR_ALREADY_EXISTS (183 = 0xB7).
    /// </summary>
    private const int HRESULT_ALREADY_EXISTS = unchecked((int)0x800700B7);

    /// <summary>
    /// Carpetas cuyos hijos el proveedor mismo está creando, con los nombres esperados.
    /// La próxima respuesta a FETCH_PLACEHOLDERS de esa carpeta no los vuelve a crear.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> Propios =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the three keys of the callback so that CfExecute answers exactly that request.
    /// </summary>
    private static CF_OPERATION_INFO Info(in CF_CALLBACK_INFO cb, CF_OPERATION_TYPE tipo) => new()
    {
        StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
        Type = tipo,
        ConnectionKey = cb.ConnectionKey,
        TransferKey = cb.TransferKey,
        RequestKey = cb.RequestKey,
    };

    /// <summary>
    /// Éxito: CrearPlaceholders(hijos sin los propios) + TRANSFER_PLACEHOLDERS(ok).
    /// Error: TRANSFER_PLACEHOLDERS(fail).
    /// </summary>
    public static void TransferirPlaceholders(in CF_CALLBACK_INFO cb, List<Hijo> hijos, bool exito = true)
    {
        var carpetaAbsoluta = Path.Combine(SyncRoot.RutaLocal, Arbol.RelativoAlRoot(cb.NormalizedPath));
        // On failure the own names are not consumed, so a later successful fetch still skips them.
        var propios = exito ? TomarPropios(carpetaAbsoluta) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hijosAListar = hijos.Where(h => !propios.Contains(h.Nombre)).ToList();
        if (exito && hijosAListar.Count > 0)
        {
            // Si alguno no se pudo crear, la carpeta no queda poblada: el próximo FETCH lo vuelve a intentar.
            exito = CrearPlaceholders(carpetaAbsoluta, hijosAListar);
        }
        // The request is answered exactly once, even when creating the placeholders failed.
        ResponderVacio(in cb, CF_OPERATION_TYPE.TRANSFER_PLACEHOLDERS, exito, STATUS_UNSUCCESSFUL);
    }

    /// <summary>
    /// Registra, en la carpeta, hijos cuya creación el proveedor mismo está disparando,
    /// y crea sus placeholders.
    /// </summary>
    public static void CrearPlaceholdersPropios(string carpetaAbsoluta, List<Hijo> hijos)
    {
        var bolsa = Propios.GetOrAdd(carpetaAbsoluta, _ => new(StringComparer.OrdinalIgnoreCase));
        foreach (var h in hijos)
        {
            bolsa[h.Nombre] = 1;
        }
        CrearPlaceholders(carpetaAbsoluta, hijos);
    }

    /// <summary>
    /// Suelta el registro de propios de ese hijo.
    /// </summary>
    public static void OlvidarPropio(string carpetaAbsoluta, string nombre)
    {
        if (Propios.TryGetValue(carpetaAbsoluta, out var bolsa))
        {
            bolsa.TryRemove(nombre, out _);
        }
    }

    /// <summary>
    /// TryRemove takes the whole set for the folder, so the own names apply to one fetch only.
    /// </summary>
    private static HashSet<string> TomarPropios(string carpetaAbsoluta)
    {
        // Consumir en el primer FETCH de la carpeta: el registro no debe durar de más.
        return Propios.TryRemove(carpetaAbsoluta, out var bolsa)
            ? new HashSet<string>(bolsa.Keys, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>False si algún hijo no se pudo crear (que ya existiera no cuenta).</summary>
    public static bool CrearPlaceholders(string carpetaAbsoluta,
        List<Hijo> hijos)
    {
        var infos = hijos.Select(h =>
        {
            // Identidad del placeholder (FileIdentity): el Id del documento o un
            // marcador estable de la carpeta.
            var identidad = h.Documento?.Id.ToString() ?? $"carp:{h.Carpeta?.Id ?? 0}";
            // Each identity string is unmanaged memory. ToArray allocates them all up front, and
            // the finally below frees them after the call.
            var identidadPtr = Marshal.StringToHGlobalUni(identidad);
            var atributos = h.EsCarpeta ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            if (h.SoloLectura && !h.EsCarpeta)
            {
                atributos |= FILE_ATTRIBUTE_READONLY;
            }
            // The same FILETIME (UTC, 100 ns ticks) is used for all four times.
            var ft = h.Modificado.ToFileTimeUtc();
            return new CF_PLACEHOLDER_CREATE_INFO
            {
                RelativeFileName = h.Nombre,
                FsMetadata = new CF_FS_METADATA
                {
                    FileSize = h.EsCarpeta ? 0 : h.Tamano,
                    BasicInfo = new FILE_BASIC_INFO
                    {
                        CreationTime = ft,
                        LastWriteTime = ft,
                        LastAccessTime = ft,
                        ChangeTime = ft,
                        FileAttributes = atributos,
                    },
                },
                FileIdentity = identidadPtr,
                FileIdentityLength = (uint)((identidad.Length + 1) * 2),
                Flags = CF_PLACEHOLDER_CREATE_FLAGS.MARK_IN_SYNC,
            };
        }).ToArray();

        try
        {
            var hr = CldApi.CfCreatePlaceholders(carpetaAbsoluta, infos,
                (uint)infos.Length, 0, out var processed);
            // ERROR_ALREADY_EXISTS: los hijos ya eran placeholders.
            if (hr == HRESULT_ALREADY_EXISTS)
            {
                Registro.Info($"CfCreatePlaceholders {carpetaAbsoluta}: ya existían (hechas={processed})");
            }
            else if (hr != 0)
            {
                Registro.Error($"CfCreatePlaceholders {carpetaAbsoluta}: hr=0x{hr:x} hechas={processed}");
            }
            // Children that already existed count as success.
            return hr == 0 || hr == HRESULT_ALREADY_EXISTS;
        }
        finally
        {
            foreach (var i in infos)
            {
                Marshal.FreeHGlobal(i.FileIdentity);
            }
        }
    }

    /// <summary>
    /// FETCH_DATA: entregar el contenido del archivo.
    /// </summary>
    public static void TransferirDatos(in CF_CALLBACK_INFO cb, byte[] datos)
    {
        var info = Info(in cb, CF_OPERATION_TYPE.TRANSFER_DATA);
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<CF_OPERATION_INFO>());
        var pBuf = Marshal.AllocHGlobal(datos.Length);
        // 40 bytes hold the TransferData parameters in the 64-bit layout written below: the buffer
        // pointer at 16, Offset at 24, Length at 32.
        var pParams = Marshal.AllocHGlobal(40);
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            Marshal.Copy(datos, 0, pBuf, datos.Length);
            // CF_OPERATION_PARAMETERS.TransferData: ParamSize, Flags, CompletionStatus,
            // Buffer, Offset y Length.
            Marshal.WriteInt32(pParams, 0, 40);
            Marshal.WriteInt32(pParams, 4, 0);
            // Flags 0 and CompletionStatus 0 (STATUS_SUCCESS).
            Marshal.WriteInt32(pParams, 8, 0);
            Marshal.WriteInt32(pParams, 12, 0);
            Marshal.WriteIntPtr(pParams, 16, pBuf);
            // Offset 0 with Length equal to the whole array delivers the full file in a single
            // transfer.
            Marshal.WriteInt64(pParams, 24, 0);
            Marshal.WriteInt64(pParams, 32, datos.Length);
            var hr = CldApi.CfExecute(pInfo, pParams);
            if (hr != 0)
            {
                Registro.Error($"CfExecute TRANSFER_DATA: hr=0x{hr:x}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(pParams);
            Marshal.FreeHGlobal(pBuf);
            Marshal.FreeHGlobal(pInfo);
        }
    }

    /// <summary>
    /// No se pudo entregar el contenido: aborta el FETCH_DATA en curso.
    /// </summary>
    public static void AbortarHidratacion(in CF_CALLBACK_INFO cb)
    {
        // Uses the default STATUS_UNSUCCESSFUL as completion status.
        ResponderVacio(in cb, CF_OPERATION_TYPE.TRANSFER_DATA, exito: false);
    }

    public static bool ConvertirEnPlaceholder(string rutaAbsoluta, int docId)
    {
        // An exclusive write open is required. If it can't be obtained, nothing is converted and
        // false is returned.
        var hr = CldApi.CfOpenFileWithOplock(rutaAbsoluta,
            CF_OPEN_FILE_FLAGS.EXCLUSIVE | CF_OPEN_FILE_FLAGS.WRITE_ACCESS, out var oplock);
        if (hr != 0)
        {
            Registro.Error($"CfOpenFileWithOplock {rutaAbsoluta}: hr=0x{hr:x}");
            return false;
        }
        var idPtr = Marshal.StringToHGlobalUni(docId.ToString());
        try
        {
            // The identity is the decimal document id, the same form CrearPlaceholders gives
            // document placeholders, so both paths give one document the same identity.
            hr = CldApi.CfConvertToPlaceholder(oplock, idPtr,
                (uint)((docId.ToString().Length + 1) * 2),
                CF_CONVERT_FLAGS.MARK_IN_SYNC, IntPtr.Zero, IntPtr.Zero);
            if (hr != 0)
            {
                Registro.Error($"CfConvertToPlaceholder {rutaAbsoluta}: hr=0x{hr:x}");
            }
            return hr == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(idPtr);
            CldApi.CfCloseHandle(oplock);
        }
    }

    /// <summary>
    /// Escribe todo el contenido al archivo, reemplazándolo, a través del handle win32
    /// que se obtiene del handle protegido (CfGetWin32HandleFromProtectedHandle).
    /// </summary>
    public static bool EscribirViaOplock(string rutaAbsoluta, byte[] datos)
    {
        var hr = CldApi.CfOpenFileWithOplock(rutaAbsoluta,
            CF_OPEN_FILE_FLAGS.EXCLUSIVE | CF_OPEN_FILE_FLAGS.WRITE_ACCESS, out var oplock);
        if (hr != 0)
        {
            Registro.Error($"EscribirViaOplock abrir {rutaAbsoluta}: hr=0x{hr:x}");
            return false;
        }
        try
        {
            var win32 = CldApi.CfGetWin32HandleFromProtectedHandle(oplock);
            // -1 is INVALID_HANDLE_VALUE.
            if (win32 == IntPtr.Zero || win32 == (nint)(-1))
            {
                return false;
            }
            // ownsHandle is false: the win32 handle belongs to the protected handle, which is
            // closed by CfCloseHandle in the finally.
            using var sh = new Microsoft.Win32.SafeHandles.SafeFileHandle(win32, ownsHandle: false);
            using var stream = new FileStream(sh, FileAccess.Write);
            stream.Write(datos, 0, datos.Length);
            // Truncates when the new content is shorter than the old one.
            stream.SetLength(datos.Length);
            return true;
        }
        catch (Exception e)
        {
            Registro.Error($"EscribirViaOplock {rutaAbsoluta}: {e.Message}");
            return false;
        }
        finally
        {
            CldApi.CfCloseHandle(oplock);
        }
    }

    /// <summary>
    /// Marca el placeholder como sincronizado o no sincronizado (CfSetInSyncState).
    /// </summary>
    public static void MarcarEnSync(string rutaAbsoluta, bool enSync)
    {
        // This open is not exclusive, unlike the write and convert paths.
        var hr = CldApi.CfOpenFileWithOplock(rutaAbsoluta, CF_OPEN_FILE_FLAGS.WRITE_ACCESS,
            out var oplock);
        if (hr != 0)
        {
            return; // archivo inexistente o bloqueado
        }
        try
        {
            hr = CldApi.CfSetInSyncState(oplock,
                enSync ? CF_IN_SYNC_STATE.IN_SYNC : CF_IN_SYNC_STATE.NOT_IN_SYNC, 0, IntPtr.Zero);
            if (hr != 0)
            {
                Registro.Info($"CfSetInSyncState {rutaAbsoluta}: hr=0x{hr:x}");
            }
        }
        finally
        {
            CldApi.CfCloseHandle(oplock);
        }
    }

    /// <summary>
    /// Permite o deniega la operación.
    /// </summary>
    public static void ResponderAck(in CF_CALLBACK_INFO cb, CF_OPERATION_TYPE tipo, bool permitir)
    {
        // A refusal is reported as STATUS_ACCESS_DENIED.
        ResponderVacio(in cb, tipo, permitir, STATUS_ACCESS_DENIED);
    }

    private static void ResponderVacio(in CF_CALLBACK_INFO cb, CF_OPERATION_TYPE tipo, bool exito,
        int statusError = STATUS_UNSUCCESSFUL)
    {
        // Layouts distintos por operación (ver cfapi.h): ACK_DELETE y ACK_RENAME llevan
        // 16 bytes de parámetros; el resto, 40.
        var esAck = tipo is CF_OPERATION_TYPE.ACK_DELETE or CF_OPERATION_TYPE.ACK_RENAME;
        var tamano = esAck ? 16 : 40;

        var info = Info(in cb, tipo);
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<CF_OPERATION_INFO>());
        var pParams = Marshal.AllocHGlobal(tamano);
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            Marshal.WriteInt32(pParams, 0, tamano);
            Marshal.WriteInt32(pParams, 4, 0);
            // On success DISABLE_ON_DEMAND_POPULATION marks the folder as fully populated, so it
            // receives no further FETCH_PLACEHOLDERS. On failure the flag is not set, and the next
            // listing retries.
            var flags = tipo == CF_OPERATION_TYPE.TRANSFER_PLACEHOLDERS && exito
                ? (int)CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.DISABLE_ON_DEMAND_POPULATION
                : 0;
            Marshal.WriteInt32(pParams, 8, flags);
            // CompletionStatus: 0 on success, otherwise the status given by the caller.
            Marshal.WriteInt32(pParams, 12, exito ? 0 : statusError);

            if (tipo == CF_OPERATION_TYPE.TRANSFER_PLACEHOLDERS)
            {
                // Sin placeholders en la respuesta: ya se crearon con CfCreatePlaceholders.
                Marshal.WriteInt64(pParams, 16, 0);                                   // PlaceholderTotalCount
                Marshal.WriteIntPtr(pParams, 24, IntPtr.Zero);                          // PlaceholderArray
                Marshal.WriteInt32(pParams, 32, 0);                                   // PlaceholderCount
                Marshal.WriteInt32(pParams, 36, 0);                                   // EntriesProcessed
            }
            else if (!esAck)
            {
                // Resto de los 40 bytes en cero.
                Marshal.WriteIntPtr(pParams, 16, IntPtr.Zero);
                Marshal.WriteInt64(pParams, 24, 0);
                Marshal.WriteInt64(pParams, 32, 0);
            }

            var hr = CldApi.CfExecute(pInfo, pParams);
            if (hr != 0)
            {
                Registro.Error($"CfExecute {tipo}: hr=0x{hr:x}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(pParams);
            Marshal.FreeHGlobal(pInfo);
        }
    }
}
