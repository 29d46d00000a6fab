using QuadeNia.Nucleo;

namespace QuadeNia.Proveedor;

/// <summary>
/// Resuelve un documento o una carpeta por su id a las rutas locales bajo <see cref="SyncRoot.RutaLocal"/>.
/// </summary>
public static class ArbolIndice
{
    /// <summary>
    /// Each call reads the field anew, so reassigning it takes effect immediately; a null delegate
    /// throws NullReferenceException.
    /// </summary>
    public static IEnumerable<string> RutasDeDocumento(int id) => RutasDeDocumentoImpl(id);
    public static IEnumerable<string> RutasDeCarpeta(int id) => RutasDeCarpetaImpl(id);

    /// <summary>Indirección sustituible: por defecto delega en <see cref="Arbol"/>.</summary>
    public static Func<int, IEnumerable<string>> RutasDeDocumentoImpl = Arbol.RutasDeDocumento;
    public static Func<int, IEnumerable<string>> RutasDeCarpetaImpl = Arbol.RutasDeCarpeta;
}
