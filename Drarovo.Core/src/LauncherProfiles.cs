/*
 * Downloads a small signed envelope of official map profiles, checks its Ed25519 signature over
 * the raw payload bytes, and only then deserializes and validates the catalogue. Fetch calls
 * Verify, which calls Validate. Validate can also be run on its own against an already-parsed
 * catalogue. Each profile is compared with the fixed Allowed table, so a catalogue holds exactly
 * those profiles and nothing more. Every rejection throws InvalidDataException.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Drarovo.Core;
public static class LauncherProfiles
{
    public const string Host = "downloads.example";
    public const string Endpoint = "https://" + Host + "/profiles/latest.json";

    /// <summary>
    /// Fixed identity table: a catalogue entry is matched by Name, and its profile name, folder and
    /// asset name must equal the values here.
    /// </summary>
    private static readonly (string Name, string ProfileName, string ProfileFolder, string Asset)[] Allowed =
    [
        ("DB Evvera Server", "DB-Evvera-Server", "44422D4D61706B616C6F2D536572766572", "DB-Evvera-Server.zip"),
        ("Colombia Real Map", "Colombia Real Map", "436F6C6F6D626961205265616C204D6170", "Colombia-Real-Map.zip"),
        ("ATS Mapa Base", "Mapa Base", "4D6170612042617365", "ATS-Mapa-Base.zip")
    ];

    /// <summary>
    /// Outer document served by the endpoint. System.Text.Json reads both byte arrays as base64;
    /// Signature covers exactly the Json bytes.
    /// </summary>
    private sealed record Envelope(byte[] Json, byte[] Signature);

    public static string ReleaseUrl(string release, string zip) => $"https://{Host}/profiles/{release}/{zip}";
    public static string[] ProfileFolders => Allowed.Select(x => x.ProfileFolder).ToArray();
    public static string FolderFor(string name) => Allowed.Single(x => x.Name == name).ProfileFolder;

    public static LauncherProfilesCatalog Verify(byte[] json, byte[] signature, string publicKey, bool sandbox = false)
    {
        // Size limits run before any parsing: payload at most 262,144 bytes, signature exactly 64
        // bytes as Ed25519 requires.
        if (json.Length > 262144 || signature.Length != 64 || string.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("Firma Ed25519 o catálogo de perfiles no válido.");
        // Strips PEM armour and line breaks, leaving base64 SubjectPublicKeyInfo for
        // PublicKeyFactory; non-Ed25519 keys are rejected next.
        var base64 = publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "").Trim();
        if (PublicKeyFactory.CreateKey(Convert.FromBase64String(base64)) is not Ed25519PublicKeyParameters key) throw new InvalidDataException("Se requiere una clave Ed25519.");
        // The signature is checked over the exact received bytes before deserializing, so content
        // that fails verification is never parsed.
        var verifier = new Ed25519Signer(); verifier.Init(false, key); verifier.BlockUpdate(json, 0, json.Length);
        if (!verifier.VerifySignature(signature)) throw new InvalidDataException("La firma Ed25519 no es válida.");
        var c = JsonSerializer.Deserialize<LauncherProfilesCatalog>(json, Policy.Json) ?? throw new InvalidDataException("Catálogo de perfiles vacío.");
        Validate(c, sandbox); return c;
    }

    public static void Validate(LauncherProfilesCatalog c, bool sandbox = false)
    {
        // Catalogue-wide policy: schema 1, sequence at least 1, not expired, release tag
        // "profiles-" plus 1–48 safe characters, no null entries, and as many distinct names as
        // Allowed entries.
        if (c.SchemaVersion != 1 || c.Sequence < 1 || c.SignatureAlgorithm != "Ed25519" || string.IsNullOrWhiteSpace(c.Release) || c.Profiles == null || !Regex.IsMatch(c.Release, "^profiles-[a-zA-Z0-9.-]{1,48}$") || c.ExpiresUtc <= DateTimeOffset.UtcNow || c.Profiles.Count != Allowed.Length || c.Profiles.Any(p => p == null || p.Asset == null || p.ActiveMods == null) || c.Profiles.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != Allowed.Length) throw new InvalidDataException("El catálogo independiente de perfiles no cumple la política.");
        foreach (var expected in Allowed)
        {
            // Because the count and the distinct names already match Allowed, each expected name
            // is found exactly once.
            var p = c.Profiles.SingleOrDefault(x => x.Name == expected.Name) ?? throw new InvalidDataException("Falta un perfil oficial en el catálogo.");
            // Identity fields must equal the table; mod lists hold at most 64 non-blank entries,
            // unique ignoring case.
            if (p.ProfileName != expected.ProfileName || p.ProfileFolder != expected.ProfileFolder || p.Asset.Folder != expected.ProfileFolder || p.Asset.Name != expected.Asset || p.ActiveMods.Count > 64 || p.ActiveMods.Any(string.IsNullOrWhiteSpace) || p.ActiveMods.Distinct(StringComparer.OrdinalIgnoreCase).Count() != p.ActiveMods.Count) throw new InvalidDataException("La identidad o las referencias del perfil no son válidas.");
            ValidateHash(p.Asset.Size, p.Asset.Sha256, 64000000);
            if (string.IsNullOrWhiteSpace(p.Asset.Url)) throw new InvalidDataException("URL del ZIP vacía.");
            var u = new Uri(p.Asset.Url, UriKind.Absolute);
            // An exact match with ReleaseUrl ties the asset to the signed release tag; the Uri
            // checks also reject other ports, credentials, queries and fragments.
            bool official = u.Scheme == Uri.UriSchemeHttps && u.Host == Host && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Fragment.Length == 0 && u.Query.Length == 0 && p.Asset.Url == ReleaseUrl(c.Release, expected.Asset);
            // With sandbox set, plain HTTP to a loopback host is accepted as well.
            bool test = sandbox && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback && u.UserInfo.Length == 0 && u.Fragment.Length == 0;
            if (!official && !test) throw new InvalidDataException("Origen del perfil no autorizado.");
            if (p.Asset.Files == null || p.Asset.Files.Count is < 1 or > 128 || p.Asset.Files.Any(f => f == null) || p.Asset.Files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != p.Asset.Files.Count) throw new InvalidDataException("La lista de archivos del perfil no es válida.");
            long total = 0;
            foreach (var f in p.Asset.Files)
            {
                // Names must be relative forward-slash paths without empty, "." or ".." segments,
                // and .scs files are refused.
                if (string.IsNullOrWhiteSpace(f.Name) || f.Name.Contains('\\') || Path.IsPathRooted(f.Name) || f.Name.EndsWith(".scs", StringComparison.OrdinalIgnoreCase) || f.Name.Split('/').Any(part => part is "" or "." or "..")) throw new InvalidDataException("Ruta de archivo de perfil no autorizada.");
                ValidateHash(f.Size, f.Sha256, 64000000);
                total = checked(total + f.Size);
            }
            // Declared sizes may total at most 128,000,000 bytes, so two files at the 64,000,000
            // per-file cap already reach the limit.
            if (total > 128000000) throw new InvalidDataException("El perfil supera el límite de extracción.");
            // A package needs profile.sii at its root and at least one entry under save/.
            if (!p.Asset.Files.Any(f => f.Name == "profile.sii") || !p.Asset.Files.Any(f => f.Name.StartsWith("save/", StringComparison.Ordinal))) throw new InvalidDataException("El paquete no incluye perfil y partidas.");
        }
    }

    public static async Task<LauncherProfilesCatalog> Fetch(HttpClient http, string publicKey, bool sandbox = false, CancellationToken ct = default)
    {
        var uri = new Uri(Endpoint);
        // Whole download is capped at 30 seconds and still cancellable through the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { CacheControl = new() { NoCache = true, NoStore = true } } };
        // ResponseHeadersRead lets the body be streamed and size-checked below instead of buffered
        // first.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // Only a 200 response without Content-Encoding is accepted, so the bytes counted are the
        // body as sent.
        if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count > 0) throw new InvalidDataException("No se pudo cargar el catálogo de perfiles.");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream(); byte[] buffer = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Checked before writing, so the buffer never grows past 262,144 bytes.
            if (output.Length + read > 262144) throw new InvalidDataException("Catálogo de perfiles demasiado grande.");
            output.Write(buffer, 0, read);
        }
        // The envelope itself carries no signature; its Json field is authenticated only by
        // Verify.
        var env = JsonSerializer.Deserialize<Envelope>(output.ToArray(), Policy.Json) ?? throw new InvalidDataException("Sobre de perfiles vacío.");
        if (env.Json == null || env.Signature == null) throw new InvalidDataException("Sobre de perfiles incompleto.");
        return Verify(env.Json, env.Signature, publicKey, sandbox);
    }

    /// <summary>
    /// Size must lie in 1..max and the digest must be 64 lowercase hex characters.
    /// </summary>
    private static void ValidateHash(long size, string? hash, long max)
    {
        if (size <= 0 || size > max || string.IsNullOrWhiteSpace(hash) || !Regex.IsMatch(hash, "^[a-f0-9]{64}$")) throw new InvalidDataException("Tamaño o SHA-256 de perfil no válido.");
    }
}
