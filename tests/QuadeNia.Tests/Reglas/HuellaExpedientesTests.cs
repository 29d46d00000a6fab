/*
 * Checks that HuellaExpedientes.De is the first 32 lowercase hex characters of a SHA-256 over
 * tab-joined lines of radicado, lowercased system and name, joined by newlines, and that input
 * order does not matter.
 */
using System.Security.Cryptography;
using System.Text;
using QuadeNia.Nucleo;

namespace QuadeNia.Tests.Reglas;

public class HuellaExpedientesTests
{
    [Fact]
    public void De_EsElSha256DeLasLineasOrdenadasYNoDependeDelOrden()
    {
        var a = new ExpedienteSync { Radicado = 12, Nombre = "Dos", Sistema = "Reclamacion" };
        var b = new ExpedienteSync { Radicado = 7, Nombre = "Uno Ñ" }; // sin sistema: elvinex

        // 7 comes before 12, so lines are ordered by radicado as a number, not as text.
        // Reclamacion appears lowercased.
        byte[] sha = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("7\telvinex\tUno Ñ\n12\treclamacion\tDos"));
        string esperada = BitConverter.ToString(sha).Replace("-", "").ToLowerInvariant().Substring(0, 32);
        Assert.Equal(esperada, HuellaExpedientes.De([a, b]));
        Assert.Equal(esperada, HuellaExpedientes.De([b, a]));
        b.Nombre = "Uno";
        Assert.NotEqual(esperada, HuellaExpedientes.De([a, b]));
    }
}
