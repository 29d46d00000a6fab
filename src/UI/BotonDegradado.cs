using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>Botón redondeado con degradado. Mientras está <see cref="Ocupado"/> se ve trabajando y no atiende clics.</summary>
public sealed class BotonDegradado : Control
{
    private bool _ocupado;

    public BotonDegradado(string texto)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Text = texto;
        Height = 46;
        BackColor = Paleta.Fondo;
        Cursor = Cursors.Hand;
    }

    public bool Ocupado
    {
        get => _ocupado;
        set
        {
            _ocupado = value;
            Cursor = value ? Cursors.WaitCursor : Cursors.Hand;
            Invalidate();
        }
    }

    protected override void OnClick(EventArgs e)
    {
        if (_ocupado || !Enabled) return;
        base.OnClick(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Paleta.Fondo);
        var caja = new RectangleF(0, 0, Width - 1, Height - 1);
        using var camino = Paleta.Redondo(caja, 10);
        bool activo = Enabled && !_ocupado;
        Color desde = activo ? Paleta.Cian : Paleta.Blanco(18), hasta = activo ? Paleta.Enlace : Paleta.Blanco(12);
        using var degradado = new LinearGradientBrush(new RectangleF(0, 0, Math.Max(1, Width), Math.Max(1, Height)), desde, hasta, LinearGradientMode.Horizontal);
        g.FillPath(degradado, camino);
        string texto = _ocupado ? Text + "…" : Text;
        using Font fuente = Paleta.Fuente(15, FontStyle.Bold);
        TextRenderer.DrawText(g, texto, fuente, Rectangle.Round(caja), Enabled ? Color.White : Paleta.Blanco(45),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
