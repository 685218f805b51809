// Stand-in host for the GardeVo bridge and its partner sign-in service (OpenID Connect). One https
// listener on 127.0.0.1 serves the XB bridge under /xb/ (data: a GardeVo backup XML file or folder)
// and the QBO bridge under /qbo/ (data: a QBO evidence window folder); each prefix is also the
// sign-in authority for its bridge. The certificate is made at start and written to cert-dir.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Jalsavo.Stubs;

/// <summary>
/// Settings, given on the command line as "--key value": port (default 44380; 0 picks a free one),
/// xml, qbo-window, qbo-name, qbo-currency, qbo-country, export-seconds (how long an export stays
/// Running, default 0), cert-dir (default: jalsavo-stubs in the temp folder) and trust-user-store
/// (true: the certificate is also put in this user's .NET Root store while the stand-in runs, which
/// a process trusts at once, so a test can start the stand-in inside itself).
/// </summary>
public static class StandInServer
{
    public static async Task<WebApplication> StartAsync(string[] args, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var configuration = builder.Configuration;
        var port = configuration.GetValue("port", 44380);
        var certificateDirectory = Path.GetFullPath(configuration["cert-dir"] ?? Path.Combine(Path.GetTempPath(), "jalsavo-stubs"));
        var certificate = CreateCertificate();
        var certificatePath = WriteCertificate(certificate, certificateDirectory);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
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

        if (configuration.GetValue("trust-user-store", false))
        {
            TrustInUserStore(certificate, add: true);
            app.Lifetime.ApplicationStopped.Register(() => TrustInUserStore(certificate, add: false));
        }

        await app.StartAsync(cancellationToken);
        var baseUri = new Uri(app.Urls.First());
        foreach (var prefix in prefixes)
            Console.WriteLine($"{prefix}: {baseUri.Scheme}://127.0.0.1:{baseUri.Port}/{prefix}/");
        Console.WriteLine($"certificate: {certificatePath}");
        return app;
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1, localhost and qbo.localhost (the program takes a bridge
    /// whose host names qbo for the QBO bridge), valid for a week from now.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Jalsavo stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        names.AddDnsName("qbo.localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
    }

    /// <summary>
    /// Writes the certificate (PEM, no key) as the only file the stand-in puts in its folder, so the
    /// folder can be given to .NET as SSL_CERT_DIR.
    /// </summary>
    private static string WriteCertificate(X509Certificate2 certificate, string directory)
    {
        Directory.CreateDirectory(directory);
        var certificatePath = Path.Combine(directory, "jalsavo-stubs.pem");
        File.WriteAllText(certificatePath, certificate.ExportCertificatePem() + "\n");
        return certificatePath;
    }

    /// <summary>
    /// Adds or removes the certificate in the current user's Root store; either way, certificates
    /// an earlier run left there (same subject) go.
    /// </summary>
    private static void TrustInUserStore(X509Certificate2 certificate, bool add)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var stale in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificate.Subject, false))
            store.Remove(stale);
        if (add)
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
    }

    internal static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    internal static string BaseUrl(HttpContext context, string prefix) => $"{context.Request.Scheme}://{context.Request.Host}/{prefix}";
}
