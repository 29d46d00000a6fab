/*
 * Runs the explorer replacement over a sync root connected as Ana and checks what each gesture
 * leaves on disk and on the server. Listing creates placeholders, opening hydrates, deletes and
 * moves are vetoed unless allowed, and permitted renames and moves reach the server. Each test
 * connects in its constructor and cleans up in Dispose. The explorer prints one entry per line, as
 * "d name" or "f name" followed by a last field, and Abrir reduces that output to a sorted array
 * the tests compare.
 */
using QuadeNia.Proveedor;

namespace QuadeNia.Tests;

/// <summary>El Explorador stand-in sobre la sync root conectada: cada gesto pasa por los callbacks del proveedor.</summary>
public class ExploradorTests : IDisposable
{
    private const string Expediente = @"2. Procesos judiciales\2024001 García contra Constructora Andina";
    private const string Documentos = Expediente + @"\1. Documentos";

    public ExploradorTests() => Entorno.Conectar();

    public void Dispose() => Entorno.Limpiar();

    /// <summary>Abre la carpeta y devuelve sus entradas ("d nombre" o "f nombre").</summary>
    private static string[] Abrir(string carpeta)
    {
        // Any nonzero exit fails the test and shows the explorer output.
        var (codigo, salida) = Entorno.Explorer(carpeta);
        Assert.True(codigo == 0, salida);
        // The last space-separated field is dropped from file lines and other lines are discarded.
        // Ordinal sorting puts "f Índice.txt" after "f Lista de plantillas.txt", because Í sorts
        // above every ASCII letter.
        return salida.Split('\n').Where(l => l.StartsWith("d ") || l.StartsWith("f "))
            .Select(l => l.StartsWith("f ") ? l.Substring(0, l.LastIndexOf(' ')) : l).OrderBy(l => l, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void Navegar_CreaComoPlaceholdersLosHijosDelServidor()
    {
        Assert.Equal(new[] { "d 1. Mis documentos", "d 2. Procesos judiciales", "d 3. Carpetas compartidas", "d 4. Reclamaciones" }, Abrir(""));
        Assert.Equal(new[] { "d 2024001 García contra Constructora Andina", "d 2024002 Sucesión Pérez Londoño", "d 2024003 Banco del Sur contra Ruiz" },
            Abrir("2. Procesos judiciales"));
        Assert.Equal(new[] { "d 1. Documentos", "d 2. Actuaciones" }, Abrir(Expediente));
        Assert.Equal(new[] { "d Pruebas", "f Demanda.txt", "f Poder.txt" }, Abrir(Documentos));
        Assert.Equal(new[] { "d Fotografías", "f Testimonio.txt" }, Abrir(Documentos + @"\Pruebas"));
        Assert.Equal(new[] { "f Foto del lote.txt" }, Abrir(Documentos + @"\Pruebas\Fotografías"));
        Assert.Equal(new[] { "f Auto admisorio.txt" }, Abrir(Expediente + @"\2. Actuaciones"));
        // Documents under Actuaciones are created read-only.
        Assert.True(new FileInfo(Path.Combine(Entorno.Raiz, Expediente.Replace('\\', '/'), "2. Actuaciones", "Auto admisorio.txt")).IsReadOnly);
        Assert.Equal(new[] { "d Borradores", "f Notas de Ana.txt" }, Abrir("1. Mis documentos"));
        Assert.Equal(new[] { "d 2024", "f Borrador de informe.txt" }, Abrir(@"1. Mis documentos\Borradores"));
        Assert.Equal(new[] { "d Plantillas del despacho" }, Abrir("3. Carpetas compartidas"));
        Assert.Equal(new[] { "d Modelos", "f Instrucciones.txt", "f Lista de plantillas.txt", "f Índice.txt" },
            Abrir(@"3. Carpetas compartidas\Plantillas del despacho"));
        Assert.Equal(new[] { "f Modelo de demanda.txt", "f Modelo de poder.txt" }, Abrir(@"3. Carpetas compartidas\Plantillas del despacho\Modelos"));
        // Los placeholders están vacíos hasta abrirlos.
        Assert.Equal(0, new FileInfo(Path.Combine(Entorno.Raiz, Documentos.Replace('\\', '/'), "Demanda.txt")).Length);
    }


    private static System.Text.Json.JsonElement Documento(int id) =>
        Entorno.Estado().GetProperty("documentos").EnumerateArray().Single(d => d.GetProperty("id").GetInt32() == id);

    [Fact]
    public void AbrirDocumento_TraeSuContenidoYUnoQueFallaNoDejaNadaAMedias()
    {
        // Opening Demanda.txt prints its content and leaves it hydrated on disk.
        var (codigo, salida) = Entorno.Explorer(Documentos + @"\Demanda.txt");
        string contenido = Documento(1).GetProperty("contenido").GetString()!;
        Assert.True(codigo == 0, salida);
        Assert.Contains(contenido, salida);
        Assert.Equal(contenido, File.ReadAllText(Entorno.Disco(Documentos + @"\Demanda.txt")));

        // This document's content cannot be fetched, so the explorer exits with 1 and the file
        // stays at 0 bytes.
        string danado = @"2. Procesos judiciales\2024003 Banco del Sur contra Ruiz\1. Documentos\Escrito dañado.pdf";
        Assert.Equal(1, Entorno.Explorer(danado).Codigo);
        Assert.Equal(0, new FileInfo(Entorno.Disco(danado)).Length);
    }

    [Fact]
    public void TrasSalirYVolverAConectar_UnPlaceholderSinAbrirSeHidrata()
    {
        // Both folders are populated before the folder-preserving cleanup, so after reconnecting
        // they already exist on disk.
        Abrir(Documentos + @"\Pruebas");
        Abrir(@"1. Mis documentos\Borradores");
        Entorno.Limpiar(conCarpeta: true);
        Entorno.Servidor(HttpMethod.Delete, "carpetas/11"); // "2024", borrada en la web mientras el programa no corría
        Program.Conectar().GetAwaiter().GetResult();

        // Poder.txt was listed but never opened, and it must still hydrate after reconnecting.
        var (codigo, salida) = Entorno.Explorer(Documentos + @"\Poder.txt");
        Assert.True(codigo == 0, salida);
        Assert.Equal(Documento(2).GetProperty("contenido").GetString(), File.ReadAllText(Entorno.Disco(Documentos + @"\Poder.txt")));
        // Una subcarpeta sin poblar: su madre, ya poblada, no se vuelve a pedir.
        Assert.Equal(new[] { "f Foto del lote.txt" }, Abrir(Documentos + @"\Pruebas\Fotografías"));
        // Una que el servidor ya no tiene no muestra lo de la raíz de su contenedor.
        Assert.Empty(Abrir(@"1. Mis documentos\Borradores\2024"));
    }

    [Fact]
    public void UnHijoQueNoSePuedeCrear_DejaLaCarpetaSinPoblarHastaQueSePueda()
    {
        // Un nombre más largo de lo que admite el disco: su placeholder no se puede crear.
        int id = Entorno.Servidor(HttpMethod.Post, "documentos", new { nombre = new string('x', 300) + ".txt", contenido = "x", carpetaId = 10 })
            .GetProperty("documento").GetProperty("id").GetInt32();
        Assert.True(Entorno.Esperar(() => Entorno.Log.Contains("Delta: 1 docs")), Entorno.Log);
        var (codigo, salida) = Entorno.Explorer(@"1. Mis documentos\Borradores");
        // Listing Borradores fails with exit 1 while a child cannot be created.
        Assert.True(codigo == 1, salida);

        // After the rename the child can be created, and the listing is polled until Corto.txt
        // appears.
        Entorno.Servidor(HttpMethod.Post, $"documentos/{id}/renombrar", new { nombre = "Corto.txt" });
        Assert.True(Entorno.Esperar(() => Entorno.Explorer(@"1. Mis documentos\Borradores").Salida.Contains("f Corto.txt")), Entorno.Log);
    }

    [Fact]
    public void UnExpedienteSinListaDeSecciones_MuestraSusDocumentos()
    {
        const string sinSecciones = @"2. Procesos judiciales\2024009 Sin secciones";
        // A case with an empty section list still shows a "1. Documentos" folder holding its
        // documents.
        Entorno.Servidor(HttpMethod.Post, "expedientes", new { radicado = 2024009, nombre = "Sin secciones", secciones = new string[0] });
        Entorno.Servidor(HttpMethod.Post, "documentos", new { nombre = "Oficio.txt", contenido = "hola", radicado = 2024009 });
        // Listing the parent makes the new case appear, so the test waits for its folder before
        // opening it.
        Abrir("2. Procesos judiciales");
        Assert.True(Entorno.Esperar(() => Directory.Exists(Entorno.Disco(sinSecciones))), Entorno.Log);
        Assert.Equal(new[] { "d 1. Documentos" }, Abrir(sinSecciones));
        Assert.Equal(new[] { "f Oficio.txt" }, Abrir(sinSecciones + @"\1. Documentos"));
    }

    [Fact]
    public void Borrar_SeVetaSalvoQueElProgramaLoAutorice()
    {
        Abrir(Documentos);
        // Every delete must exit with 1, print "vetado" and leave the entry on disk.
        foreach (string rel in new[] { Documentos + @"\Poder.txt", Documentos + @"\Pruebas", @"1. Mis documentos\Notas de Ana.txt", "1. Mis documentos", Expediente })
        {
            var (codigo, salida) = Entorno.Explorer("/delete", rel);
            Assert.True(codigo == 1 && salida.Contains("vetado"), rel + ": " + salida);
            Assert.True(File.Exists(Entorno.Disco(rel)) || Directory.Exists(Entorno.Disco(rel)), rel);
        }
        // Delta.AutorizarBorrado allows deleting that exact path, and then the explorer delete
        // succeeds.
        Delta.AutorizarBorrado(Documentos + @"\Pruebas");
        Assert.Equal(0, Entorno.Explorer("/delete", Documentos + @"\Pruebas").Codigo);
        Assert.False(Directory.Exists(Entorno.Disco(Documentos + @"\Pruebas")));
    }

    [Fact]
    public void RenombrarYMover_DentroDeUnAreaEscribibleLlegaAlServidor()
    {
        // Both folders are populated first so the moves below act on entries that exist on disk.
        Abrir(@"1. Mis documentos\Borradores");
        Abrir(Documentos + @"\Pruebas");
        Assert.Equal(0, Entorno.Explorer("/move", @"1. Mis documentos\Notas de Ana.txt", @"1. Mis documentos\Notas.txt").Codigo);
        Assert.Equal(0, Entorno.Explorer("/move", Documentos + @"\Poder.txt", Documentos + @"\Pruebas\Poder.txt").Codigo);
        Assert.Equal(0, Entorno.Explorer("/move", @"1. Mis documentos\Borradores", @"1. Mis documentos\Borradores viejos").Codigo);
        Assert.True(File.Exists(Entorno.Disco(@"1. Mis documentos\Notas.txt")));

        // The server must show document 20 renamed, document 2 in folder 1 (Pruebas) and a folder
        // named "Borradores viejos".
        Assert.True(Entorno.Esperar(() => Documento(20).GetProperty("nombre").GetString() == "Notas.txt"
            && Documento(2).GetProperty("carpetaId").ToString() == "1"
            && Entorno.Estado().GetProperty("carpetas").EnumerateArray().Any(c => c.GetProperty("nombre").GetString() == "Borradores viejos")), Entorno.Log);
    }

    [Fact]
    public void RenombrarYMover_SeVetaEnLaRaizLasCompartidasLasActuacionesYEntreContenedores()
    {
        string compartida = @"3. Carpetas compartidas\Plantillas del despacho";
        Abrir(compartida);
        Abrir(Expediente + @"\2. Actuaciones");
        Abrir(Documentos);
        // Vetoed cases: renaming an area at the root, renaming a shared file, moving a shared file
        // out, renaming an Actuaciones document, and moving a case document to the personal area
        // or to another case.
        var vetados = new[]
        {
            ("1. Mis documentos", "1. Mis cosas"),
            (compartida + @"\Índice.txt", compartida + @"\Indice.txt"),
            (compartida + @"\Índice.txt", @"1. Mis documentos\Índice.txt"),
            (Expediente + @"\2. Actuaciones\Auto admisorio.txt", Expediente + @"\2. Actuaciones\Auto.txt"),
            (Documentos + @"\Demanda.txt", @"1. Mis documentos\Demanda.txt"),
            (Documentos + @"\Demanda.txt", @"2. Procesos judiciales\2024002 Sucesión Pérez Londoño\1. Documentos\Demanda.txt"),
        };
        foreach (var (origen, destino) in vetados)
        {
            // Each move must fail with "vetado", and the source must still exist on disk.
            var (codigo, salida) = Entorno.Explorer("/move", origen, destino);
            Assert.True(codigo == 1 && salida.Contains("vetado"), $"{origen} → {destino}: {salida}");
            Assert.True(File.Exists(Entorno.Disco(origen)) || Directory.Exists(Entorno.Disco(origen)), origen);
        }
    }
}
