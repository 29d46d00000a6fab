/*
 * Drives the connection wizard and the program's startup against the test server, then checks what
 * they leave behind: the saved session, the registered sync root with its four top-level folders,
 * the autostart value in the current user's Run key, and the background requests. Each test begins
 * with Entorno.Preparar and ends with Entorno.Limpiar, and the assembly disables parallel test
 * runs because the program's state is static. The wizard tests run on an STA thread through
 * Ui.EnSta. The startup tests run Program.Main through Ui.EnStaAsync and drive it by posting to
 * the UI synchronization context it publishes.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using QuadeNia.Nucleo;
using QuadeNia.Proveedor;
using QuadeNia.UI;
using Windows.Storage.Provider;

namespace QuadeNia.Tests;

/// <summary>El asistente conecta con el servidor stand-in y el programa queda en la bandeja.</summary>
public class ConexionTests : IDisposable
{
    /// <summary>
    /// Preparar resets the server, writes a session that has only the base domain, and drops the
    /// in-memory session, so each test starts disconnected and without credentials.
    /// </summary>
    public ConexionTests() => Entorno.Preparar();

    public void Dispose() => Entorno.Limpiar();

    /// <summary>
    /// Null when either the Run key or the QuadeNia value is absent; the tests read null as
    /// autostart not being registered.
    /// </summary>
    private static string? EntradaRun() =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("QuadeNia") as string;

    /// <summary>Pasos 1 y 2 del asistente con esas credenciales; espera a que termine el Conectar.</summary>
    private static void Conectar(VentanaConexion ventana, string correo, string clave)
    {
        ventana.Show();
        Ui.Campo<CampoTexto>(ventana, "_despacho").Caja.Text = Entorno.Despacho;
        Ui.Clic(Ui.Campo<BotonDegradado>(ventana, "_continuar"));
        // The fields of step 2 are filled only once its panel has reached Left 0, which means the
        // move away from step 1 has finished.
        Assert.True(Ui.Esperar(() => Ui.Campo<Panel>(ventana, "_paso2").Left == 0));
        Ui.Campo<CampoTexto>(ventana, "_correo").Caja.Text = correo;
        Ui.Campo<CampoTexto>(ventana, "_clave").Caja.Text = clave;
        var boton = Ui.Campo<BotonDegradado>(ventana, "_conectarBtn");
        Ui.Clic(boton);
        // Ocupado stays true while the connection runs, and the wait allows up to 30 s for the
        // round trips. This only proves the attempt ended, so each caller checks success or
        // failure itself.
        Assert.True(Ui.Esperar(() => !boton.Ocupado, 30000));
    }

    [Fact]
    public void ConClaveCorrecta_GuardaLaSesionConectaLaRaizYArrancaLoDeFondo() => Ui.EnSta(() =>
    {
        using var ventana = new VentanaConexion(Program.Conectar);
        Conectar(ventana, Entorno.Ana, Entorno.ClaveAna);
        // Step 3 becoming visible is the success signal; if it does not appear, the error label's
        // text becomes the failure message.
        Assert.True(Ui.Esperar(() => Ui.Campo<Panel>(ventana, "_paso3").Visible), Ui.Campo<Label>(ventana, "_error").Text);

        // The session file must name the office and the email but must not contain the password,
        // which still comes back through Sesion.LeerClave.
        string sesion = File.ReadAllText(Entorno.RutaSesion);
        Assert.Contains("\"demo\"", sesion);
        Assert.Contains(Entorno.Ana, sesion);
        Assert.DoesNotContain(Entorno.ClaveAna, sesion);
        Assert.Equal(Entorno.ClaveAna, Sesion.LeerClave());

        Assert.True(SyncRoot.Conectado);
        // The root must appear among the sync roots the system reports, with exactly the local
        // path Entorno.Raiz.
        Assert.Contains(StorageProviderSyncRootManager.GetCurrentSyncRoots(), r => r.Path!.Path == Entorno.Raiz);
        Assert.Equal(new[] { "1. Mis documentos", "2. Procesos judiciales", "3. Carpetas compartidas", "4. Reclamaciones" },
            Directory.GetDirectories(Entorno.Raiz).Select(Path.GetFileName).OrderBy(n => n));
        Assert.NotNull(EntradaRun());   // bajo Mono, ProcessPath es el de mono
        // A non-null Escrituras.Actual shows that the local-write watcher was started as part of
        // connecting.
        Assert.NotNull(Escrituras.Actual);
        // El despertador pregunta en seguida, despierta a Delta, y el listado completo corre.
        Assert.True(Entorno.Esperar(() => new[] { "sync/esperar", "sync/cambios", "sync/listado" }
            .All(r => Entorno.Peticiones().Any(p => p.Contains(r)))), string.Join("\n", Entorno.Peticiones()));
    });

    [Fact]
    public void ClaveRechazada_MuestraSuMensajeYOlvidaLaClave() => Ui.EnSta(() =>
    {
        using (var ventana = new VentanaConexion(Program.Conectar))
        {
            Conectar(ventana, Entorno.Ana, "fd-mala");
            // The label must begin with that glyph, two spaces and the failure text.
            Assert.StartsWith("\uE7BA  No se pudo conectar", Ui.Campo<Label>(ventana, "_error").Text);
        }
        // Once the failed window is disposed, no password may remain stored and no sync root may
        // be connected.
        Assert.Null(Sesion.LeerClave());
        Assert.False(SyncRoot.Conectado);

        using (var ventana = new VentanaConexion(Program.Conectar))
        {
            // Carla's password is correct, yet the server refuses her, and the message says so.
            Conectar(ventana, Entorno.Carla, Entorno.ClaveCarla);
            Assert.Contains("rechazó el acceso", Ui.Campo<Label>(ventana, "_error").Text);
        }
        Assert.Null(Sesion.LeerClave());
    });

    [Fact]
    public void AbrirCarpeta_LlevaAlExploradorDeLaRaiz() => Ui.EnSta(() =>
    {
        string registro = Path.Combine(Entorno.CarpetaDatos, "explorer.log");
        // The explorer replacement writes what it opened to the file named in EXPLORER_LOG; the
        // line "d 1. Mis documentos" shows it listed the root.
        Environment.SetEnvironmentVariable("EXPLORER_LOG", registro);
        using var ventana = new VentanaConexion(Program.Conectar);
        Conectar(ventana, Entorno.Ana, Entorno.ClaveAna);
        // Single requires step 3 to hold exactly one BotonDegradado, the open-folder button.
        var abrir = Ui.Todos(Ui.Campo<Panel>(ventana, "_paso3")).OfType<BotonDegradado>().Single();
        Ui.Clic(abrir);
        Assert.Equal(DialogResult.OK, ventana.DialogResult);
        Assert.True(Entorno.Esperar(() => File.Exists(registro) && File.ReadAllText(registro).Contains("d 1. Mis documentos")));
    });

    /// <summary>Program.Main con la sesión guardada, en el hilo de la interfaz, hasta que queda en la bandeja.</summary>
    private static (Task Main, SynchronizationContext Bandeja) ArrancarConSesion()
    {
        // With a saved session, Main skips the wizard. Nulling _ui first ensures that the wait
        // below sees the context published by this run, not one left by an earlier test.
        Sesion.Guardar(Entorno.Despacho, Entorno.Ana, Entorno.ClaveAna);
        var campo = typeof(Program).GetField("_ui", BindingFlags.NonPublic | BindingFlags.Static)!;
        campo.SetValue(null, null);
        Task main = Ui.EnStaAsync(Program.Main);
        Assert.True(Entorno.Esperar(() => campo.GetValue(null) != null, 30000), Entorno.Log);
        return (main, (SynchronizationContext)campo.GetValue(null)!);
    }

    [Fact]
    public void SegundoArranque_VaDirectoALaBandejaYSalirDejaLaRaizRegistrada()
    {
        // No open forms means startup went straight to the tray.
        var (main, bandeja) = ArrancarConSesion();
        Assert.True(SyncRoot.Conectado);
        Assert.Empty(Application.OpenForms.Cast<Form>());
        Assert.NotNull(EntradaRun());

        // Salir must run on the UI thread, so it is posted to the captured context; Main must then
        // return within 10 s.
        bandeja.Post(_ => Program.Salir(), null);
        Assert.True(main.Wait(10000));
        // Exiting keeps the sync root registered, the folders and the session, but removes the
        // autostart value.
        Assert.NotEmpty(StorageProviderSyncRootManager.GetCurrentSyncRoots());
        Assert.Null(EntradaRun());
        Assert.True(Directory.Exists(Path.Combine(Entorno.Raiz, "1. Mis documentos")));
        Assert.True(Sesion.Configurada);
    }

    [Fact]
    public void CerrarSesion_BorraLaCarpetaYLaSesion()
    {
        var (main, bandeja) = ArrancarConSesion();
        // Signing out, unlike exiting, also disconnects the root and deletes its folder and the
        // session file.
        bandeja.Post(_ => Program.CerrarSesion(), null);
        Assert.True(main.Wait(10000));
        Assert.False(SyncRoot.Conectado);
        Assert.Null(EntradaRun());
        Assert.False(Directory.Exists(Entorno.Raiz));
        Assert.False(File.Exists(Entorno.RutaSesion));
        Assert.False(Sesion.Configurada);
    }
}
