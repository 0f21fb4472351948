/*
 * Declares immutable records for signed launcher updates: a manifest with version, expiry and one
 * installer package, the download progress and checkpoint, and the installer's result.
 * SemanticVersion orders versions as SemVer 2.0 does. LauncherUpdateFeed fetches the signed
 * envelope, checks its Ed25519 signature over the raw json bytes, and only then deserializes and
 * validates the manifest.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Drarovo.Core;
public sealed record LauncherUpdatePackage(string FileName, long Size, string Sha256, string Url);
public sealed record LauncherUpdateManifest(int SchemaVersion, string Version, DateTimeOffset ExpiresUtc, bool Mandatory, string MinimumVersion, List<string> Notes, LauncherUpdatePackage Installer);
/// <summary>
/// Keeps the raw Json, Signature and Envelope bytes alongside the parsed Manifest.
/// </summary>
public sealed record SignedLauncherUpdate(LauncherUpdateManifest Manifest, byte[] Json, byte[] Signature, byte[] Envelope);
public sealed record UpdateInstallerResult(int ExitCode, bool ElevationCancelled);
public sealed record UpdateTransfer(long Received, long Total, double BytesPerSecond, string State);
public sealed record UpdateCheckpoint(int SchemaVersion, string Version, long Size, string Sha256, long CommittedBytes);

/// <summary>
/// MAJOR.MINOR.PATCH with optional -prerelease and +build. Build metadata is accepted but takes no
/// part in the order, so "1.4.0+abc" equals "1.4.0".
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    private static readonly System.Text.RegularExpressions.Regex Pattern = new(
        @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-((?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*)(?:\.(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?(?:\+([0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private readonly long[] core;
    private readonly string[] prerelease;

    private SemanticVersion(long[] core, string[] prerelease)
    {
        this.core = core;
        this.prerelease = prerelease;
    }

    public static SemanticVersion Parse(string value)
    {
        var m = Pattern.Match(value ?? "");
        if (!m.Success || !long.TryParse(m.Groups[1].Value, out var major) || !long.TryParse(m.Groups[2].Value, out var minor) || !long.TryParse(m.Groups[3].Value, out var patch))
            throw new InvalidDataException($"Versión no válida: \"{value}\".");
        return new([major, minor, patch], m.Groups[4].Success ? m.Groups[4].Value.Split('.') : []);
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < 3; i++)
            if (core[i] != other.core[i]) return core[i].CompareTo(other.core[i]);
        // A release ranks above any prerelease of the same core: 1.0.0-rc.1 < 1.0.0.
        if (prerelease.Length == 0 || other.prerelease.Length == 0) return other.prerelease.Length.CompareTo(prerelease.Length);
        for (var i = 0; i < Math.Min(prerelease.Length, other.prerelease.Length); i++)
        {
            var a = prerelease[i]; var b = other.prerelease[i];
            var aNumeric = a.All(char.IsAsciiDigit); var bNumeric = b.All(char.IsAsciiDigit);
            // Numeric identifiers compare by value (no leading zeros, so length first) and rank
            // below alphanumeric ones, which compare ordinally.
            var order = aNumeric && bNumeric ? a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b)
                : aNumeric ? -1 : bNumeric ? 1 : string.CompareOrdinal(a, b);
            if (order != 0) return Math.Sign(order);
        }
        return prerelease.Length.CompareTo(other.prerelease.Length);
    }
}

/// <summary>
/// Signed launcher update channel. The envelope {json, signature} carries the manifest bytes and
/// their Ed25519 signature, both as base64.
/// </summary>
public static class LauncherUpdateFeed
{
    public const string Host = "vendor.example";
    private const int MaxEnvelope = 262144;
    private const long MaxInstallerSize = 1_000_000_000;

    private sealed record Envelope(byte[] Json, byte[] Signature);

    public static async Task<SignedLauncherUpdate> Fetch(HttpClient http, Uri endpoint, string publicKey, bool sandbox = false, CancellationToken ct = default)
    {
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length > 0 || endpoint.Fragment.Length > 0 || ((endpoint.Host != Host || !endpoint.IsDefaultPort) && !(sandbox && endpoint.IsLoopback))) throw new InvalidDataException("Origen de actualizaciones no autorizado.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint) { Headers = { CacheControl = new() { NoCache = true, NoStore = true } } };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count > 0) throw new InvalidDataException("La respuesta de actualizaciones no es válida.");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream(); var buffer = new byte[8192]; int n;
        while ((n = await input.ReadAsync(buffer, timeout.Token)) > 0) { if (output.Length + n > MaxEnvelope) throw new InvalidDataException("Sobre de actualización demasiado grande."); output.Write(buffer, 0, n); }
        return VerifyEnvelope(output.ToArray(), publicKey, sandbox);
    }

    public static SignedLauncherUpdate VerifyEnvelope(byte[] envelope, string publicKey, bool sandbox = false)
    {
        if (envelope.Length > MaxEnvelope || string.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("Sobre de actualización o clave pública no válidos.");
        Envelope? env;
        try { env = JsonSerializer.Deserialize<Envelope>(envelope, Policy.Json); }
        catch (JsonException ex) { throw new InvalidDataException("Sobre de actualización ilegible.", ex); }
        if (env?.Json is null || env.Signature is null || env.Signature.Length != 64) throw new InvalidDataException("Sobre de actualización incompleto.");
        // PEM armour and line breaks are stripped, so the key may be PEM or bare base64.
        var base64 = publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "").Trim();
        if (PublicKeyFactory.CreateKey(Convert.FromBase64String(base64)) is not Ed25519PublicKeyParameters key) throw new InvalidDataException("Se requiere una clave Ed25519.");
        var verifier = new Ed25519Signer(); verifier.Init(false, key); verifier.BlockUpdate(env.Json, 0, env.Json.Length);
        if (!verifier.VerifySignature(env.Signature)) throw new InvalidDataException("La firma de la actualización no es válida.");
        var manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(env.Json, Policy.Json) ?? throw new InvalidDataException("Manifiesto de actualización vacío.");
        ValidateManifest(manifest, sandbox);
        return new(manifest, env.Json, env.Signature, envelope);
    }

    public static void ValidateManifest(LauncherUpdateManifest m, bool sandbox = false)
    {
        if (m.SchemaVersion != 1 || m.Version is null || m.MinimumVersion is null || m.ExpiresUtc <= DateTimeOffset.UtcNow || m.Notes is null || m.Installer is null) throw new InvalidDataException("El manifiesto de actualización no cumple la política.");
        SemanticVersion.Parse(m.Version); SemanticVersion.Parse(m.MinimumVersion);
        var p = m.Installer;
        // A plain file name: no folder, drive or parent segment can reach the path.
        if (p.FileName is null || !System.Text.RegularExpressions.Regex.IsMatch(p.FileName, "^[A-Za-z0-9][A-Za-z0-9._ -]{0,127}$") || p.Size <= 0 || p.Size > MaxInstallerSize || p.Sha256 is null || !System.Text.RegularExpressions.Regex.IsMatch(p.Sha256, "^[a-f0-9]{64}$") || !Uri.TryCreate(p.Url, UriKind.Absolute, out var u)) throw new InvalidDataException("El instalador de la actualización no es válido.");
        var official = u.Scheme == Uri.UriSchemeHttps && u.Host == Host && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Query.Length == 0 && u.Fragment.Length == 0;
        var loopback = sandbox && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback && u.UserInfo.Length == 0 && u.Fragment.Length == 0;
        if (!official && !loopback) throw new InvalidDataException("Origen del instalador no autorizado.");
    }
}
