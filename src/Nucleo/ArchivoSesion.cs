using System.Text;

namespace QuadeNia.Nucleo;

/// <summary>
/// La sesión no pudo guardarse: otro proceso tenía el archivo cogido y se acabaron los
/// reintentos. Las apps escritorio son varias a la vez y comparten ese archivo, así que el
/// fallo es ocasional; el mensaje le dice a la persona que basta con esperar.
/// </summary>
public sealed class SesionOcupadaException : IOException
{
    public const string MensajeParaLaPersona =
        "QuadeNia no pudo guardar la conexión porque otro programa tenía ocupado su " +
        "archivo de sesión. Espera unos segundos y vuelve a activarlo.";

    public SesionOcupadaException(Exception causa) : base(MensajeParaLaPersona, causa)
    {
    }
}

/// <summary>
/// Lectura y escritura del archivo de sesión con reintentos y con cerrojo entre hilos.
///
/// Varias apps escritorio de Elvinex comparten el archivo. Un bloqueo temporal no justifica
/// que el programa deje de funcionar hasta que alguien lo reanime: la escritura se reintenta
/// dentro de un plazo acotado y el archivo se lee con lectura y escritura compartidas.
/// </summary>
public static class ArchivoSesion
{
    /// <summary>Intentos antes de rendirse.</summary>
    public const int Intentos = 5;

    /// <summary>Espera entre intentos. La prueba la acorta en lugar de tocarla en producción.</summary>
    public static TimeSpan Espera { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// El fallo es un archivo cogido por otro proceso, no otra cosa (permisos, disco lleno),
    /// que reintentar no arregla. Fuera de Windows un archivo cogido se reporta como
    /// <c>EWOULDBLOCK</c>.
    /// </summary>
    public static bool EsBloqueo(Exception ex) =>
        ex is IOException io &&
        ((io.HResult & 0xFFFF) is 32 or 33 || (!OperatingSystem.IsWindows() && io.HResult == 11 /*EWOULDBLOCK*/));

    /// <summary>
    /// Reintenta la operación mientras falle por bloqueo. El archivo pueden escribirlo
    /// varios procesos de Elvinex a la vez, así que un fallo puntual de acceso no obliga a
    /// reabrir la app.
    /// </summary>
    public static T ConReintentos<T>(Func<T> operacion)
    {
        // The loop has no exit condition of its own. It ends either by returning a result or by
        // throwing on attempt number Intentos. With 5 attempts and 200 ms between them, the
        // operation sleeps at most four times, about 800 ms, before giving up.
        for (int intento = 1; ; intento++)
        {
            try { return operacion(); }
            // Un UnauthorizedAccessException también puede ser un archivo cogido por otro proceso.
            catch (Exception ex) when (EsBloqueo(ex) || ex is UnauthorizedAccessException)
            {
                // Any exception that isn't a lock bypasses this filter and propagates on the first
                // attempt. The last lock failure travels as the inner exception.
                if (intento >= Intentos) throw new SesionOcupadaException(ex);
                Thread.Sleep(Espera);
            }
        }
    }

    // Serializa los intentos dentro del proceso.
    private static readonly object Candado = new();

    /// <summary>
    /// ConReintentos con archivo tomado en lectura y escritura compartidas.
    /// </summary>
    public static string? Leer(string ruta)
    {
        lock (Candado)
        {
            return ConReintentos(() =>
            {
                // A missing file yields null rather than an error. Because the check runs inside
                // each attempt, a file deleted between retries also ends in null.
                if (!File.Exists(ruta)) return null;
                // Sharing read, write and delete keeps this reader from blocking other processes
                // that rewrite or replace the file meanwhile.
                using var fs = new FileStream(ruta, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs, Encoding.UTF8);
                return reader.ReadToEnd();
            });
        }
    }

    /// <summary>
    /// Escribe en un archivo temporal propio y lo deja en su sitio con un salto, para que ningún
    /// lector vea la sesión a medio escribir. El temporal desaparece también si la escritura
    /// termina en excepción.
    /// </summary>
    public static void Escribir(string ruta, string contenido)
    {
        lock (Candado)
        {
            var dir = Path.GetDirectoryName(ruta) ?? ".";
            Directory.CreateDirectory(dir);
            // The temporary file sits in the same directory so the move never leaves the
            // destination's volume. The process id in its name keeps processes from colliding.
            // Threads of this process are already serialized by Candado.
            string temporal = Path.Combine(dir, $"{Path.GetFileName(ruta)}.{Environment.ProcessId}.tmp");
            try
            {
                // Written without a BOM. Leer's UTF-8 reader accepts either form.
                ConReintentos(() => { File.WriteAllText(temporal, contenido, new UTF8Encoding(false)); return true; });
                // The move has its own retries, so a lock on the destination doesn't cause the
                // content to be written again.
                ConReintentos(() => { File.Move(temporal, ruta, overwrite: true); return true; });
            }
            finally
            {
                // Si se llega aquí con el temporal aún en su sitio es que la escritura falló:
                // no se deja residuo en el equipo de cada persona.
                try { if (File.Exists(temporal)) File.Delete(temporal); } catch { }
            }
        }
    }

    /// <summary>Borrado con los mismos reintentos.</summary>
    public static void Borrar(string ruta)
    {
        lock (Candado)
        {
            // Deleting an absent file is a no-op; only locks are retried.
            ConReintentos<bool>(() => { if (File.Exists(ruta)) File.Delete(ruta); return true; });
        }
    }
}
