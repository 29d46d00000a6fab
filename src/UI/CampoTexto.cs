using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>
/// Campo de texto redondeado: el glifo a la izquierda, la caja donde se escribe (con su marcador mientras está
/// vacía) y, si lo hay, un sufijo fijo después del texto.
/// </summary>
public sealed class CampoTexto : Control
{
    private readonly string _icono;
    private readonly Label _marcador;
    private readonly Label? _sufijo;

    public TextBox Caja { get; } = new();

    public CampoTexto(string icono, string marcador, string? sufijo, bool clave)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        _icono = icono;
        Height = 44;
        BackColor = Paleta.Fondo;

        Caja.BorderStyle = BorderStyle.None;
        Caja.BackColor = Paleta.Blanco(6);
        Caja.ForeColor = Color.White;
        Caja.Font = Paleta.Fuente(14);
        if (clave) Caja.UseSystemPasswordChar = true;

        _marcador = new Label
        {
            Text = marcador, AutoSize = false, Font = Caja.Font, ForeColor = Paleta.Blanco(35), BackColor = Caja.BackColor,
            TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam
        };
        _marcador.Click += (_, _) => Caja.Focus();
        if (sufijo != null)
            _sufijo = new Label
            {
                Text = sufijo, AutoSize = true, Font = Caja.Font, ForeColor = Paleta.Blanco(45), BackColor = Caja.BackColor
            };

        Caja.TextChanged += (_, _) => _marcador.Visible = Caja.TextLength == 0;
        // El borde resaltado sigue al foco de la caja.
        Caja.GotFocus += (_, _) => Invalidate();
        Caja.LostFocus += (_, _) => Invalidate();
        Controls.Add(_marcador);
        if (_sufijo != null) Controls.Add(_sufijo);
        Controls.Add(Caja);
        Acomodar();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Acomodar();
    }

    /// <summary>Reparte el ancho entre glifo, caja y sufijo.</summary>
    private void Acomodar()
    {
        if (_marcador == null) return; // aún en el constructor
        int izq = 44, der = 14;
        int anchoSufijo = _sufijo?.PreferredWidth ?? 0;
        int anchoCaja = Math.Max(20, Width - izq - der - anchoSufijo);
        Caja.SetBounds(izq, (Height - Caja.PreferredHeight) / 2, anchoCaja, Caja.PreferredHeight);
        _marcador.SetBounds(izq + 2, Caja.Top, anchoCaja - 2, Caja.Height);
        _sufijo?.SetBounds(Width - der - anchoSufijo, Caja.Top, anchoSufijo, Caja.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Paleta.Fondo);
        var caja = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var camino = Paleta.Redondo(caja, 10);
        using var relleno = new SolidBrush(Paleta.Blanco(6));
        g.FillPath(relleno, camino);
        using var borde = new Pen(Caja.Focused ? Paleta.Cian : Paleta.Blanco(14));
        g.DrawPath(borde, camino);
        using Font glifo = Paleta.Fuente(16, FontStyle.Regular, "Segoe MDL2 Assets");
        using var tinta = new SolidBrush(Paleta.Blanco(50));
        SizeF medida = g.MeasureString(_icono, glifo);
        g.DrawString(_icono, glifo, tinta, 16, (Height - medida.Height) / 2);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Caja.Focus();
    }
}
