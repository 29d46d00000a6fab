/*
 * Tests the static path rules of the provider tree: which relative paths are vetoed, which are
 * writable, when two paths share a container, how a leading radicado is read from a folder name,
 * and how names are sanitized.
 */
using static QuadeNia.Proveedor.Arbol;

namespace QuadeNia.Tests.Reglas;

public class ArbolZonasTests
{
    /// <summary>
    /// Exp is an expediente folder under the judicial processes root and Md is the personal root.
    /// Paths are relative, with backslashes.
    /// </summary>
    const string Exp = @"2. Procesos judiciales\5 Pérez", Md = "1. Mis documentos";

    [Fact]
    public void Zonas_VetadasYEscribibles()
    {
        // The empty path is vetoed, and so are paths under shared folders and sections of an
        // expediente or reclamación other than documents.
        Assert.True(EsZonaVetada(""));
        Assert.True(EsZonaVetada(@"3. Carpetas compartidas\x"));
        Assert.True(EsZonaVetada(Exp + @"\2. Actuaciones\f.pdf"));
        Assert.True(EsZonaVetada(@"4. Reclamaciones\7 R\3. actuaciones prejudiciales"));
        Assert.False(EsZonaVetada(Exp + @"\1. Documentos\f.pdf"));
        // A section name only counts at its real depth, so Actuaciones inside Mis documentos is
        // allowed, and so is a bare root.
        Assert.False(EsZonaVetada(Md + @"\Actuaciones\Actuaciones"));
        Assert.False(EsZonaVetada("2. Procesos judiciales"));

        // Se escribe dentro de Mis documentos o de la sección de documentos de un expediente.
        Assert.False(EsAreaEscribible(Md));
        Assert.True(EsAreaEscribible(Md + @"\a.txt"));
        // A root or section folder itself is not writable, only what lies inside it.
        Assert.False(EsAreaEscribible(Exp + @"\1. Documentos"));
        Assert.True(EsAreaEscribible(Exp + @"\1. Documentos\a.txt"));
        Assert.False(EsAreaEscribible(Exp + @"\2. Actuaciones\a.txt"));
    }

    [Fact]
    public void MismoContenedor_MisDocumentosEnteroOElMismoExpediente()
    {
        Assert.True(MismoContenedor(Md + @"\a", Md + @"\b\c"));
        Assert.True(MismoContenedor(Exp + @"\1. Documentos\a", Exp + @"\1. Documentos\b\c"));
        Assert.False(MismoContenedor(Exp + @"\1. Documentos\a", @"2. Procesos judiciales\6 Otro\1. Documentos\a"));
        Assert.False(MismoContenedor(Exp, @"4. Reclamaciones\5 Pérez"));
        // A bare root is not a container and does not even match itself. The same expediente name
        // under another root does not match either.
        Assert.False(MismoContenedor("2. Procesos judiciales", "2. Procesos judiciales"));
    }

    /// <summary>
    /// The radicado is the leading digits before a space, or the whole name if it is all digits; a
    /// name not starting with digits gives null. Sanear turns invalid characters into underscores
    /// and trims trailing dots and spaces.
    /// </summary>
    [Fact]
    public void RadicadoDeNombreYSanear()
    {
        Assert.Equal(5, RadicadoDeNombre("5 Pérez"));
        Assert.Equal(123, RadicadoDeNombre("123"));
        Assert.Null(RadicadoDeNombre("Notas 5"));
        Assert.Equal(0, RadicadoDeNombre("0 Cero")); // a diferencia del reconciliador, acepta 0
        // '/' y '\0' son inválidos en Windows y en Mono; los demás dependen de la plataforma.
        Assert.Equal("a_b_c", Sanear("a/b\0c. . "));
    }
}
