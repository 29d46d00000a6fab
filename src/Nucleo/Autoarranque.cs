using Microsoft.Win32;
using QuadeNia.Proveedor;

namespace QuadeNia.Nucleo;

/// <summary>
/// Que el sondeo siga vivo cuando nadie ha abierto una app de Elvinex.
///
/// La bandeja existe para recibir el despertador y atenderlo aunque el motor de nube no
/// se haya abierto. Necesita, por tanto, no depender de que la app se haya arrancado a
/// mano últimamente.
///
/// Solo en Windows y con la clave de Run, que es por usuario y no pide privilegios.
/// </summary>
public static class Autoarranque
{
    /// <summary>
    /// A CurrentUser key, so it affects only the current user.
    /// </summary>
    private const string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Valor = "QuadeNia";

    /// <summary>Apunta Run al ejecutable de esta copia. Mejor esfuerzo: nunca lanza.</summary>
    public static void Registrar()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // ProcessPath can be null or empty, and then there is nothing to point Run at.
            if (string.IsNullOrEmpty(exe)) return;
            using var clave = Registry.CurrentUser.CreateSubKey(ClaveRun, true);
            // The quotes keep a path with spaces as a single command rather than splitting it into
            // arguments.
            clave?.SetValue(Valor, $"\"{exe}\"", RegistryValueKind.String);
            Registro.Info($"Autoarranque registrado: {exe}");
        }
        catch (Exception ex)
        {
            Registro.Error($"Autoarranque no registrado (mejor esfuerzo): {ex.Message}");
        }
    }

    /// <summary>Quita la entrada al salir del motor de nube. Mejor esfuerzo.</summary>
    public static void Quitar()
    {
        try
        {
            using var clave = Registry.CurrentUser.OpenSubKey(ClaveRun, true);
            // Removing an entry that was never registered is silent.
            clave?.DeleteValue(Valor, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Registro.Error($"Autoarranque no quitado (mejor esfuerzo): {ex.Message}");
        }
    }
}
