using System.Drawing;
using System.Windows.Forms;

namespace QuadeNia.UI;

/// <summary>
/// La marca del programa: el icono (.ico con todos sus tamaños), el logo y la marca sola para la ventana de conexión.
/// </summary>
public static class Marca
{
    /// <summary>Ruta del .ico multi-tamaño de la marca.</summary>
    public static string RutaIco => Path.Combine(AppContext.BaseDirectory, "Recursos", "quadenia.ico");

    /// <summary>El icono de la marca; si falta, el icono que trae Windows.</summary>
    public static Icon Icono()
    {
        try
        {
            if (File.Exists(RutaIco)) return new Icon(RutaIco);
        }
        catch { /* caemos al icono estándar */ }
        return SystemIcons.Application;
    }

    /// <summary>El logo para dibujar en la ventana.</summary>
    public static string RutaLogo => Path.Combine(AppContext.BaseDirectory, "Recursos", "logo-hat.png");

    /// <summary>La marca sola, sin texto.</summary>
    public static string RutaLogoSolo => Path.Combine(AppContext.BaseDirectory, "Recursos", "logo-solo.png");

    private static Bitmap? _logoSolo;

    /// <summary>
    /// La marca sola cortada al recuadro de su contenido (lo que no es transparente), con un margen de dos píxeles.
    /// Se muestrea un píxel de cada dos; el recorte se guarda para las siguientes llamadas.
    /// </summary>
    public static Bitmap? LogoSolo()
    {
        // The cached bitmap is shared by every caller, so none of them should dispose it.
        if (_logoSolo != null) return _logoSolo;
        try
        {
            if (!File.Exists(RutaLogoSolo)) return null;
            using var completo = new Bitmap(RutaLogoSolo);
            int izq = completo.Width, arr = completo.Height, der = -1, abj = -1;
            // Sampling every second pixel can miss an edge by one pixel; the two-pixel margin
            // below covers that.
            for (int y = 0; y < completo.Height; y += 2)
                for (int x = 0; x < completo.Width; x += 2)
                {
                    Color c = completo.GetPixel(x, y);
                    if (c.A <= 8) continue;   // lo transparente no pinta nada
                    if (x < izq) izq = x;
                    if (x > der) der = x;
                    if (y < arr) arr = y;
                    if (y > abj) abj = y;
                }
            // No opaque pixel was sampled, and nothing is cached, so the next call scans again.
            if (der < 0) return null;
            // FromLTRB takes right and bottom as exclusive, so +3 means one past the last pixel
            // plus two of margin. For content at x 10–50 the crop runs 8 to 53, which is 45 pixels
            // wide.
            var recorte = Rectangle.FromLTRB(Math.Max(0, izq - 2), Math.Max(0, arr - 2), Math.Min(completo.Width, der + 3), Math.Min(completo.Height, abj + 3));
            return _logoSolo = completo.Clone(recorte, completo.PixelFormat);
        }
        catch { return null; }
    }

    public static Image? Logo()
    {
        try
        {
            // Each call returns a new image that the caller owns.
            if (File.Exists(RutaLogo)) return Image.FromFile(RutaLogo);
        }
        catch { /* sin logo, la ventana sigue adelante */ }
        return null;
    }

    /// <summary>
    /// Recurso de icono para la sync root en notación de shell «ruta,índice»: el .ico de la marca o, si falta, el
    /// del ejecutable.
    /// </summary>
    public static string RecursoIconoSyncRoot()
    {
        string ico = RutaIco;
        return (File.Exists(ico) ? ico : Environment.ProcessPath) + ",0";
    }
}
