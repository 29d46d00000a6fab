/*
 * Builds the three wizard panels by stacking controls from top to bottom with a running y offset.
 * Each panel's final height goes into _altos, which the constructor uses to size the panels and
 * Transicion uses to resize the window. Step 1 asks for the firm subdomain, step 2 for the email
 * and application key, and step 3 confirms the connection. The handlers for buttons, links and
 * text boxes are wired here to ValidarPaso1, ValidarPaso2, IrAPaso2, Conectar and Transicion, and
 * the Enter key is routed to the same actions.
 */
using System.Diagnostics;
using System.Drawing;
using QuadeNia.Proveedor;
using System.Windows.Forms;
using QuadeNia.Nucleo;

namespace QuadeNia.UI;

public sealed partial class VentanaConexion
{
    private void ConstruirPaso1()
    {
        // Positions are absolute within the panel. Each y += adds the previous control's height
        // plus a gap, so changing a control's height means changing the matching increment.
        int y = 30;
        PictureBox sombrero = Sombrero(130);
        sombrero.Location = new Point(Margen, y);
        y += 140;
        Label titulo = new()
        {
            Text = "QuadeNia", Font = Paleta.Fuente(27, FontStyle.Bold, "Segoe UI Black"),
            ForeColor = Color.White, BackColor = Paleta.Fondo, AutoSize = false, Size = new Size(AnchoUtil, 36),
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(Margen, y)
        };
        y += 38;
        EtiquetaTracking lema = new("TU DESPACHO EN UN SOLO LUGAR") { Location = new Point(Margen, y), Width = AnchoUtil };
        y += 36;
        ParrafoJustificado intro = new("Bienvenido a QuadeNia, donde todos los archivos de tus procesos de Elvinex 360 estarán a la mano. Para iniciar: ¿cuál es tu despacho?",
            13.5f, 62, 1.35f)
            { Location = new Point(Margen, y), Width = AnchoUtil };
        // Height is read right after AjustarAlto, so the next y follows the paragraph's adjusted
        // height.
        intro.AjustarAlto();
        y += intro.Height + 22;

        Label lbDespacho = Etiqueta("Despacho", 12, 85, FontStyle.Bold);
        lbDespacho.Location = new Point(Margen, y);
        y += 20;
        _despacho.Location = new Point(Margen, y);
        _despacho.Width = AnchoUtil;
        y += 58;
        _continuar.Location = new Point(Margen, y);
        _continuar.Width = AnchoUtil;
        y += 58;
        Label nota = Etiqueta("Paso 1 de 2 · El despacho es el subdominio con el que entras a Elvinex 360.", 11, 40);
        nota.AutoSize = false;
        nota.Size = new Size(AnchoUtil, 16);
        nota.TextAlign = ContentAlignment.MiddleCenter;
        nota.Location = new Point(Margen, y);
        // The step's height is the bottom of its last control plus a 26 px margin. The constructor
        // sizes _paso1 and the initial window from this value.
        _altos[0] = nota.Bottom + 26;

        // Continuar is enabled only while the trimmed subdomain is non-empty. Clicking it fills
        // the pill and slides to step 2.
        _despacho.Caja.TextChanged += (_, _) => ValidarPaso1();
        _continuar.Click += (_, _) => IrAPaso2();
        _paso1.Controls.AddRange(new Control[] { sombrero, titulo, lema, intro, lbDespacho, _despacho, _continuar, nota });
    }

