using System.Drawing;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>Una línea de texto centrada con las letras espaciadas (tracking).</summary>
public sealed class EtiquetaTracking : Control
{
    private const float Espaciado = 3.5f;

    public EtiquetaTracking(string texto)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Text = texto;
        Height = 20;
        BackColor = Paleta.Fondo;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Paleta.Fondo);
        using Font fuente = Paleta.Fuente(12, FontStyle.Bold);
        using var tinta = new SolidBrush(Paleta.Cian);
        var formato = StringFormat.GenericTypographic;
        float[] anchos = Text.Select(c => g.MeasureString(c.ToString(), fuente, PointF.Empty, formato).Width).ToArray();
        float total = anchos.Sum() + Espaciado * Math.Max(0, Text.Length - 1);
        float x = (Width - total) / 2, y = (Height - fuente.GetHeight(g)) / 2;
        for (int i = 0; i < Text.Length; i++)
        {
            g.DrawString(Text[i].ToString(), fuente, tinta, x, y, formato);
            x += anchos[i] + Espaciado;
        }
    }
}
