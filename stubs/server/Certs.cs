// Stand-in for Entra ID's token endpoint, Microsoft Graph and SharePoint's file download, for this project's tests and tries.
// Makes a fresh CA and, signed by it, the server certificate (RSA 2048, SHA256, serverAuth, SKI/AKI: Mono's TLS wants them).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class Certs
{
    public static readonly string[] Names =
        { "*.sharepoint.com", "login.microsoftonline.com", "graph.microsoft.com" };

    public static X509Certificate2 Make(string caFile)
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        // A new subject on every start, so that a CA trusted by an earlier start never shadows this one.
        var caReq = new CertificateRequest($"CN=SPStub Local CA {now:yyyyMMddHHmmss}, O=SPStub",
            caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=*.sharepoint.com, O=SPStub",
            key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in Names) san.AddDnsName(n);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        using var leaf = req.Create(ca, now.AddDays(-1), now.AddYears(2), serial);
        using var withKey = leaf.CopyWithPrivateKey(key);

        // Written (atomically) before the server listens.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caFile))!);
        File.WriteAllText(caFile + ".tmp", ca.ExportCertificatePem() + "\n");
        File.Move(caFile + ".tmp", caFile, true);

        // Round trip through PFX so that Kestrel on Linux gets a usable private key.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx, ""), "",
            X509KeyStorageFlags.Exportable);
    }
}
