/*
 * Checks how a system name and a filing number map to a Sistema value with its slug and folder
 * name. Also checks the folder name and read-only flag for each section key.
 */
using QuadeNia.Nucleo;
using static QuadeNia.Nucleo.Sistemas;

namespace QuadeNia.Tests.Reglas;

public class SistemasTests
{
    [Fact]
    public void De_PorNombreYSiNoDiceNadaPorRangoDeRadicado()
    {
        // A recognised name decides regardless of case and number: "elvinex" with 150000 still
        // gives Elvinex.
        Assert.Equal(Sistema.Reclamacion, De("RECLAMACION", 5));
        Assert.Equal(Sistema.Elvinex, De("elvinex", 150000)); // el nombre manda
        // With a null, empty or unknown name the number decides: 100000 and 199999 give
        // Reclamacion, while 99999 and 200000 give Elvinex.
        Assert.Equal(Sistema.Reclamacion, De(null!, 100000));
        Assert.Equal(Sistema.Reclamacion, De("otro", 199999));
        Assert.Equal(Sistema.Elvinex, De("", 200000));
        Assert.Equal(Sistema.Elvinex, De(null!, 99999));

        Assert.Equal(("reclamacion", "4. Reclamaciones"), (Sistema.Reclamacion.Slug(), Sistema.Reclamacion.NombreCarpeta()));
        Assert.Equal(("elvinex", "2. Procesos judiciales"), (Sistema.Elvinex.Slug(), Sistema.Elvinex.NombreCarpeta()));
    }

    [Fact]
    public void Secciones_NombreDeCarpetaYSoloLectura()
    {
        string[] secciones = ["documentos", "actuaciones", "actuaciones-judiciales", "actuaciones-prejudiciales", "otra"];
        // Unknown keys such as "otra" pass through unchanged.
        Assert.Equal(["1. Documentos", "2. Actuaciones", "2. Actuaciones Judiciales", "3. Actuaciones Prejudiciales", "otra"],
            secciones.Select(Secciones.NombreCarpeta));
        // Only the three actuaciones keys are read-only.
        Assert.Equal([false, true, true, true, false], secciones.Select(Secciones.EsSoloLectura));
        Assert.False(Secciones.EsSoloLectura("Actuaciones")); // distingue mayúsculas
    }
}
