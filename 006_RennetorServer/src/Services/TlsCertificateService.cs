using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rennetor.Shared.Helpers;

namespace Rennetor.Server.Services;

/// <summary>
/// The server's TLS certificate: self-signed for the host name the Admin and Client check
/// ("rennetor-server"), made once and kept as a PFX under AppPaths.Server.
/// </summary>
public static class TlsCertificateService
{
    private const string HostName = "rennetor-server";
    private static readonly object _lock = new();

    private static string PfxPath => Path.Combine(AppPaths.Server, "server_cert.pfx");

    public static X509Certificate2 GetOrCreateServerCertificate()
    {
        lock (_lock)
        {
            // A stored certificate is reused while it loads with its key and has not expired;
            // otherwise a new one replaces it.
            if (File.Exists(PfxPath))
            {
                try
                {
                    var stored = Load(File.ReadAllBytes(PfxPath));
                    if (stored.HasPrivateKey && stored.NotAfter > DateTime.Now) return stored;
                    stored.Dispose();
                }
                catch { }
            }

            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest($"CN={HostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(HostName);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, critical: false)); // server authentication

            using var created = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
            byte[] pfx = created.Export(X509ContentType.Pfx);
            File.WriteAllBytes(PfxPath, pfx);

            // The certificate from CreateSelfSigned holds an ephemeral key that SslStream cannot
            // use as a server on every platform, so the PFX bytes are loaded back.
            return Load(pfx);
        }
    }

    private static X509Certificate2 Load(byte[] pfx) =>
        X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
}