    private void ConstruirPaso2()
    {
        int y = 26;
        PictureBox sombrero = Sombrero(84);
        sombrero.Location = new Point(Margen, y);
        y += 96;
        // The pill starts empty; IrAPaso2 sets its text to the full domain each time step 2 is
        // entered.
        _pill.Location = new Point(Margen, y);
        _pill.Width = AnchoUtil;
        y += 38;
        Label titulo = new()
        {
            Text = "Inicia sesión en tu despacho", Font = Paleta.Fuente(18, FontStyle.Bold),
            ForeColor = Color.White, BackColor = Paleta.Fondo, AutoSize = false, Size = new Size(AnchoUtil, 26),
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(Margen, y)
        };
        y += 34;
        ParrafoJustificado ayuda = new("Usa tu correo y una clave de aplicación generada en Mi Perfil, en la tarjeta Claves para Office y Drive.",
            12.5f, 62, 1.35f) { Location = new Point(Margen, y), Width = AnchoUtil };
        ayuda.AjustarAlto();
        y += ayuda.Height + 18;

        Label lbCorreo = Etiqueta("Correo electrónico", 12, 85, FontStyle.Bold);
        lbCorreo.Location = new Point(Margen, y);
        y += 20;
        _correo.Location = new Point(Margen, y);
        _correo.Width = AnchoUtil;
        y += 56;
        Label lbClave = Etiqueta("Clave de aplicación", 12, 85, FontStyle.Bold);
        lbClave.Location = new Point(Margen, y);
        y += 20;
        _clave.Location = new Point(Margen, y);
        _clave.Width = AnchoUtil;
        // The error label keeps its 18 px slot even when empty, so a message shown by Conectar
        // does not push the button down.
        y += 50;
        _error.AutoSize = false;
        _error.Size = new Size(AnchoUtil, 18);
        _error.Font = Paleta.Fuente(12, FontStyle.Regular);
        _error.ForeColor = Paleta.ColorError;
        _error.BackColor = Paleta.Fondo;
        _error.TextAlign = ContentAlignment.MiddleCenter;
        _error.Location = new Point(Margen, y);
        y += 26;
        _conectarBtn.Location = new Point(Margen, y);
        _conectarBtn.Width = AnchoUtil;
        y += 56;
        LinkLabel atras = new()
        {
            Text = "← Cambiar despacho", AutoSize = true, Font = Paleta.Fuente(11.5f),
            LinkColor = Paleta.Blanco(55), ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Paleta.Fondo
        };
        LinkLabel generar = new()
        {
            Text = "Generar una clave de aplicación →", AutoSize = true, Font = Paleta.Fuente(11.5f),
            LinkColor = Paleta.Enlace, ActiveLinkColor = Paleta.Cian, LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Paleta.Fondo
        };
        // The two links sit on one row at fixed x offsets rather than being centered by
        // measurement.
        atras.Location = new Point(60, y);
        generar.Location = new Point(240, y);
        y += 30;
        ParrafoJustificado ruta = new("Se abrirá tu Mi Perfil con la tarjeta de claves resaltada: genera la clave y copia aquí el código fd-….",
            10.5f, 50, 1.35f) { Location = new Point(Margen, y), Width = AnchoUtil };
        ruta.AjustarAlto();
        // Step 2's height is measured from the last paragraph, which sits below the link row.
        _altos[1] = ruta.Bottom + 26;

        // Both boxes run the same check, so Conectar is enabled only when email and key are both
        // non-blank after trimming.
        foreach (TextBox caja in new TextBox[] { _correo.Caja, _clave.Caja })
            caja.TextChanged += (_, _) => ValidarPaso2();
        _conectarBtn.Click += async (_, _) => await Conectar();
        // Going back clears any error and slides in reverse to step 1, whose stored height shrinks
        // the window back.
        atras.LinkClicked += (_, _) => { _error.Text = ""; Transicion(_paso2, _paso1, 0, haciaAtras: true); };
        generar.LinkClicked += (_, _) =>
        {
            string despacho = _despacho.Caja.Text.Trim().ToLowerInvariant();
            if (despacho.Length == 0) return;
            Process.Start(new ProcessStartInfo { FileName = $"https://{despacho}.{Sesion.DominioBase}/mi-perfil?desde=drive", UseShellExecute = true });
        };
        _paso2.Controls.AddRange(new Control[] { sombrero, _pill, titulo, ayuda, lbCorreo, _correo, lbClave, _clave, _error, _conectarBtn, atras, generar, ruta });
    }

    private void ConstruirPaso3()
    {
        // Step 3 starts at the 40 px margin rather than the smaller top offsets used by the other
        // two steps.
        int y = Margen;
        PictureBox sombrero = Sombrero(110);
        sombrero.Location = new Point(Margen, y);
        y += 126;
        // The check is centered on the full window width: (520 - 34) / 2 = 243.
        CheckVerde check = new() { Location = new Point((Ancho - 34) / 2, y) };
        y += 48;
        Label titulo = new()
        {
            Text = "¡Despacho conectado!", Font = Paleta.Fuente(19, FontStyle.Bold),
            ForeColor = Color.White, BackColor = Paleta.Fondo, AutoSize = false, Size = new Size(AnchoUtil, 28),
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(Margen, y)
        };
        y += 38;
        ParrafoJustificado nota = new("La carpeta Elvinex 360 ya está en el panel del Explorador. Tus documentos se descargan al abrirlos y tus ediciones se guardan solas en el sistema.",
            12.5f, 62, 1.35f) { Location = new Point(Margen, y), Width = AnchoUtil };
        nota.AjustarAlto();
        y += nota.Height + 22;

        BotonDegradado abrir = new("Abrir carpeta Elvinex 360") { Location = new Point(Margen, y), Width = AnchoUtil };
        y += 56;
        LinkLabel cerrar = new()
        {
            Text = "Cerrar", AutoSize = false, Size = new Size(AnchoUtil, 18), Font = Paleta.Fuente(12),
            LinkColor = Paleta.Blanco(50), ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Paleta.Fondo, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(Margen, y)
        };
        abrir.Click += (_, _) =>
        {
            // Opens Explorer at the local sync folder and then closes with OK. The Cerrar link
            // also returns OK, so the caller sees success whichever way the step is left.
            Process.Start("explorer.exe", SyncRoot.RutaLocal);
            DialogResult = DialogResult.OK;
            Close();
        };
        cerrar.LinkClicked += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        _paso3.Controls.AddRange(new Control[] { sombrero, check, titulo, nota, abrir, cerrar });
        _altos[2] = cerrar.Bottom + 28;
    }

    /// <summary>Enter avanza al paso 2 o conecta, según el paso visible.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys teclas)
    {
        // Enter acts only when the visible step's button is enabled. On step 2 it also waits while
        // Ocupado is set, so a second press cannot start another Conectar, and returning true
        // swallows the key.
        if (teclas == Keys.Enter)
        {
            if (_paso1.Visible && _continuar.Enabled) { IrAPaso2(); return true; }
            if (_paso2.Visible && _conectarBtn.Enabled && !_conectarBtn.Ocupado) { _ = Conectar(); return true; }
        }
        return base.ProcessCmdKey(ref msg, teclas);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus goes to the subdomain box once the form is shown, since step 1 is the only visible
        // panel at startup.
        _despacho.Caja.Focus();
    }
}
