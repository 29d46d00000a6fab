using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using QuadeNia.Nucleo;
using QuadeNia.Proveedor;

namespace QuadeNia.Tests;

/// <summary>
/// El programa contra el servidor stand-in (lo arranca ./probar): la sesión sembrada con su dominio, su control
/// (/_control) y el Explorador stand-in. Todo vive bajo el HOME temporal de las pruebas.
/// </summary>
internal static class Entorno
{
    public const string Despacho = "demo";
    public const string Ana = "ana@demo.test", ClaveAna = "fd-ana11-aaaaa-bbbbb-ccccc";
    public const string Beto = "beto@demo.test", ClaveBeto = "fd-beto2-aaaaa-bbbbb-ccccc";
    public const string Carla = "carla@demo.test", ClaveCarla = "fd-carla-aaaaa-bbbbb-ccccc";

    /// <summary>
    /// Defaults to 8443 unless SERVIDOR_PUERTO is set. The session file written by Preparar uses
    /// the same port.
    /// </summary>
    private static readonly string Puerto = Environment.GetEnvironmentVariable("SERVIDOR_PUERTO") ?? "8443";
    private static readonly HttpClient Control = new() { BaseAddress = new Uri($"https://{Despacho}.elvinex.test:{Puerto}/_control/") };

    public static string CarpetaDatos => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadeNia");
    public static string RutaSesion => Path.Combine(CarpetaDatos, "sesion.json");
    public static string Log => File.Exists(Path.Combine(CarpetaDatos, "quadenia.log")) ? File.ReadAllText(Path.Combine(CarpetaDatos, "quadenia.log")) : "";
    public static string Raiz => SyncRoot.RutaLocal;

    /// <summary>La ruta en el disco de una ruta relativa a la sync root (con \).</summary>
    public static string Disco(string rel) => Path.Combine(Raiz, rel.Replace('\\', '/'));

    /// <summary>Sin conexión ni carpeta, el servidor como en la semilla y la sesión apuntando a él, sin credenciales.</summary>
    public static void Preparar()
    {
        Limpiar();
        Servidor(HttpMethod.Post, "reiniciar");
        Directory.CreateDirectory(CarpetaDatos);
        // Only the base domain is written, with no email or password, so each test starts
        // unauthenticated.
        File.WriteAllText(RutaSesion, $"{{\"DominioBase\":\"elvinex.test:{Puerto}\"}}");
        // File.Delete does not throw when the log is absent, and each test then reads only its own
        // log.
        File.Delete(Path.Combine(CarpetaDatos, "quadenia.log"));
        // La sesión se sirve de memoria: se olvida para que se relea del archivo.
        object almacen = typeof(Sesion).GetField("Almacen", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        almacen.GetType().GetField("_actual", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(almacen, null);
    }

    /// <summary>Preparar y conectar como lo hace el programa tras el asistente.</summary>
    public static void Conectar(string correo = Ana, string clave = ClaveAna)
    {
        Preparar();
        Sesion.Guardar(Despacho, correo, clave);
        Program.Conectar().GetAwaiter().GetResult();
        // La primera reconciliación de expedientes, que el despertador lanza en seguida, termina antes de tocar el árbol.
        Assert.True(Esperar(() => new[] { Sistema.Elvinex, Sistema.Reclamacion }
            .Where(s => Directory.Exists(Path.Combine(Raiz, s.NombreCarpeta()))).All(s => Sesion.HuellaExpedientes(s.Slug()) != null)), Log);
    }

    /// <summary>Lo que queda tras Program.Salir en un proceso nuevo; sin <paramref name="conCarpeta"/>, también sin la sync root.</summary>
    public static void Limpiar(bool conCarpeta = false)
    {
        // Program.Salir y el fin de su proceso (que corta la conexión), sin Application.Exit: su WM_QUIT se quedaría en la cola de la interfaz.
        if (SyncRoot.Conectado)
        {
            Autoarranque.Quitar();
            SyncRoot.Desconectar();
        }
        foreach (string nombre in new[] { "_despertador", "_delta", "_escrituras" })
        {
            var campo = typeof(Program).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Static)!;
            // A field the program already disposed may throw here. The error is ignored and the
            // field is nulled either way so the next test starts without it.
            try { (campo.GetValue(null) as IDisposable)?.Dispose(); } catch (ObjectDisposedException) { }
            campo.SetValue(null, null);
        }
        Arbol.Limpiar();
        // Los hijos que el proveedor creó él mismo esperan el próximo FETCH de su carpeta: en un proceso nuevo no hay ninguno.
        ((System.Collections.IDictionary)typeof(Operaciones).GetField("Propios", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        // Without conCarpeta the sync root folder is removed as well.
        if (!conCarpeta && Directory.Exists(Raiz))
        {
            // Attributes are reset first because a recursive Directory.Delete fails on read-only
            // files.
            foreach (var f in Directory.EnumerateFiles(Raiz, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(Raiz, true);
        }
    }

    /// <summary>Una llamada al control del servidor stand-in; devuelve su JSON.</summary>
    public static JsonElement Servidor(HttpMethod metodo, string ruta, object? cuerpo = null)
    {
        var req = new HttpRequestMessage(metodo, ruta);
        if (cuerpo != null) req.Content = new StringContent(JsonSerializer.Serialize(cuerpo), Encoding.UTF8, "application/json");
        using var resp = Control.SendAsync(req).GetAwaiter().GetResult();
        string texto = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        Assert.True(resp.IsSuccessStatusCode, $"{metodo} {ruta}: {(int)resp.StatusCode} {texto}");
        // An empty body yields a default JsonElement, so endpoints that return nothing can still
        // be called.
        return texto.Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(texto);
    }

    public static JsonElement Estado() => Servidor(HttpMethod.Get, "estado");

    /// <summary>Peticiones que el servidor recibió ("MÉTODO ruta").</summary>
    public static IEnumerable<string> Peticiones() => Estado().GetProperty("peticiones").EnumerateArray().Select(p => p.ToString());

    /// <summary>El Explorador stand-in sobre una ruta relativa a la sync root (o con su opción delante).</summary>
    public static (int Codigo, string Salida) Explorer(params string[] args)
    {
        var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Arguments starting with "/" pass through as options. The rest become quoted full paths
        // under the root with / separators, since names contain spaces.
        foreach (string a in args) psi.Arguments += " \"" + (a.StartsWith("/") ? a : Path.Combine(Raiz, a.Replace('\\', '/'))) + "\"";
        using var p = Process.Start(psi)!;
        string salida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, salida);
    }

    /// <summary>
    /// Polls every 100 ms and returns true as soon as the condition holds, or false once more than
    /// ms (15 s by default) have passed. The condition is always checked at least once.
    /// </summary>
    public static bool Esperar(Func<bool> condicion, int ms = 15000)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condicion())
        {
            if (DateTime.UtcNow > fin) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
