using System.Drawing;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>Párrafo justificado: cada línea, menos la última, reparte el hueco entre sus palabras.</summary>
public sealed class ParrafoJustificado : Control
{
    private readonly float _px, _interlineado;
    private readonly int _blancoPct;

    public ParrafoJustificado(string texto, float px, int blancoPct, float interlineado)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Text = texto;
        _px = px;
        _blancoPct = blancoPct;
        _interlineado = interlineado;
        BackColor = Paleta.Fondo;
    }

    private float AltoLinea => _px * _interlineado;

    /// <summary>Ajusta el alto a las líneas que salen con el ancho actual.</summary>
    public void AjustarAlto()
    {
        using var lienzo = new Bitmap(1, 1);
        using Graphics g = Graphics.FromImage(lienzo);
        using Font fuente = Paleta.Fuente(_px);
        Height = (int)Math.Ceiling(Lineas(g, fuente).Count * AltoLinea);
    }

    /// <summary>Las palabras de cada línea al ancho actual.</summary>
    private List<string[]> Lineas(Graphics g, Font fuente)
    {
        var lineas = new List<string[]>();
        var actual = new List<string>();
        foreach (string palabra in Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            actual.Add(palabra);
            if (actual.Count > 1 && g.MeasureString(string.Join(" ", actual), fuente, PointF.Empty, StringFormat.GenericTypographic).Width > Width)
            {
                actual.RemoveAt(actual.Count - 1);
                lineas.Add(actual.ToArray());
                actual = new List<string> { palabra };
            }
        }
        if (actual.Count > 0) lineas.Add(actual.ToArray());
        return lineas;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Paleta.Fondo);
        using Font fuente = Paleta.Fuente(_px);
        using var tinta = new SolidBrush(Paleta.Blanco(_blancoPct));
        var formato = StringFormat.GenericTypographic;
        List<string[]> lineas = Lineas(g, fuente);
        float espacio = g.MeasureString("a a", fuente, PointF.Empty, formato).Width - g.MeasureString("aa", fuente, PointF.Empty, formato).Width;
        for (int i = 0; i < lineas.Count; i++)
        {
            string[] palabras = lineas[i];
            float[] anchos = palabras.Select(p => g.MeasureString(p, fuente, PointF.Empty, formato).Width).ToArray();
            bool ultima = i == lineas.Count - 1 || palabras.Length == 1;
            float hueco = ultima ? espacio : (Width - anchos.Sum()) / (palabras.Length - 1);
            float x = 0, y = i * AltoLinea;
            for (int j = 0; j < palabras.Length; j++)
            {
                g.DrawString(palabras[j], fuente, tinta, x, y, formato);
                x += anchos[j] + hueco;
            }
        }
    }
}
