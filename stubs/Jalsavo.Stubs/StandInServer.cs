// Stand-in host for the GardeVo bridge and its partner sign-in service (OpenID Connect). One https
// listener on 127.0.0.1 serves the XB bridge under /xb/ (data: a GardeVo backup XML file or folder)
// and the QBO bridge under /qbo/ (data: a QBO evidence window folder); each prefix is also the
// sign-in authority for its bridge. The certificate is made at start and written to cert-dir.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Jalsavo.Stubs;

/// <summary>
/// Settings (command line "--key value" or environment "JALSAVO_STUBS_key"): port (0 picks a free
/// one), xml, qbo-window, qbo-name, qbo-currency, qbo-country, export-seconds, cert-dir.
/// </summary>
public static class StandInServer
{
    public static async Task<WebApplication> StartAsync(string[] args, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Configuration.AddEnvironmentVariables("JALSAVO_STUBS_");
        var configuration = builder.Configuration;
        var port = configuration.GetValue("port", 44380);
        var certificateDirectory = Path.GetFullPath(configuration["cert-dir"] ?? Path.Combine(Path.GetTempPath(), "jalsavo-stubs"));
        using var certificate = CreateCertificate();
        var certificatePath = WriteCertificate(certificate, certificateDirectory);
        var serverCertificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(serverCertificate)));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var app = builder.Build();
        var exportDelay = TimeSpan.FromSeconds(configuration.GetValue("export-seconds", 0d));
        var prefixes = new List<string>();
        if (configuration["xml"] is { Length: > 0 } xml)
        {
            var group = app.MapGroup("/xb");
            var signIn = new SignInStandIn();
            signIn.Map(group, "xb");
            new XbBridgeStandIn(Path.GetFullPath(xml), signIn, exportDelay).Map(group);
            prefixes.Add("xb");
        }

        if (configuration["qbo-window"] is { Length: > 0 } window)
        {
            var group = app.MapGroup("/qbo");
            var signIn = new SignInStandIn();
            signIn.Map(group, "qbo");
            new QboBridgeStandIn(Path.GetFullPath(window), configuration["qbo-name"], configuration["qbo-currency"] ?? "USD",
                configuration["qbo-country"] ?? "US", signIn, exportDelay).Map(group);
            prefixes.Add("qbo");
        }

        if (prefixes.Count == 0)
            throw new ArgumentException("Give --xml (a GardeVo backup XML file or folder) and/or --qbo-window (a QBO evidence window folder).");

        await app.StartAsync(cancellationToken);
        var baseUri = new Uri(app.Urls.First());
        foreach (var prefix in prefixes)
            Console.WriteLine($"{prefix}: {baseUri.Scheme}://127.0.0.1:{baseUri.Port}/{prefix}/");
        Console.WriteLine($"certificate: {certificatePath}");
        Console.WriteLine($"trust bundle: {Path.Combine(certificateDirectory, "ca-bundle.pem")}");
        return app;
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1 and localhost, valid for a week from now.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Jalsavo stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
    }

    /// <summary>
    /// Writes the certificate alone (jalsavo-stubs.pem, also under certs/ with its OpenSSL hash name
    /// for SSL_CERT_DIR) and a bundle of the machine's trusted roots plus it (ca-bundle.pem, for
    /// SSL_CERT_FILE).
    /// </summary>
    private static string WriteCertificate(X509Certificate2 certificate, string directory)
    {
        var certificatesDirectory = Path.Combine(directory, "certs");
        Directory.CreateDirectory(certificatesDirectory);
        var pem = certificate.ExportCertificatePem() + "\n";
        var certificatePath = Path.Combine(directory, "jalsavo-stubs.pem");
        File.WriteAllText(certificatePath, pem);
        foreach (var old in Directory.GetFiles(certificatesDirectory))
            File.Delete(old);
        File.WriteAllText(Path.Combine(certificatesDirectory, $"{SubjectHash(certificate):x8}.0"), pem);
        var systemBundle = new[] { Environment.GetEnvironmentVariable("SSL_CERT_FILE"), "/etc/ssl/certs/ca-certificates.crt" }
            .FirstOrDefault(path => !string.IsNullOrEmpty(path) && File.Exists(path) && !path.StartsWith(directory, StringComparison.Ordinal));
        File.WriteAllText(Path.Combine(directory, "ca-bundle.pem"), (systemBundle is null ? string.Empty : File.ReadAllText(systemBundle) + "\n") + pem);
        return certificatePath;
    }

    /// <summary>
    /// OpenSSL's subject_hash: the first four bytes, little-endian, of the SHA-1 of the canonical
    /// subject name (lower-cased, whitespace-collapsed UTF8String values). Good for the single
    /// CN this stand-in uses.
    /// </summary>
    private static uint SubjectHash(X509Certificate2 certificate)
    {
        var value = Encoding.UTF8.GetBytes(certificate.SubjectName.Name["CN=".Length..].Trim().ToLowerInvariant());
        var writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (writer.PushSetOf())
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier("2.5.4.3");
            writer.WriteCharacterString(System.Formats.Asn1.UniversalTagNumber.UTF8String, Encoding.UTF8.GetString(value));
        }

        var hash = SHA1.HashData(writer.Encode());
        return BitConverter.ToUInt32(hash, 0);
    }

    internal static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    internal static string BaseUrl(HttpContext context, string prefix) => $"{context.Request.Scheme}://{context.Request.Host}/{prefix}";
}
