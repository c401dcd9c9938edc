// The HTTPS side of the stand-in: a self-signed certificate for localhost (made once, kept as PEM in
// the project's cert/ folder so stubs/trust-cert.sh can make the machine trust it), and the update
// package that /downloads/ serves and check_version.php announces.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PortalServer;

public static class DevCert
{
    public const string CrtName = "portal-localhost.crt";
    public const string KeyName = "portal-localhost.key";

    /// <summary>Loads cert/portal-localhost.crt + .key, or makes and writes them when missing or expiring.</summary>
    public static X509Certificate2 LoadOrCreate(string certDir)
    {
        string crt = Path.Combine(certDir, CrtName), key = Path.Combine(certDir, KeyName);
        if (File.Exists(crt) && File.Exists(key))
        {
            try
            {
                var existing = X509Certificate2.CreateFromPemFile(crt, key);
                if (existing.NotAfter > DateTime.Now.AddDays(7) && existing.MatchesHostname("localhost")
                    && existing.Extensions.OfType<X509KeyUsageExtension>().Any(k => k.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign)))
                    return existing;
            }
            catch (CryptographicException) { }
        }

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        req.CertificateExtensions.Add(san.Build());
        // Self-signed and its own trust anchor: validators built on OpenSSL/BoringSSL (Mono's BTLS)
        // treat it as self-signed only when keyCertSign is allowed, and want CA:true on an anchor.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(3));

        Directory.CreateDirectory(certDir);
        File.WriteAllText(crt, cert.ExportCertificatePem() + "\n");
        File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem() + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(key, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Console.WriteLine($"Self-signed certificate for localhost written to {crt} (run stubs/trust-cert.sh to trust it).");
        return X509Certificate2.CreateFromPemFile(crt, key);
    }
}

public sealed record UpdatePackage(string Version, string FileName, string Path, long Size, string Sha256);

public static class Updates
{
    /// <summary>Writes CytaNor_Setup_{version}.exe (a stand-in setup file naming its version) to the folder.</summary>
    public static UpdatePackage Create(string folder, string version)
    {
        Directory.CreateDirectory(folder);
        string fileName = $"CytaNor_Setup_{version}.exe";
        string path = System.IO.Path.Combine(folder, fileName);
        var sb = new StringBuilder();
        sb.Append($"CytaNor setup {version}\nStand-in update package made by PortalServer; it installs nothing.\n");
        // Some 200 KB, so a download reports progress in several steps.
        for (int i = 0; sb.Length < 200_000; i++)
            sb.Append($"{version} block {i:D5} ----------------------------------------------------------\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        byte[] hash = SHA256.HashData(File.ReadAllBytes(path));
        return new UpdatePackage(version, fileName, path, new FileInfo(path).Length, Convert.ToHexString(hash).ToLowerInvariant());
    }
}
