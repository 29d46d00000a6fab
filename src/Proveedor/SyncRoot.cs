/*
 * Registers the user's folder as a cloud files sync root through the Windows storage provider API
 * and connects the native callbacks. It then brings the root folders up to date in three steps: it
 * moves folders that still have old root names, creates placeholders for missing root folders, and
 * reconciles shared folders with the server. The connection key and callback table live in static
 * fields that connecting and disconnecting share. Teardown disconnects and unregisters before
 * anything on disk is deleted.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Windows.Storage;
using Windows.Storage.Provider;
using Windows.Security.Cryptography;
using QuadeNia.Interop;
using static QuadeNia.Interop.CldApi;
using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>
/// Registro del sync root y conexión del proveedor.
/// </summary>
public static class SyncRoot
{
    public const string IdProveedor = "QuadeNia";

    /// <summary>
    /// Renombres de carpetas de la raíz: nombre viejo → nombre nuevo.
    /// </summary>
    private static readonly (string Viejo, string Nuevo)[] RenombresRaiz =
    {
        ("2. Reclamaciones", "4. Reclamaciones"),
        ("3. Procesos judiciales", "2. Procesos judiciales"),
        ("4. Carpetas compartidas", "3. Carpetas compartidas"),
    };

    /// <summary>
    /// This is recomputed on every access from the user profile folder. It is both the sync root
    /// path and the base for placeholder paths.
    /// </summary>
    public static string RutaLocal => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "QuadeNia");

    /// <summary>
    /// Filled by CfConnectSyncRoot and handed to CfDisconnectSyncRoot. It only holds a live
    /// connection while Conectado is true.
    /// </summary>
    private static CF_CONNECTION_KEY _conexion;
    private static CF_CALLBACK_REGISTRATION[]? _tabla; // los delegados nativos tienen que vivir mientras el proveedor siga conectado

    public static bool Conectado { get; private set; }

    /// <summary>
    /// Una entrada por (usuario de Windows, subdominio de la cuenta), no por máquina.
    /// </summary>
    private static string IdSyncRoot()
    {
        // If the current SID is null or unavailable (NotImplementedException), "S-0-0" stands in
        // so that an id is still built.
        string usuarioSo; try { usuarioSo = WindowsIdentity.GetCurrent().User?.Value ?? "S-0-0"; } catch (NotImplementedException) { usuarioSo = "S-0-0"; }
        // Example: SID S-1-5-21-1 and subdomain "demo" give "QuadeNia!S-1-5-21-1!demo".
        return $"{IdProveedor}!{usuarioSo}!{Sesion.Subdominio}";
    }

    public static async Task RegistrarYConectar()
    {
        // The folder must exist before GetFolderFromPathAsync can resolve it for registration.
        Directory.CreateDirectory(RutaLocal);

        // The full hydration and population policies ask for whole-file downloads and complete
        // folder listings through the callbacks registered below.
        var info = new StorageProviderSyncRootInfo
        {
            Id = IdSyncRoot(),
            Path = await StorageFolder.GetFolderFromPathAsync(RutaLocal),
            DisplayNameResource = "Elvinex 360 Drive",
            IconResource = QuadeNia.UI.Marca.RecursoIconoSyncRoot(),
            HydrationPolicy = StorageProviderHydrationPolicy.Full,
            HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
            PopulationPolicy = StorageProviderPopulationPolicy.Full,
            InSyncPolicy = StorageProviderInSyncPolicy.FileLastWriteTime,
            Version = "1.0",
            ShowSiblingsAsGroup = false,
            Context = CryptographicBuffer.ConvertStringToBinary(IdSyncRoot(), BinaryStringEncoding.Utf8),
        };
        StorageProviderSyncRootManager.Register(info);

        // The entry of type NONE ends the table for the native API.
        _tabla =
        [
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.FETCH_PLACEHOLDERS,
                Callback = Callbacks.FetchPlaceholders,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.FETCH_DATA,
                Callback = Callbacks.FetchData,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.NOTIFY_DELETE,
                Callback = Callbacks.NotifyDelete,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.NOTIFY_RENAME,
                Callback = Callbacks.NotifyRename,
            },
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.NONE, Callback = null },
        ];

        // A failing HRESULT throws here, which leaves Conectado false while the root stays
        // registered. REQUIRE_FULL_FILE_PATH asks for full file paths in callbacks.
        Marshal.ThrowExceptionForHR(CldApi.CfConnectSyncRoot(
            RutaLocal, _tabla, IntPtr.Zero, CF_CONNECT_FLAGS.REQUIRE_FULL_FILE_PATH, out _conexion));
        Conectado = true;

        // Renaming runs before AsegurarCarpetasRaiz. Otherwise a folder still under its old name
        // would get a second placeholder created under its new name.
        MigrarNombresRaiz();
        await AsegurarCarpetasRaiz();

        try
        {
            // Errors here are only logged, so a server failure does not undo a connection that
            // already exists.
            await Delta.ReconciliarCompartidas(new ApiCliente(), true);
        }
        catch (Exception e)
        {
            Registro.Error("no se pudo reconciliar la raíz al conectar: " + e.Message);
        }
    }

    /// <summary>
    /// Renombra en disco las carpetas de la raíz que siguen con el nombre viejo. Si el
    /// nombre nuevo ya existe, no toca nada.
    /// </summary>
    internal static void MigrarNombresRaiz()
    {
        foreach (var (viejo, nuevo) in RenombresRaiz)
        {
            var rutaVieja = Path.Combine(RutaLocal, viejo);
            var rutaNueva = Path.Combine(RutaLocal, nuevo);
            if (!Directory.Exists(rutaVieja))
            {
                continue;
            }
            if (Directory.Exists(rutaNueva))
            {
                Registro.Error($"'{viejo}' y '{nuevo}' coexisten en la raíz; no se toca nada (revisar a mano)");
                continue;
            }
            // Arbol is told about the expected rename before the move. The permission is withdrawn
            // in finally whether the move succeeds or not.
            Arbol.PermitirRenombreRaiz(viejo, nuevo);
            try
            {
                Directory.Move(rutaVieja, rutaNueva);
                Registro.Info($"carpeta raíz renombrada '{viejo}' → '{nuevo}'");
            }
            catch (Exception e)
            {
                Registro.Error($"no se pudo renombrar '{viejo}' → '{nuevo}': {e.Message}");
            }
            finally
            {
                Arbol.RetirarPermisoRenombreRaiz(viejo);
            }
        }
    }

    /// <summary>
    /// Crea los placeholders de las carpetas de la raíz que falten en disco.
    /// </summary>
    internal static async Task AsegurarCarpetasRaiz()
    {
        List<Hijo> hijos;
        // The empty relative path asks for the root's children. If reading them fails, nothing is
        // created.
        try { hijos = await Arbol.HijosDe(""); }
        catch (Exception e)
        {
            Registro.Error("no se pudo leer la raíz para completar carpetas: " + e.Message);
            return;
        }

        // Only names with no directory on disk are kept, so existing root folders are left alone.
        var faltantes = hijos.Where(h =>
            !Directory.Exists(Path.Combine(RutaLocal, h.Nombre))).ToList();
        if (faltantes.Count == 0) return;

        Operaciones.CrearPlaceholders(RutaLocal, faltantes);
        // The logged names are the ones attempted; the result of CrearPlaceholders is not checked.
        Registro.Info("carpetas raíz creadas: " + string.Join(" | ", faltantes.Select(h => h.Nombre)));
    }

    public static void Desconectar()
    {
        // The disconnect only happens after a successful connection. Unregistering is attempted
        // either way, and its errors are ignored.
        if (Conectado)
        {
            CldApi.CfDisconnectSyncRoot(_conexion);
            Conectado = false;
        }
        try { StorageProviderSyncRootManager.Unregister(IdSyncRoot()); } catch { }
    }

    /// <summary>
    /// Borrado limpio: desconectar y des-registrar, y recién entonces sacar lo que
    /// quede en disco.
    /// </summary>
    public static void DesconectarYBorrar()
    {
        Desconectar();
        try
        {
            // Attributes are reset to Normal so that read-only files do not block the recursive
            // delete. Per-file and overall failures are both swallowed.
            foreach (var archivo in Directory.EnumerateFiles(RutaLocal, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(archivo, FileAttributes.Normal); } catch { }
            }
            Directory.Delete(RutaLocal, true);
        }
        catch { }
    }
}
