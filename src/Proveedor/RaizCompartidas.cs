using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>
/// Carpeta raíz "Carpetas compartidas": carpeta del proveedor por fuera de la jerarquía
/// del servidor, hermana de "Mis documentos".
/// </summary>
public static class RaizCompartidas
{
    public const string Nombre = "3. Carpetas compartidas";

    public const string NombreMisDocumentos = "1. Mis documentos";

    public static List<string> NombresRaiz(bool hayCompartidas, bool hayReclamaciones)
    {
        // These two roots are always present; the optional ones are appended after them.
        var nombres = new List<string> { NombreMisDocumentos, Sistemas.NombreCarpeta(Sistema.Elvinex) };
        if (hayCompartidas)
        {
            nombres.Add(Nombre);
        }
        if (hayReclamaciones)
        {
            nombres.Add(Sistemas.NombreCarpeta(Sistema.Reclamacion));
        }
        return nombres;
    }

    /// <summary>
    /// Vigencia del sondeo: 5 minutos.
    /// </summary>
    public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Qué hay que hacer con la raíz "Carpetas compartidas", dado lo que reportó el
    /// servidor y lo que existe en disco.
    ///
    /// <paramref name="hayCompartidas"/> es null cuando esa consulta no se pudo hacer
    /// (sin conexión, error): en ese caso no hay nada que decidir.
    /// </summary>
    public static Accion Decidir(bool? hayCompartidas, bool existeLocal)
    {
        // A null result always maps to Nada, as does a server answer that already matches the
        // disk.
        return hayCompartidas switch
        {
            true when !existeLocal => Accion.Crear,
            false when existeLocal => Accion.Retirar,
            _ => Accion.Nada,
        };
    }

    /// <summary>
    /// ¿Pasó la vigencia desde la última consulta?
    /// </summary>
    public static bool TocaSondear(DateTime ultimaSonda, DateTime ahora) =>
        ahora - ultimaSonda >= Vigencia;

    public enum Accion { Nada, Crear, Retirar }

    /// <summary>
    /// ¿Se puede retirar la carpeta? Sólo si existe y todos los archivos que tiene
    /// adentro son de sólo lectura.
    /// </summary>
    public static bool PuedeRetirarse(string carpetaAbsoluta)
    {
        // An existing empty folder passes, because All is true on no files. A folder that does not
        // exist never passes, and a single writable file anywhere below blocks removal.
        return Directory.Exists(carpetaAbsoluta)
            && Directory.EnumerateFiles(carpetaAbsoluta, "*", SearchOption.AllDirectories)
                .All(f => (File.GetAttributes(f) & FileAttributes.ReadOnly) != 0);
    }

    /// <summary>
    /// Ruta posix desde una lista de segmentos de carpeta: lista vacía → ""; si no,
    /// los segmentos no vacíos unidos con '/' y con una '/' final.
    /// </summary>
    public static string RutaServidor(IEnumerable<string> segmentos)
    {
        var utiles = segmentos.Where(s => s.Length > 0).ToArray();
        // Empty segments are dropped before joining, so ["a", "", "b"] gives "a/b/" and a list of
        // only empty strings gives "".
        return utiles.Length == 0 ? "" : string.Join('/', utiles) + '/';
    }
}
