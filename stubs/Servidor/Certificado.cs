// Stand-in del servidor Elvinex 360 para pruebas y uso local; no es el servidor real.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Servidor;

/// <summary>Certificado propio para *.elvinex.test, hecho en cada arranque; su parte pública va a un PEM.</summary>
public static class Certificado
{
    public static X509Certificate2 Crear(string rutaPem)
    {
        using var rsa = RSA.Create(2048);
        var ahora = DateTimeOffset.UtcNow;
        // Sujeto distinto en cada arranque: el almacén BTLS de Mono nombra los archivos por el hash del sujeto,
        // y con el mismo sujeto `cert-sync --user` añadiría el nuevo y borraría el viejo en el mismo archivo.
        var req = new CertificateRequest($"CN=*.elvinex.test, OU=arranque {ahora:yyyyMMddHHmmssfff}, O=Elvinex 360 (stand-in)",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("*.elvinex.test");
        san.AddDnsName("elvinex.test");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var cert = req.CreateSelfSigned(ahora.AddDays(-1), ahora.AddYears(2));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rutaPem))!);
        File.WriteAllText(rutaPem, cert.ExportCertificatePem() + "\n");
        return cert;
    }
}
