using System.Security.Cryptography;
using System.Text;

namespace QuadeNia.Nucleo;

public static class HuellaExpedientes
{
    public const int Algoritmo = 1;

    // Huella de contenido de la lista: los 32 primeros hex del SHA-256 de radicado,
    // sistema y nombre, ordenados por radicado.
    public static string De(IEnumerable<ExpedienteSync> expedientes)
    {
        string texto = string.Join('\n', expedientes
            .OrderBy(e => e.Radicado)
            .Select(e => $"{e.Radicado}\t{(e.Sistema ?? "elvinex").ToLowerInvariant()}\t{e.Nombre}"));
        // 32 hex characters are the first 16 bytes of the digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto))).ToLowerInvariant().Substring(0, 32);
    }
}
