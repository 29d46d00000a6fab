/*
 * Paints a rounded, horizontally centered pill behind the control's Text in a 12 px Consolas font,
 * with the pill sized to the measured text. The control never takes focus.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>La pastilla con el dominio completo del despacho, en gris claro.</summary>
public sealed class PillDominio : Control
{
    public PillDominio()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        Height = 26;
        BackColor = Paleta.Fondo;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Paleta.Fondo);
        using Font fuente = Paleta.Fuente(12, FontStyle.Regular, "Consolas");
        SizeF medida = g.MeasureString(Text, fuente);
        // The pill is 14 px wider than the text on each side, which matches the text's x position
        // of caja.X + 14 below.
        float ancho = medida.Width + 28;
        var caja = new RectangleF((Width - ancho) / 2, 0, ancho, Height - 1);
        // A radius of half the height makes both ends fully round.
        using var camino = Paleta.Redondo(caja, (Height - 1) / 2f);
        using var relleno = new SolidBrush(Paleta.Blanco(7));
        g.FillPath(relleno, camino);
        using var texto = new SolidBrush(Paleta.Blanco(75));
        g.DrawString(Text, fuente, texto, caja.X + 14, (Height - medida.Height) / 2);
    }
}
