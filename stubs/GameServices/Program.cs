// Stand-in for the game's servers that GameProfileRegistry names (the .example hosts): the news and
// players APIs of each profile and each profile's update server (/health, the manifest and its
// archives). Data comes from the data folder; manifests, sizes and BLAKE3 hashes are computed at start.
// The launcher reaches it as an HTTPS proxy: run it, then start the launcher with
// https_proxy=http://127.0.0.1:<port> and SSL_CERT_FILE=<ca pem>.
// Usage: GameServices <proxy port> <ca pem path> [data folder]
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var proxyPort = int.Parse(args[0]);
var caPemPath = args[1];
var dataDir = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "data"));
var hosts = Directory.GetDirectories(dataDir).Select(Path.GetFileName).OfType<string>().ToArray();

var archiveDir = Directory.CreateTempSubdirectory("game-services-");
var manifests = BuildManifests();

var serverCertificate = CreateCertificates();
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(serverCertificate)));
var app = builder.Build();

string HostFolder(HttpContext context) => Path.Combine(dataDir, context.Request.Host.Host);

app.MapGet("/health", () => "ok");
app.MapGet("/api/news", (HttpContext c) => Results.File(Path.Combine(HostFolder(c), "news.json"), "application/json"));
app.MapGet("/api/players", (HttpContext c) => Results.File(Path.Combine(HostFolder(c), "players.json"), "application/json"));
app.MapGet("/covers/{name}", (HttpContext c, string name) => Results.File(Path.Combine(HostFolder(c), "covers", Path.GetFileName(name)), "image/png"));
app.MapGet("/api/v1/manifest", (HttpContext c, string platform) =>
    manifests.TryGetValue((c.Request.Host.Host, platform), out var manifest) ? Results.Text(manifest, "application/json") : Results.NotFound());
app.MapMethods("/archives/{host}/{platform}/{slug}.zip", ["GET", "HEAD"], (string host, string platform, string slug) =>
{
    var path = Path.Combine(archiveDir.FullName, Path.GetFileName(host), Path.GetFileName(platform), Path.GetFileName(slug) + ".zip");
    return File.Exists(path) ? Results.File(path, "application/zip", enableRangeProcessing: true) : Results.NotFound();
});

await app.StartAsync();
var httpsPort = new Uri(app.Urls.First()).Port;

var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
proxy.Start();
Console.WriteLine($"Game services: proxy on 127.0.0.1:{proxyPort}, CA in {caPemPath}, data from {dataDir}");
try
{
    // Runs until the host stops (SIGTERM or Ctrl+C).
    while (true)
        _ = TunnelAsync(await proxy.AcceptTcpClientAsync(app.Lifetime.ApplicationStopping));
}
catch (OperationCanceledException)
{
    await app.StopAsync();
}

// Answers CONNECT for the served hosts by tunnelling to the HTTPS endpoint; anything else is refused.
async Task TunnelAsync(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        var request = new StringBuilder();
        var buffer = new byte[1];
        while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) == 1)
            request.Append((char)buffer[0]);

        var parts = request.ToString().Split(' ', 3);
        var host = parts.Length == 3 ? parts[1].Split(':')[0] : string.Empty;
        if (parts[0] != "CONNECT" || !hosts.Contains(host))
        {
            await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }

        using var upstream = new TcpClient();
        await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
        await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        var upstreamStream = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream));
    }
}

// A certificate authority made at start, written to caPemPath, signs the certificate of every host.
X509Certificate2 CreateCertificates()
{
    using var caKey = RSA.Create(2048);
    var caRequest = new CertificateRequest("CN=Game services stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=Game services stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in hosts)
        names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), RandomNumberGenerator.GetBytes(8));

    var temporaryPem = caPemPath + ".tmp";
    File.WriteAllText(temporaryPem, ca.ExportCertificatePem());
    File.Move(temporaryPem, caPemPath, overwrite: true);
    return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
}

// manifest-<platform>.json in a host's folder names the components; each one's files lie under
// <platform>/<slug>. The files are listed with size and hash, and each component is zipped.
Dictionary<(string Host, string Platform), string> BuildManifests()
{
    var built = new Dictionary<(string, string), string>();
    foreach (var template in Directory.GetFiles(dataDir, "manifest-*.json", SearchOption.AllDirectories))
    {
        var host = Path.GetFileName(Path.GetDirectoryName(template))!;
        var platform = Path.GetFileNameWithoutExtension(template)["manifest-".Length..];
        var manifest = JsonNode.Parse(File.ReadAllText(template))!.AsObject();
        manifest["platform"] = platform;
        manifest["hashAlgorithm"] = "blake3";
        manifest["createdAt"] = DateTime.UtcNow;

        foreach (var component in manifest["components"]!.AsArray().Select(c => c!.AsObject()))
        {
            var slug = (string)component["slug"]!;
            var critical = component["critical"]?.GetValue<bool>() ?? true;
            var source = Path.Combine(Path.GetDirectoryName(template)!, platform, slug);
            var files = new JsonArray();
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                files.Add(new JsonObject
                {
                    ["path"] = Path.GetRelativePath(source, file).Replace('\\', '/'),
                    ["size"] = new FileInfo(file).Length,
                    ["hash"] = Hash(file),
                    ["critical"] = critical
                });
            }

            var archive = Path.Combine(archiveDir.FullName, host, platform, slug + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
            // On Unix the entries keep their file modes, so the game stays executable.
            ZipFile.CreateFromDirectory(source, archive);
            component.Remove("critical");
            component["files"] = files;
            component["archive"] = new JsonObject
            {
                ["url"] = $"/archives/{host}/{platform}/{slug}.zip",
                ["size"] = new FileInfo(archive).Length,
                ["hash"] = Hash(archive)
            };
        }

        built[(host, platform)] = manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    return built;
}

static string Hash(string path) => Blake3.Hasher.Hash(File.ReadAllBytes(path)).ToString();
