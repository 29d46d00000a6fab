/*
 * Checks that changes made inside the sync root reach the server through Escrituras: edits to
 * opened documents, new files, and folders that are created, renamed or moved. Each test connects
 * as Ana and reads the server's state back as JSON from its control endpoint, and each call
 * fetches fresh state. Fallo makes the next matching server request fail, which exercises the
 * fallback, no-retry and warning paths. Uploads run in the background, so every check polls with
 * Entorno.Esperar and passes the program log as its failure message.
 */
using System.Reflection;
using System.Text.Json;
using QuadeNia.Proveedor;

namespace QuadeNia.Tests;

/// <summary>Lo que se escribe en la sync root llega al servidor a través de Escrituras.</summary>
public class CopiaDeVueltaTests : IDisposable
{
    /// <summary>
    /// The path is relative to the sync root and uses backslashes; Entorno.Disco and
    /// Entorno.Explorer turn it into a disk path.
    /// </summary>
    private const string Documentos = @"2. Procesos judiciales\2024001 García contra Constructora Andina\1. Documentos";

    /// <summary>
    /// Conectar also waits for the first file reconciliation to finish, so the tree is settled
    /// before any test writes to it.
    /// </summary>
    public CopiaDeVueltaTests() => Entorno.Conectar();

    public void Dispose() => Entorno.Limpiar();


    private static IEnumerable<JsonElement> Todos(string tipo) => Entorno.Estado().GetProperty(tipo).EnumerateArray();

    /// <summary>
    /// The cast to a nullable type lets FirstOrDefault return null when no document has that name,
    /// instead of a default JsonElement.
    /// </summary>
    private static JsonElement? Documento(string nombre) =>
        Todos("documentos").Cast<JsonElement?>().FirstOrDefault(d => d!.Value.GetProperty("nombre").GetString() == nombre);

    /// <summary>
    /// Single throws unless exactly one document has that id.
    /// </summary>
    private static string Contenido(int id) =>
        Todos("documentos").Single(d => d.GetProperty("id").GetInt32() == id).GetProperty("contenido").GetString()!;

    /// <summary>
    /// The server fails once (veces = 1) the next request whose method and path prefix match,
    /// answering with that status and body.
    /// </summary>
    private static void Fallo(string metodo, string prefijo, int status, string cuerpo = "") =>
        Entorno.Servidor(HttpMethod.Post, "fallo", new { metodo, prefijo, status, cuerpo, veces = 1 });

    /// <summary>
    /// Counts occurrences from how much the text shrinks when they are removed, for example "a-b-b"
    /// with "b" gives (5 − 3) / 1 = 2. An empty fragment would divide by zero.
    /// </summary>
    private static int Veces(string texto, string trozo) => (texto.Length - texto.Replace(trozo, "").Length) / trozo.Length;

