using System.Diagnostics;
using System.Reflection;
using QuadeNia.Nucleo;
using QuadeNia.Proveedor;

namespace QuadeNia.Tests;

/// <summary>
/// Lo que cambia en el servidor (por su /_control) con el programa conectado llega al disco sin gesto del usuario:
/// Delta, el Despertador y ExpedientesLocales, unidos como los une Program.Conectar.
/// </summary>
public class CambiosDelServidorTests : IDisposable
{
    private const string Judiciales = "2. Procesos judiciales";
    private const string Documentos = Judiciales + @"\2024001 García contra Constructora Andina\1. Documentos";
    private const string MisDocs = "1. Mis documentos";

    public void Dispose() => Entorno.Limpiar();

    private static bool Hay(string rel) => File.Exists(Entorno.Disco(rel)) || Directory.Exists(Entorno.Disco(rel));
    private static void Esperar(Func<bool> condicion, int ms = 15000) => Assert.True(Entorno.Esperar(condicion, ms), Entorno.Log);
    private static System.Text.Json.JsonElement Post(string ruta, object? cuerpo = null) => Entorno.Servidor(HttpMethod.Post, ruta, cuerpo);
    private static void Borrar(string ruta) => Entorno.Servidor(HttpMethod.Delete, ruta);

    private static void Abrir(string rel)
    {
        var (codigo, salida) = Entorno.Explorer(rel);
        Assert.True(codigo == 0, rel + ": " + salida);
    }

    /// <summary>Un documento nuevo en Mis documentos (un cambio cualquiera que despierta a Delta); devuelve su id.</summary>
    private static int Novedad(string nombre, string correo = Entorno.Ana) =>
        Post("documentos", new { nombre, contenido = "x", usuario = correo }).GetProperty("documento").GetProperty("id").GetInt32();

    /// <summary>Deja una marca en las peticiones del servidor; <see cref="Tras"/> da las que llegaron después.</summary>
    private static string Marcar()
    {
        // A fresh GUID appears in no earlier request, so the request that carries it is the only
        // match in Tras.
        string marca = Guid.NewGuid().ToString("N");
        Entorno.Servidor(HttpMethod.Get, "estado?marca=" + marca);
        return marca;
    }

    private static List<string> Tras(string marca)
    {
        var todas = Entorno.Peticiones().ToList();
        // FindLastIndex gives -1 when the mark is not in the list, so the +1 then returns every
        // request and not an empty list.
        return todas.Skip(todas.FindLastIndex(p => p.Contains(marca)) + 1).ToList();
    }

    [Fact]
    public void Documentos_EditadoNuevoBorradoYMovidoEnElServidorLleganAlDisco()
    {
        Entorno.Conectar();
        Abrir(Documentos + @"\Pruebas");
        Abrir(MisDocs);
        Abrir(Documentos + @"\Demanda.txt");
        Abrir(MisDocs + @"\Notas de Ana.txt");
        var reloj = Stopwatch.StartNew();
        string demanda = File.ReadAllText(Entorno.Disco(Documentos + @"\Demanda.txt")), notas = File.ReadAllText(Entorno.Disco(MisDocs + @"\Notas de Ana.txt"));

        // Lo recién hidratado (15 s) o poblado (10 s) es trabajo local en vuelo: su refresco se pospone.
        Entorno.Servidor(HttpMethod.Put, "documentos/1/contenido", new { contenido = "Demanda, versión 2" });
        var oficio = Post("documentos", new { nombre = "Oficio.txt", contenido = "hola", radicado = 2024001, seccion = "documentos" })
            .GetProperty("documento").GetProperty("id");
        Esperar(() => Hay(Documentos + @"\Oficio.txt") && Entorno.Log.Contains("refresco pospuesto (trabajo local en vuelo): " + Documentos + @"\Demanda.txt"));
        Borrar("documentos/" + oficio);
        Esperar(() => !Hay(Documentos + @"\Oficio.txt"));
        Assert.Equal(demanda, File.ReadAllText(Entorno.Disco(Documentos + @"\Demanda.txt")));

        // Pasadas esas ventanas, el ciclo siguiente reintenta el refresco pospuesto y mueve lo movido.
        var resto = TimeSpan.FromSeconds(16) - reloj.Elapsed;
        if (resto > TimeSpan.Zero) Thread.Sleep(resto);
        Entorno.Servidor(HttpMethod.Put, "documentos/3/contenido", new { contenido = "Testimonio, versión 2" });
        Post("documentos/2/mover", new { carpetaId = 1 });
        Post("documentos/20/mover", new { radicado = 2024001, seccion = "documentos" });   // cambia de contenedor
        Esperar(() => File.ReadAllText(Entorno.Disco(Documentos + @"\Demanda.txt")) == "Demanda, versión 2"
            && Arbol.DocumentoDeRuta(Documentos + @"\Pruebas\Testimonio.txt")?.Version == 2   // sin hidratar (bajo Mono también lo reescribe)
            && Hay(Documentos + @"\Pruebas\Poder.txt") && !Hay(Documentos + @"\Poder.txt")
            && Hay(Documentos + @"\Notas de Ana.txt") && !Hay(MisDocs + @"\Notas de Ana.txt"));
        // Single() also checks that exactly one recovered copy exists, and that it holds the
        // content read before the move.
        Assert.Equal(notas, File.ReadAllText(Directory.GetFiles(ExpedientesLocales.CarpetaRecuperados, "Notas de Ana.txt", SearchOption.AllDirectories).Single()));
        Assert.Contains("Aviso: QuadeNia: Un documento cambió de sitio", Entorno.Log);
    }

