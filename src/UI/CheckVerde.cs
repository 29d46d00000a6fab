/*
 * Paints a green filled circle with a white check stroke on the background color, at a 34 by 34
 * default size. All drawing happens in OnPaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>El palomito verde de conectado, pintado a mano.</summary>
public sealed class CheckVerde : Control
{
    public CheckVerde()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(34, 34);
        BackColor = Paleta.Fondo;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Paleta.Fondo);
        using var relleno = new SolidBrush(Paleta.Exito);
        g.FillEllipse(relleno, 0, 0, Width - 1, Height - 1);
        using var pluma = new Pen(Color.White, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The check points are fixed pixel coordinates for the 34 by 34 size, so resizing the
        // control scales the circle but not the check.
        g.DrawLines(pluma, new[] { new PointF(9, 17.5f), new PointF(14.5f, 23), new PointF(24.5f, 11.5f) });
    }
}