    /// <summary>Abre el documento en el Explorador y lo guarda con otro contenido, pasada la ventana que sigue a la hidratación.</summary>
    private static void Editar(string rel, string texto)
    {
        // Opening a file through the explorer hydrates it, and exit code 0 means the content
        // arrived.
        Assert.Equal(0, Entorno.Explorer(rel).Codigo);
        // Emptying Escrituras' private Hidratadas map ends that window, so the write below is
        // taken as a user edit.
        var hidratadas = (System.Collections.IDictionary)typeof(Escrituras).GetField("Hidratadas", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        hidratadas.Clear();
        File.WriteAllText(Entorno.Disco(rel), texto);
    }

    [Fact]
    public void Edicion_SubeLaNuevaVersionPorLaSubidaDirecta()
    {
        // Document 1 is Demanda.txt. The direct path starts an edit upload, PUTs the bytes to the
        // storage path and then confirms.
        Editar(Documentos + @"\Demanda.txt", "demanda corregida");
        Assert.True(Entorno.Esperar(() => Contenido(1) == "demanda corregida"), Entorno.Log);
        var peticiones = Entorno.Peticiones().ToList();
        Assert.Contains(peticiones, p => p.StartsWith("POST /api/drive/sync/subir/edicion/1/iniciar"));
        Assert.Contains(peticiones, p => p.StartsWith("PUT /_almacen/"));
        Assert.Contains(peticiones, p => p.Contains("/confirmar"));
    }

    [Fact]
    public void Edicion_Un404PuroVaPorWebdavUn422NoSeReintentaYOtroRechazoAvisa()
    {
        // A 404 with no body on starting the edit makes the program fall back to a WebDAV PUT for
        // document 2.
        Fallo("POST", "/api/drive/sync/subir/edicion", 404);
        Editar(Documentos + @"\Poder.txt", "poder nuevo");
        Assert.True(Entorno.Esperar(() => Contenido(2) == "poder nuevo"), Entorno.Log);
        Assert.Contains(Entorno.Peticiones(), p => p.StartsWith("PUT /api/drive/webdav/doc/2/"));

        Fallo("POST", "/api/drive/sync/subir/edicion", 404);
        // This time the WebDAV PUT for document 1 also fails, with 422 and a coded body.
        Fallo("PUT", "/api/drive/webdav/doc/1/", 422, "{\"code\":\"ARCHIVO_RECHAZADO\",\"message\":\"no\"}");
        Editar(Documentos + @"\Demanda.txt", "rechazada");
        Assert.True(Entorno.Esperar(() => Entorno.Log.Contains("422 ARCHIVO_RECHAZADO")), Entorno.Log);
        // The 4 s pause leaves room for any retry; a single log line and a single PUT show there
        // was none.
        Thread.Sleep(4000);
        Assert.Equal(1, Veces(Entorno.Log, "422 ARCHIVO_RECHAZADO"));
        Assert.Single(Entorno.Peticiones(), p => p.StartsWith("PUT /api/drive/webdav/doc/1/"));

        // A 403 with a message in its body is reported with that message, and document 20 keeps
        // its old content.
        Fallo("POST", "/api/drive/sync/subir/edicion", 403, "{\"code\":\"SOLO_LECTURA\",\"message\":\"Documento bloqueado\"}");
        Editar(@"1. Mis documentos\Notas de Ana.txt", "sin permiso");
        Assert.True(Entorno.Esperar(() => Entorno.Log.Contains("Aviso: No se pudo guardar en ELVINEX360: Notas de Ana.txt: Documento bloqueado")), Entorno.Log);
        Assert.NotEqual("sin permiso", Contenido(20));
        Assert.DoesNotContain("Edición subida: 1. Mis documentos", Entorno.Log);
    }

    [Fact]
    public void TrasSalirYVolverAConectar_UnaEdicionEnUnaSubcarpetaVaASuDocumento()
    {
        // The subfolder file is opened first. Limpiar(conCarpeta: true) then keeps the folder on
        // disk, as after an exit, and Program.Conectar reconnects to it.
        const string calendario = @"1. Mis documentos\Borradores\2024\Calendario.txt";
        Assert.Equal(0, Entorno.Explorer(calendario).Codigo);
        Entorno.Limpiar(conCarpeta: true);
        Program.Conectar().GetAwaiter().GetResult();
        // An unchanged document count afterwards shows that the edit updated document 22 and did
        // not create a new document.
        int documentos = Todos("documentos").Count();

        string texto = Contenido(22) + "\nUna línea más.";
        Editar(calendario, texto);
        Assert.True(Entorno.Esperar(() => Contenido(22) == texto), Entorno.Log);
        Assert.Equal(documentos, Todos("documentos").Count());
    }

    [Fact]
    public void ArchivoNuevo_SeSubeASuSitioSinTemporalesYUnRechazoAvisa()
    {
        // Both folders are opened first so they exist on disk before files are written into them.
        foreach (string carpeta in new[] { @"1. Mis documentos\Borradores", Documentos + @"\Pruebas" }) Assert.Equal(0, Entorno.Explorer(carpeta).Codigo);
        // Each new path maps to the case number and folder id it should get on the server, where
        // null means none. Borradores is folder 10, and Pruebas is folder 1 inside case 2024001.
        var nuevos = new Dictionary<string, (string? Radicado, string? Carpeta)>
        {
            [@"1. Mis documentos\Nuevo personal.txt"] = (null, null),
            [@"1. Mis documentos\Borradores\Nuevo en borradores.txt"] = (null, "10"),
            [Documentos + @"\Nuevo del caso.txt"] = ("2024001", null),
            [Documentos + @"\Pruebas\Nueva prueba.txt"] = ("2024001", "1"),
        };
        // Two more files follow, one with a ~$ prefix and one with a .tmp extension, and neither
        // may be uploaded.
        foreach (string rel in nuevos.Keys.Concat(new[] { @"1. Mis documentos\~$Nuevo.docx", Documentos + @"\Guardando.tmp" }))
            File.WriteAllText(Entorno.Disco(rel), "contenido de " + rel);

        // Waits until Arbol maps every path to a server document, which happens only after the
        // upload finishes.
        Assert.True(Entorno.Esperar(() => nuevos.Keys.All(r => Arbol.DocumentoDeRuta(r) != null)), Entorno.Log);
        foreach (var kv in nuevos)
        {
            var (rel, (radicado, carpeta)) = (kv.Key, kv.Value);
            var doc = Documento(Path.GetFileName(Entorno.Disco(rel)))!.Value;
            // An absent or null property prints as an empty string, which the pattern turns into
            // null so it can be compared.
            Assert.Equal(radicado, doc.GetProperty("radicado").ToString() is { Length: > 0 } r ? r : null);
            Assert.Equal(carpeta, doc.GetProperty("carpetaId").ToString() is { Length: > 0 } c ? c : null);
            Assert.Equal("contenido de " + rel, Contenido(doc.GetProperty("id").GetInt32()));
        }
        // A medio subir, uno de una subcarpeta está en la raíz de su contenedor: Delta no lo trae allí.
        Thread.Sleep(1000);
        Assert.DoesNotContain("Novedad del servidor materializada", Entorno.Log);
        Assert.Null(Documento("~$Nuevo.docx"));
        Assert.Null(Documento("Guardando.tmp"));

        // A 413 on starting a new-file upload produces a warning with the server's message and
        // creates no document.
        Fallo("POST", "/api/drive/sync/subir/iniciar", 413, "{\"code\":\"DEMASIADO_GRANDE\",\"message\":\"Archivo muy grande\"}");
        File.WriteAllText(Entorno.Disco(@"1. Mis documentos\Grande.txt"), "grande");
        Assert.True(Entorno.Esperar(() => Entorno.Log.Contains("Aviso: No se pudo subir a ELVINEX360: Grande.txt: Archivo muy grande")), Entorno.Log);
        Assert.Null(Documento("Grande.txt"));
    }

    [Fact]
    public void CarpetaNueva_SeCreaSeRenombraYSeMueveEnElServidorYUn409Avisa()
    {
        // Pruebas is opened first so that Peritaje can be created inside it.
        Assert.Equal(0, Entorno.Explorer(Documentos + @"\Pruebas").Codigo);
        Directory.CreateDirectory(Entorno.Disco(@"1. Mis documentos\Casos"));
        Directory.CreateDirectory(Entorno.Disco(Documentos + @"\Pruebas\Peritaje"));
        JsonElement? Carpeta(string nombre) => Todos("carpetas").Cast<JsonElement?>().FirstOrDefault(c => c!.Value.GetProperty("nombre").GetString() == nombre);
        // Hasta que el programa las indexa con el id que le dio el servidor, un movimiento no se reconoce como tal.
        Assert.True(Entorno.Esperar(() => Arbol.CarpetaDeRuta(@"1. Mis documentos\Casos") != null
            && Arbol.CarpetaDeRuta(Documentos + @"\Pruebas\Peritaje") != null), Entorno.Log);
        // A folder at the root of the personal area gets an empty parentId. Peritaje gets Pruebas
        // (id 1) as its parent and takes the case number of its case.
        Assert.Equal("", Carpeta("Casos")!.Value.GetProperty("parentId").ToString());
        Assert.Equal("1", Carpeta("Peritaje")!.Value.GetProperty("parentId").ToString());
        Assert.Equal("2024001", Carpeta("Peritaje")!.Value.GetProperty("radicado").ToString());

        // The explorer's move within the same parent acts as a rename.
        Assert.Equal(0, Entorno.Explorer("/move", @"1. Mis documentos\Casos", @"1. Mis documentos\Casos 2025").Codigo);
        Assert.True(Entorno.Esperar(() => Carpeta("Casos 2025") != null), Entorno.Log);
        // Moving Peritaje up to the section root leaves it with an empty parentId.
        Assert.Equal(0, Entorno.Explorer("/move", Documentos + @"\Pruebas\Peritaje", Documentos + @"\Peritaje").Codigo);
        Assert.True(Entorno.Esperar(() => Carpeta("Peritaje")!.Value.GetProperty("parentId").ToString() == ""
            && Arbol.CarpetaDeRuta(Documentos + @"\Peritaje") != null), Entorno.Log);

        // The 409 targets the next folder call, which is the move back. The warning uses the
        // program's own wording, and the folder stays where it was.
        Fallo("POST", "/api/drive/sync/carpeta/", 409, "{\"code\":\"NOMBRE_OCUPADO\",\"message\":\"Ya existe\"}");
        Assert.Equal(0, Entorno.Explorer("/move", Documentos + @"\Peritaje", Documentos + @"\Pruebas\Peritaje").Codigo);
        Assert.True(Entorno.Esperar(() => Entorno.Log.Contains("Aviso: No se pudo mover en ELVINEX360: Ya hay una carpeta «Peritaje» en ese lugar.")), Entorno.Log);
        Assert.Equal("", Carpeta("Peritaje")!.Value.GetProperty("parentId").ToString());
    }
}