    [Fact]
    public void Carpetas_RenombradaMovidaBorradaYCreadaEnElServidorSeReflejan()
    {
        const string Sucesion = Judiciales + @"\2024002 Sucesión Pérez Londoño\1. Documentos";
        Entorno.Conectar();
        Abrir(Documentos + @"\Pruebas\Fotografías");
        Abrir(Sucesion);
        Post("carpetas/1/renombrar", new { nombre = "Pericias" });
        Post("carpetas/2/mover", new { parentId = (int?)null, radicado = 2024001 });
        Borrar("carpetas/3");
        Post("carpetas", new { nombre = "Peritajes", radicado = 2024001, parentId = 1 });
        Esperar(() => Hay(Documentos + @"\Pericias\Testimonio.txt") && !Hay(Documentos + @"\Pruebas")
            && Hay(Documentos + @"\Fotografías\Foto del lote.txt") && !Hay(Sucesion + @"\Contratos")
            && Hay(Documentos + @"\Pericias\Peritajes"));
    }

    /// <summary>
    /// La raíz de compartidas se sondea cada 5 minutos y la sonda al conectar cuenta: tras cambiar el servidor se olvida
    /// la última sonda y otra novedad despierta a Delta (un ciclo en curso que sondee antes ya ve el cambio).
    /// </summary>
    private static void Sondear(string novedad)
    {
        // The private field is looked up by its name as a string. If it is renamed, GetField gives
        // null and the `!` makes this line throw.
        typeof(Delta).GetField("_ultimaSondaRaiz", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
        Novedad(novedad, Entorno.Beto);
    }

    [Fact]
    public void Compartidas_LaRaizVieneConLaPrimeraSeVaConLaUltimaYLoBorradoEnZonaVetadaRevive()
    {
        const string Raiz = "3. Carpetas compartidas", Indice = Raiz + @"\Plantillas del despacho\Índice.txt";
        Entorno.Conectar(Entorno.Beto, Entorno.ClaveBeto);
        Assert.False(Hay(Raiz));
        Post("compartidas", new { nombre = "Plantillas del despacho", usuario = Entorno.Beto });
        Sondear("Uno.txt");
        Esperar(() => Hay(Raiz));

        Abrir(Raiz + @"\Plantillas del despacho");
        // The file is deleted straight on disk, so the provider is not told. The next cycle has to
        // bring it back on its own.
        File.Delete(Entorno.Disco(Indice));   // a mano, sin pasar por el proveedor
        Novedad("Dos.txt", Entorno.Beto);
        Esperar(() => Hay(Indice) && new FileInfo(Entorno.Disco(Indice)).IsReadOnly);

        // Con algo que no puso el Drive, la raíz se queda; sin ello, se va.
        File.WriteAllText(Entorno.Disco(Raiz + @"\Mío.txt"), "mío");
        Post("compartidas/1/quitar", new { usuario = Entorno.Beto });
        Sondear("Tres.txt");
        Esperar(() => Entorno.Log.Contains("contiene archivos que no puso el Drive"));
        Assert.True(Hay(Indice));
        File.Delete(Entorno.Disco(Raiz + @"\Mío.txt"));
        Sondear("Cuatro.txt");
        Esperar(() => !Hay(Raiz));
    }

    [Fact]
    public void Despertador_UnCambioDespiertaADeltaSinEsperarSuReloj()
    {
        Entorno.Conectar();
        // The check at the end only shows the Despertador worked if the whole round ends before
        // that first tick.
        var desdeConexion = Stopwatch.StartNew();   // el reloj de Delta da su primer tick a los 10 s
        string secuencia = Entorno.Estado().GetProperty("secuencia").ToString();
        // This waits until a long poll is parked at the current sequence, so the new document has
        // to wake that request. It is not picked up by a request that starts later.
        Esperar(() => Entorno.Peticiones().Any(p => p.Contains("sync/esperar?desde=" + secuencia)));
        int urgente = Novedad("Urgente.txt");
        Esperar(() => Hay(MisDocs + @"\Urgente.txt"), 3000);
        Borrar("documentos/" + urgente);
        Esperar(() => !Hay(MisDocs + @"\Urgente.txt"), 3000);
        // A limit of 9 s leaves 1 s of margin below the 10 s tick.
        Assert.True(desdeConexion.Elapsed < TimeSpan.FromSeconds(9), desdeConexion.Elapsed.ToString());
    }

    /// <summary>Suma de <paramref name="clave"/> en los informes X-QuadeNia-Reconciliado que el servidor recibió desde el n.º <paramref name="desde"/>.</summary>
    private static int Informado(int desde, string clave) => Entorno.Estado().GetProperty("reconciliados").EnumerateArray().Skip(desde)
        .Sum(r => r.GetString()!.Split(';').Where(p => p.StartsWith(clave + "=")).Sum(p => int.Parse(p.Substring(clave.Length + 1))));

    [Fact]
    public void Expedientes_AltasRenombresYBajasDelServidorSeReconcilianYSeInforman()
    {
        const string Banco = Judiciales + @"\2024003 Banco del Sur contra Ruiz";
        Entorno.Conectar();
        Esperar(() => Hay(Banco) && Sesion.HuellaExpedientes("elvinex") != null && Sesion.HuellaExpedientes("reclamacion") != null);
        Novedad("Antes.txt");   // su llamada a cambios se lleva el informe de la reconciliación al conectar (y lo que quedara)
        Esperar(() => Hay(MisDocs + @"\Antes.txt"));
        // This is counted after the report from connecting has arrived, so later sums only see the
        // reconciliation below.
        int informes = Entorno.Estado().GetProperty("reconciliados").GetArrayLength();
        File.WriteAllText(Entorno.Disco(Banco + @"\Apuntes.txt"), "solo en este equipo");
        Post("expedientes", new { radicado = 2024009, nombre = "Nuevo", sistema = "elvinex" });
        Post("expedientes/2024002/renombrar", new { nombre = "Sucesión Pérez" });
        Borrar("expedientes/2024003");
        // El aviso sale justo después de retirar la carpeta.
        Esperar(() => Hay(Judiciales + @"\2024009 Nuevo") && Hay(Judiciales + @"\2024002 Sucesión Pérez") && !Hay(Banco)
            && Entorno.Log.Contains("Aviso: QuadeNia: Un proceso ya no está en tu Drive. 1 archivo(s)"));
        Assert.Equal("solo en este equipo", File.ReadAllText(
            Directory.GetFiles(ExpedientesLocales.CarpetaRecuperados, "Apuntes.txt", SearchOption.AllDirectories).Single()));

        // El siguiente cambios lleva el informe; con la huella al día no se pide la lista.
        string marca = Marcar();
        Novedad("Tras reconciliar.txt");
        Esperar(() => Hay(MisDocs + @"\Tras reconciliar.txt")
            && Informado(informes, "altas") == 1 && Informado(informes, "renombres") == 1 && Informado(informes, "bajas") == 1);
        Assert.DoesNotContain(Tras(marca), p => p.Contains("sync/arbol?sistema="));

        // Más de 20 bajas que son más de la mitad se difieren. Mientras se quitan, cambios falla: llegan en un lote.
        var lote = Enumerable.Range(2024101, 21).ToArray();
        foreach (int r in lote) Post("expedientes", new { radicado = r, nombre = "Masivo", sistema = "elvinex" });
        Esperar(() => lote.All(r => Hay($@"{Judiciales}\{r} Masivo")));
        // With 1000 uses, the fault does not run out while the 21 deletions are made. Every
        // cambios call fails until the fault is removed, so the deletions arrive together.
        Post("fallo", new { metodo = "GET", prefijo = "/api/drive/sync/cambios", status = 503, cuerpo = "", veces = 1000 });
        foreach (int r in lote) Borrar("expedientes/" + r);
        Borrar("fallo");
        Novedad("Tras el lote.txt");
        Esperar(() => Entorno.Log.Contains("Expedientes 'elvinex': 21 bajas diferidas"));
        // These deletions were deferred, so every folder of the batch is still on disk.
        Assert.True(lote.All(r => Hay($@"{Judiciales}\{r} Masivo")));
    }

    [Fact]
    public void Listado_LlenaElArbolAlArrancarYSinElSeSiguePorExpediente()
    {
        Entorno.Conectar();
        Esperar(() => Arbol.Listado.Completo);   // 3 expedientes por página; lo personal va en la primera
        // Comparing one tuple shows all three values when the assertion fails.
        Assert.Equal((2, 5, 18), (Arbol.Listado.LlamadasDelUltimoListado, Arbol.Listado.Expedientes, Arbol.Listado.Documentos));
        string marca = Marcar();
        Abrir(Documentos + @"\Pruebas");
        Assert.DoesNotContain(Tras(marca), p => p.Contains("sync/arbol/"));

        // Un servidor sin listado (404): el fallo se pone tras reiniciar el servidor y antes de conectar.
        Entorno.Preparar();
        // With one use, only the first listado call gets the 404.
        Post("fallo", new { metodo = "GET", prefijo = "/api/drive/sync/listado", status = 404, cuerpo = "", veces = 1 });
        Sesion.Guardar(Entorno.Despacho, Entorno.Ana, Entorno.ClaveAna);
        Program.Conectar().GetAwaiter().GetResult();
        Esperar(() => Arbol.Listado.ListadoNoDisponible);
        marca = Marcar();
        Abrir(Documentos);
        Assert.Contains("GET /api/drive/sync/arbol/2024001", Tras(marca));
        Assert.True(Hay(Documentos + @"\Demanda.txt"));
    }
}
