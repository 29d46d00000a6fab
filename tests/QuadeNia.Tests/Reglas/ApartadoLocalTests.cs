/*
 * Tests the step that copies a tree into a new folder, keeps relative paths, and then removes the
 * origin only through the injected delete callback. It also covers a single file and an origin
 * that no longer exists.
 */
using QuadeNia.Nucleo;

namespace QuadeNia.Tests.Reglas;

public class ApartadoLocalTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh temp directory, which Dispose removes recursively.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    string Ruta(params string[] partes) => Path.Combine([_dir, .. partes]);

    [Fact]
    public void Apartar_CopiaConservandoRutasYRetiraConElBorradoInyectado()
    {
        string origen = Ruta("origen");
        Directory.CreateDirectory(Ruta("origen", "sub"));
        File.WriteAllText(Ruta("origen", "a.txt"), "a");
        File.WriteAllText(Ruta("origen", "sub", "b.txt"), "b");
        var borrados = new List<string>();
        Func<string, bool> enVuelo = r => throw new InvalidOperationException(r); // sólo se consulta por marcadores

        // The result is the number of files copied: a.txt and sub\b.txt give 2. The origin reaches
        // the callback exactly once.
        Assert.Equal(2, ApartadoLocal.ApartarYRetirar(origen, "Md", Ruta("apartado"), enVuelo, borrados.Add));
        Assert.Equal("a", File.ReadAllText(Ruta("apartado", "a.txt")));
        Assert.Equal("b", File.ReadAllText(Ruta("apartado", "sub", "b.txt")));
        Assert.Equal([origen], borrados);

        // The injected delete only recorded the path, so the origin still exists here and b.txt
        // can be copied again on its own, giving 1.
        Assert.Equal(1, ApartadoLocal.ApartarArchivo(Ruta("origen", "sub", "b.txt"), Ruta("suelto")));
        Assert.Equal("b", File.ReadAllText(Ruta("suelto", "b.txt")));

        // Lo que ya no está ni se copia ni se borra.
        Assert.Equal(0, ApartadoLocal.ApartarYRetirar(Ruta("nada"), "Md", Ruta("otro"), enVuelo, borrados.Add));
        Assert.Single(borrados);
        Assert.False(Directory.Exists(Ruta("otro")));
    }
}
