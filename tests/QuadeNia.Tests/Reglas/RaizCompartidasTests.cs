/*
 * Tests the root-folder rules: which top folders are listed for two flags, whether an optional
 * root is created or retired, when to probe again, how server paths are built, and when a local
 * folder may be removed.
 */
using static QuadeNia.Proveedor.RaizCompartidas;

namespace QuadeNia.Tests.Reglas;

public class RaizCompartidasTests
{
    [Fact]
    public void NombresRaizDecidirYSondeo()
    {
        Assert.Equal(["1. Mis documentos", "2. Procesos judiciales"], NombresRaiz(false, false));
        Assert.Equal(["1. Mis documentos", "2. Procesos judiciales", "3. Carpetas compartidas", "4. Reclamaciones"], NombresRaiz(true, true));

        // First true and second false gives Crear, the reverse gives Retirar, and equal values or
        // a null first gives Nada.
        Assert.Equal(Accion.Crear, Decidir(true, false));
        Assert.Equal(Accion.Retirar, Decidir(false, true));
        Assert.Equal([Accion.Nada, Accion.Nada, Accion.Nada], new[] { Decidir(true, true), Decidir(false, false), Decidir(null, true) });

        var t = new DateTime(2024, 1, 1);
        // Probing is due exactly five minutes after t, not a tick earlier.
        Assert.False(TocaSondear(t, t.AddMinutes(5).AddTicks(-1)));
        Assert.True(TocaSondear(t, t.AddMinutes(5)));

        Assert.Equal("", RutaServidor([]));
        // Empty segments are skipped and each kept segment ends with a slash; spaces are left as
        // they are.
        Assert.Equal("a/b c/", RutaServidor(["a", "", "b c"]));
    }

    [Fact]
    public void PuedeRetirarse_SoloSiExisteYTodoEsDeSoloLectura()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A path that does not exist cannot be removed.
        Assert.False(PuedeRetirarse(dir));
        try
        {
            string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            Assert.True(PuedeRetirarse(dir)); // vacía
            File.WriteAllText(Path.Combine(sub, "a.pdf"), "a");
            File.SetAttributes(Path.Combine(sub, "a.pdf"), FileAttributes.ReadOnly);
            Assert.True(PuedeRetirarse(dir));
            File.WriteAllText(Path.Combine(sub, "b.pdf"), "b");
            // One writable file is enough to block removal.
            Assert.False(PuedeRetirarse(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
