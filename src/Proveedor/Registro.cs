/*
 * Appends timestamped INFO or ERROR lines to a log file under local app data, and swallows every
 * failure so that logging never throws to its callers.
 */
namespace QuadeNia.Proveedor;

/// <summary>
/// Bitácora de texto para depurar en campo. Escribe en %LOCALAPPDATA%\QuadeNia\quadenia.log.
/// </summary>
public static class Registro
{
    private static readonly string Ruta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuadeNia", "quadenia.log");

    public static void Info(string m) => Escribir("INFO", m);

    public static void Error(string m) => Escribir("ERROR", m);

    private static void Escribir(string nivel, string m)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
            // Locking on the static path string stops concurrent writes from this process from
            // interleaving.
            lock (Ruta) File.AppendAllText(Ruta,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{nivel}] {m}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
