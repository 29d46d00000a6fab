using System.Diagnostics;
using System.Windows.Forms;
using QuadeNia.Nucleo;
using QuadeNia.Proveedor;
using QuadeNia.UI;

namespace QuadeNia;

/// <summary>
/// Arranque de la bandeja: el asistente si no hay sesión, la conexión del proveedor y el icono con su menú.
/// </summary>
public static class Program
{
    private static NotifyIcon? _icono;
    private static SynchronizationContext? _ui;
    private static Escrituras? _escrituras;
    private static Delta? _delta;
    private static Despertador? _despertador;

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Set before any request, so 429s raised while connecting are logged too.
        Compuerta429.Log = Registro.Info;

        // The saved session is tried first. Any failure, including a rejected password, falls back
        // to the wizard.
        if (!Sesion.Configurada || !ConectarSinAsistente())
        {
            using var asistente = new VentanaConexion(Conectar);
            if (asistente.ShowDialog() != DialogResult.OK) return;
        }

        CrearIcono();
        // Runs with no main form. The loop ends only when Terminar calls Application.Exit.
        Application.Run();
    }

    /// <summary>Con la sesión guardada se conecta sin asistente; si falla, lo abre.</summary>
    private static bool ConectarSinAsistente()
    {
        try
        {
            // Conectar runs on the thread pool and is waited on here, so its awaits never need
            // this blocked thread to resume.
            Task.Run(Conectar).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex)
        {
            Registro.Error("Arranque: no se pudo conectar con la sesión guardada: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Con despacho, correo y clave ya guardados: una llamada autenticada (una clave rechazada llega así a los
    /// mensajes del asistente) y después el proveedor y sus tareas de fondo.
    /// </summary>
    internal static async Task Conectar()
    {
        // The first authenticated call. A rejection throws here, before the sync root is
        // registered or any background task starts.
        await new ApiCliente().Compartidas();
        await SyncRoot.RegistrarYConectar();
        Autoarranque.Registrar();
        // Not awaited. Folders are resolved per expediente until the full listing is ready.
        _ = Arbol.SincronizarListado();
        _escrituras = new Escrituras();
        _delta = new Delta();
        // Each wake from the server becomes an immediate Delta tick.
        _despertador = new Despertador((marca, ct) => new ApiCliente().Esperar(marca, ct), _delta.TickYa, Registro.Info);
        Registro.Info($"Conectado: {Sesion.Correo} en {Sesion.UrlBase}");
    }

    private static void CrearIcono()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir carpeta Elvinex 360", null, (_, _) => AbrirCarpeta());
        menu.Items.Add("Cerrar sesión", null, (_, _) => CerrarSesion());
        menu.Items.Add("Salir", null, (_, _) => Salir());
        // Captured on the UI thread once the menu control exists. Avisar posts through it, and
        // while it is null no balloon is shown.
        _ui = SynchronizationContext.Current;
        _icono = new NotifyIcon { Icon = Marca.Icono(), Text = "Elvinex 360 Drive", ContextMenuStrip = menu, Visible = true };
        _icono.DoubleClick += (_, _) => AbrirCarpeta();
    }

    internal static void AbrirCarpeta() => Process.Start("explorer.exe", SyncRoot.RutaLocal);

    /// <summary>Desconecta, borra la carpeta local y la sesión, y sale; si la sesión no se pudo borrar, lo avisa y sigue.</summary>
    internal static void CerrarSesion()
    {
        Autoarranque.Quitar();
        SyncRoot.DesconectarYBorrar();
        // If the session cannot be deleted, the method returns without exiting. The sync root is
        // already disconnected by then.
        try { Sesion.Borrar(); }
        catch (Exception ex) { Avisar("No se pudo cerrar la sesión", ex.Message); return; }
        Arbol.Limpiar();
        Terminar();
    }

    /// <summary>Sale sin des-registrar (Windows corta la conexión al terminar el proceso); la carpeta y la sesión quedan para el próximo arranque.</summary>
    internal static void Salir()
    {
        Autoarranque.Quitar();
        Terminar();
    }

    private static void Terminar()
    {
        // The despertador is stopped first so no wake reaches a Delta that has already been
        // disposed.
        _despertador?.Dispose();
        _delta?.Dispose();
        _escrituras?.Dispose();
        if (_icono != null) _icono.Visible = false;
        Application.Exit();
    }

    /// <summary>Globo en el icono de la bandeja. Se llama desde hilos de trabajo: pasa por el hilo de la interfaz.</summary>
    public static void Avisar(string titulo, string texto)
    {
        Registro.Info($"Aviso: {titulo}: {texto}");
        // 8000 is the balloon timeout in milliseconds.
        _ui?.Post(_ => _icono?.ShowBalloonTip(8000, titulo, texto, ToolTipIcon.Info), null);
    }
}
