/*
 * Drives the real connection window on the shared STA thread and reads its private fields by
 * reflection. The tests cover step 1 (office name), the slide to step 2 (email and password), the
 * link back, and the Enter key. Each test builds a fresh window inside Ui.EnSta, so an assertion
 * that fails on that thread is rethrown to the runner.
 */
using System.Windows.Forms;
using QuadeNia.Nucleo;
using QuadeNia.UI;

namespace QuadeNia.Tests;

/// <summary>El asistente de conexión de verdad, bajo Xvfb.</summary>
public class VentanaConexionTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so Entorno.Preparar runs before every test.
    /// </summary>
    public VentanaConexionTests() => Entorno.Preparar();

    [Fact]
    public void SinSesion_AbreElPaso1ConDespachoYContinuarDeshabilitado() => Ui.EnSta(() =>
    {
        using var ventana = new VentanaConexion();
        ventana.Show();
        // Pumps messages for up to five seconds so that the window has been shown before its
        // controls are inspected.
        Ui.Esperar(() => ventana.Visible);

        var paso1 = Ui.Campo<Panel>(ventana, "_paso1");
        var textos = Ui.Todos(paso1).Select(c => c.Text).ToList();
        Assert.True(paso1.Visible);
        Assert.Contains("QuadeNia", textos);
        Assert.Contains("TU DESPACHO EN UN SOLO LUGAR", textos);
        // Exactly one justified paragraph must be laid out with a nonzero height and the welcome
        // text.
        Assert.Single(Ui.Todos(paso1).OfType<ParrafoJustificado>(), p => p.Height > 0 && p.Text.StartsWith("Bienvenido a QuadeNia"));
        var despacho = Ui.Campo<CampoTexto>(ventana, "_despacho");
        // The base domain suffix is shown as the text of a control inside the office field.
        Assert.Contains("." + Sesion.DominioBase, Ui.Todos(despacho).Select(c => c.Text));

        var continuar = Ui.Campo<BotonDegradado>(ventana, "_continuar");
        Assert.False(continuar.Enabled);
        despacho.Caja.Text = "demo";
        Assert.True(continuar.Enabled);
        // Text made only of spaces counts as empty and disables Continue again.
        despacho.Caja.Text = "  ";
        Assert.False(continuar.Enabled);
    });

    [Fact]
    public void Continuar_DeslizaAlPaso2YCambiarDespachoVuelve() => Ui.EnSta(() =>
    {
        using var ventana = new VentanaConexion();
        ventana.Show();
        var paso1 = Ui.Campo<Panel>(ventana, "_paso1");
        var paso2 = Ui.Campo<Panel>(ventana, "_paso2");
        Ui.Campo<CampoTexto>(ventana, "_despacho").Caja.Text = "Demo";
        // Raises Click by calling the protected OnClick, with no mouse involved.
        Ui.Clic(Ui.Campo<BotonDegradado>(ventana, "_continuar"));
        // The slide takes time, so the test waits until step 1 is hidden and step 2 sits at Left
        // 0.
        Assert.True(Ui.Esperar(() => !paso1.Visible && paso2.Visible && paso2.Left == 0));

        // The pill lowercases the office name: "Demo" becomes "demo." followed by the base domain.
        Assert.Equal("demo." + Sesion.DominioBase, Ui.Campo<PillDominio>(ventana, "_pill").Text);
        var conectar = Ui.Campo<BotonDegradado>(ventana, "_conectarBtn");
        var correo = Ui.Campo<CampoTexto>(ventana, "_correo");
        var clave = Ui.Campo<CampoTexto>(ventana, "_clave");
        correo.Caja.Text = "ana@demo.test";
        // Connect stays disabled until both the email and the password have text.
        Assert.False(conectar.Enabled);
        clave.Caja.Text = "fd-clave";
        Assert.True(conectar.Enabled);
        Assert.True(clave.Caja.UseSystemPasswordChar);

        var atras = Ui.Todos(paso2).OfType<LinkLabel>().Single(l => l.Text == "← Cambiar despacho");
        // Calling OnLinkClicked with the link's first Link acts as a click on "Cambiar despacho".
        typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(atras, new object[] { new LinkLabelLinkClickedEventArgs(atras.Links[0]) });
        Assert.True(Ui.Esperar(() => paso1.Visible && !paso2.Visible && paso1.Left == 0));
    });

    [Fact]
    public void Enter_AvanzaComoContinuar() => Ui.EnSta(() =>
    {
        using var ventana = new VentanaConexion();
        ventana.Show();
        Ui.Campo<CampoTexto>(ventana, "_despacho").Caja.Text = "demo";
        var paso2 = Ui.Campo<Panel>(ventana, "_paso2");
        var m = new Message();
        // Calls the protected ProcessCmdKey with an empty Message and Keys.Enter, the way the form
        // handles a real Enter press.
        typeof(VentanaConexion).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(ventana, new object[] { m, Keys.Enter });
        Assert.True(Ui.Esperar(() => paso2.Visible && paso2.Left == 0));
    });
}
