using System.Drawing;
using System.Windows.Forms;
using QuadeNia.Nucleo;
using QuadeNia.Proveedor;

namespace QuadeNia.UI;

/// <summary>
/// Asistente de un solo flujo: paso 1 el despacho → paso 2 correo y clave → paso 3 conectado. Los pasos se
/// deslizan de lado a lado.
/// </summary>
public sealed partial class VentanaConexion : Form
{
    private const int Ancho = 520, Margen = 40, AnchoUtil = Ancho - 2 * Margen;

    // DWMWA_USE_IMMERSIVE_DARK_MODE (20): bordes y barra de título oscuros.
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int valor, int tam);
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int oscuro = 1;
        DwmSetWindowAttribute(Handle, 20, ref oscuro, 4);
    }

    private readonly Panel _paso1 = new(), _paso2 = new(), _paso3 = new();
    private readonly int[] _altos = new int[3];     // alto de cada paso, ya medido
    private readonly CampoTexto _despacho = new("\uE825", "midespacho", "." + Sesion.DominioBase, false);
    private readonly CampoTexto _correo = new("\uE715", "tu@email.com", null, false);
    private readonly CampoTexto _clave = new("\uE72E", "fd-xxxxx-xxxxx-xxxxx-xxxxx", null, true);
    private readonly BotonDegradado _continuar = new("Continuar") { Enabled = false }, _conectarBtn = new("Conectar") { Enabled = false };
    private readonly PillDominio _pill = new();
    private readonly Label _error = new();   // mensaje bajo la clave
    private readonly System.Windows.Forms.Timer _animador = new() { Interval = 15 };

    // Lo que se corre al conectar, con despacho, correo y clave ya guardados en la sesión.
    private readonly Func<Task>? _conectar;
    public VentanaConexion(Func<Task>? conectar = null)
    {
        _conectar = conectar;
        Text = "Elvinex 360 Drive";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Paleta.Fondo;
        Icon = Marca.Icono();          // o el del exe arrancaría con el icono estándar de Windows
        ShowIcon = true;

        ConstruirPaso1();
        ConstruirPaso2();
        ConstruirPaso3();

        Panel[] pasos = { _paso1, _paso2, _paso3 };
        for (int i = 0; i < pasos.Length; i++)
        {
            pasos[i].Size = new Size(Ancho, _altos[i]);
            pasos[i].BackColor = Paleta.Fondo;
            pasos[i].Visible = false;       // solo se ve el paso que toca
            Controls.Add(pasos[i]);
        }
        ClientSize = new Size(Ancho, _altos[0]);
        _paso1.Location = new Point(0, 0);
        _paso1.Visible = true;

        _despacho.Caja.Text = Sesion.Subdominio ?? "";
        _correo.Caja.Text = Sesion.Correo ?? "";
        ValidarPaso1();
        ValidarPaso2();
    }

    /// <summary>La marca sola, recortada a su contenido.</summary>
    private PictureBox Sombrero(int alto) => new()
    {
        Image = Marca.LogoSolo(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(AnchoUtil, alto), BackColor = Paleta.Fondo
    };

    private static Label Etiqueta(string texto, float px, int blancoPct, FontStyle estilo = FontStyle.Regular) => new()
    {
        Text = texto, AutoSize = true, Font = Paleta.Fuente(px, estilo), ForeColor = Paleta.Blanco(blancoPct), BackColor = Paleta.Fondo
    };
}
