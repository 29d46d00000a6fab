// Stand-in de Windows.Security.Cryptography (WinRT) para Mono: no es la API real de Windows.
using System.Text;

namespace Windows.Security.Cryptography;

public enum BinaryStringEncoding { Utf8 = 0 }

public static class CryptographicBuffer
{
    public static byte[] ConvertStringToBinary(string valor, BinaryStringEncoding codificacion) => Encoding.UTF8.GetBytes(valor);
}
