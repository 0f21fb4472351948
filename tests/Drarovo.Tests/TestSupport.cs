/*
 * Shared test helpers: keys the tests generate, signed catalogs built from bytes they make, a
 * scratch folder, an HttpClient whose handler answers with given bytes, and a loopback HTTP server
 * on 127.0.0.1 that serves files with Range support and can be told to misbehave.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Drarovo.Tests;

sealed class Ed25519Key
{
    private readonly Ed25519PrivateKeyParameters key;
    public string PublicPem { get; }

    public Ed25519Key()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        key = (Ed25519PrivateKeyParameters)pair.Private;
        PublicPem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded()) + "\n-----END PUBLIC KEY-----";
    }

    public byte[] Sign(byte[] data)
    {
        var signer = new Ed25519Signer(); signer.Init(true, key); signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>The {json, signature} envelope the remote channels serve.</summary>
    public byte[] Envelope(byte[] json) => JsonSerializer.SerializeToUtf8Bytes(new { json, signature = Sign(json) });
}

sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drarovo-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public string Write(string relative, byte[] data)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[relative])!);
        File.WriteAllBytes(this[relative], data);
        return this[relative];
    }
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Answers every request with one status and body, and records the last request.</summary>
sealed class StubHandler(HttpStatusCode status, byte[] body) : HttpMessageHandler
{
    public HttpRequestMessage? Last { get; private set; }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Last = request;
        return Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(body) });
    }
}

enum RangeMode { Honour, Wrong }

sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);
    public RangeMode Range { get; set; }
    public string? LastRange { get; private set; }
    public string Prefix { get; }

    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Prefix);
        listener.Start();
        _ = Serve();
    }

    public string Url(string name) => Prefix + name;

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            using var response = context.Response;
            if (!Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body)) { response.StatusCode = 404; continue; }
            long from = 0;
            LastRange = context.Request.Headers["Range"];
            if (LastRange is { } range)
            {
                from = long.Parse(range["bytes=".Length..].TrimEnd('-'));
                response.StatusCode = 206;
                var start = Range == RangeMode.Wrong ? from + 1 : from;
                response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
            }
            response.ContentLength64 = body.Length - from;
            try { await response.OutputStream.WriteAsync(body.AsMemory((int)from)); } catch (Exception) { }
        }
    }

    // Close alone: a Stop before it makes Close look the port up again, which fails once another test holds it.
    public void Dispose() => listener.Close();
}

/// <summary>Collects reports on the reporting thread, unlike Progress, which posts them.</summary>
sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}

static class Make
{
    public static readonly string[] ProfileFileNames = Policy.ProfileFiles;

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 + seed)).ToArray();

    public static byte[] Mod(string name) => Bytes(64 + name.Length, name.Length);

    public static Asset Asset(string name, byte[] data, string url) => new(name, data.Length, Sha(data), url);

    public static Dictionary<string, byte[]> ProfileFiles() => ProfileFileNames.Select((name, i) => (name, data: Bytes(100 + i, 90 + i))).ToDictionary(x => x.name, x => x.data);

    public static byte[] Zip(Dictionary<string, byte[]> files)
    {
        using var stream = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var (name, data) in files)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(data);
            }
        return stream.ToArray();
    }

    /// <summary>
    /// An Evvera catalog of the seven mods and the profile; url gives each file's download address.
    /// </summary>
    public static Catalog Catalog(Func<string, string> url, Func<string, byte[]>? mod = null, byte[]? zip = null, long sequence = 7, string release = "r1")
    {
        mod ??= Mod;
        zip ??= Zip(ProfileFiles());
        var files = ProfileFiles().Select(f => Asset(f.Key, f.Value, "")).ToList();
        return new(1, sequence, release, DateTimeOffset.UtcNow.AddDays(30), "1.53", Policy.ModNames.Select(n => Asset(n, mod(n), url(n))).ToList(),
            new ProfileAsset("Mapa-Evvera.zip", zip.Length, Sha(zip), url("Mapa-Evvera.zip"), Policy.ProfileFolder, files));
    }

    public static string Official(string name) => "https://downloads.modfiles.example/releases/r1/" + name;

    /// <summary>The catalog's JSON, with "signatureAlgorithm" added when given.</summary>
    public static byte[] Json(object value, string? algorithm = "Ed25519")
    {
        var node = JsonSerializer.SerializeToNode(value, Policy.Json)!.AsObject();
        if (algorithm is not null) node["signatureAlgorithm"] = algorithm;
        return JsonSerializer.SerializeToUtf8Bytes(node);
    }
}
