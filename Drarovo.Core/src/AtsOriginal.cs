/*
 * Accepts a base-map profile catalog only after two checks pass: an Ed25519 signature over its
 * exact bytes, and a fixed policy on schema, names, file set, sizes, hashes and download URL.
 * Fetch downloads a small envelope holding the signed bytes and the signature, with limits on time
 * and size, and passes them to Verify. Verify then calls Validate, which can also be called alone
 * for a catalog that is already deserialized. The sandbox flag flows down this chain and is the
 * only way a loopback origin is allowed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Drarovo.Core;

public sealed record AtsOriginalCatalog(int SchemaVersion, long Sequence, string Release, DateTimeOffset ExpiresUtc, string SignatureAlgorithm, string ProfileName, string ProfileFolder, ProfileAsset Profile);
/// <summary>Artefacto separado «Mapa Base» para el juego base American Truck Simulator.</summary>
public static class AtsOriginal
{
    public const string ProfileFolder = "4D6170612042617365";
    public const string ProfileName = "Mapa Base";
    public const string ZipName = "Mapa-Base.zip";
    public const string Host = "downloads.example";
    /// <summary>
    /// Validate requires the catalog's file list to hold exactly these three names, in any order.
    /// </summary>
    public static readonly string[] ProfileFiles = ["profile.sii", "save/autosave/game.sii", "save/autosave/info.sii"];
    public static string ReleaseUrl(string release) => $"https://{Host}/ats-original/{release}/{ZipName}";
    /// <summary>Verifica antes de deserializar, usando los bytes firmados recibidos.</summary>
    public static AtsOriginalCatalog Verify(byte[] json, byte[] signature, string publicKey, bool sandbox = false)
    {
        // Caps the signed JSON at 65536 bytes and requires exactly 64 signature bytes, the fixed
        // Ed25519 signature length, before any key parsing.
        if (json.Length > 65536 || signature.Length != 64 || string.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("Firma Ed25519 o clave pública no configurada.");
        // PEM armor and line breaks are stripped, so the key may be given as PEM or as bare base64
        // SubjectPublicKeyInfo; any key type other than Ed25519 is rejected.
        if (PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "").Trim())) is not Ed25519PublicKeyParameters key) throw new InvalidDataException("Se requiere una clave Ed25519.");
        // The signature is checked over the raw bytes received, so the deserializer only sees
        // authenticated input.
        var verifier = new Ed25519Signer(); verifier.Init(false, key); verifier.BlockUpdate(json, 0, json.Length); if (!verifier.VerifySignature(signature)) throw new InvalidDataException("La firma Ed25519 no es válida.");
        var c = JsonSerializer.Deserialize<AtsOriginalCatalog>(json, Policy.Json) ?? throw new InvalidDataException("Manifiesto vacío."); Validate(c, sandbox); return c;
    }
    public static void Validate(AtsOriginalCatalog c, bool sandbox = false)
    {
        // The catalog must not be expired at check time. Sorting both name lists makes the file
        // set order-insensitive, and together with the count check it rejects duplicates and extra
        // names.
        if (c.SchemaVersion != 1 || c.Sequence < 1 || c.SignatureAlgorithm != "Ed25519" || !Regex.IsMatch(c.Release, "^ats-original-[a-zA-Z0-9.-]{1,48}$") || c.ExpiresUtc <= DateTimeOffset.UtcNow || c.ProfileName != ProfileName || c.ProfileFolder != ProfileFolder || c.Profile.Name != ZipName || c.Profile.Folder != ProfileFolder || c.Profile.Files.Count != ProfileFiles.Length || !c.Profile.Files.Select(a => a.Name).Order().SequenceEqual(ProfileFiles.Order())) throw new InvalidDataException("El manifiesto no cumple la política de Mapa Base.");
        // The zip may be up to 8,000,000 bytes and each listed file up to 16,000,000.
        ValidateHash(c.Profile.Size, c.Profile.Sha256, 8_000_000); foreach (var f in c.Profile.Files) ValidateHash(f.Size, f.Sha256, 16_000_000);
        var uri = new Uri(c.Profile.Url, UriKind.Absolute);
        // The URL must be HTTPS on the default port with no credentials, query or fragment, and it
        // must equal ReleaseUrl for the catalog's own release string.
        bool release = uri.Scheme == Uri.UriSchemeHttps && uri.Host == Host && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && uri.Query.Length == 0 && c.Profile.Url == ReleaseUrl(c.Release);
        // Only in sandbox mode is a plain-HTTP loopback URL allowed instead.
        var loopback = sandbox && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        if (!release && !loopback) throw new InvalidDataException("Origen de descarga no autorizado.");
    }
    /// <summary>Comprueba si alguna de las rutas dadas contiene la carpeta del perfil.</summary>
    public static bool IsInstalled(IEnumerable<string> roots) => roots.Any(root =>
    {
        // An I/O or permission error on one root counts as "not found there", and the search moves
        // on to the next root.
        try { return Directory.Exists(Path.Combine(root, "profiles", ProfileFolder)); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    });
    /// <summary>Usar, Descargar y Modificar: cuatro estados distintos, nunca una acción inventada.</summary>
    public enum ActionState { Enabled, AlreadyInstalled, NotInstalled, NotPublished }
    /// <summary>
    /// When published is false, all three actions report NotPublished, whatever installed is.
    /// </summary>
    public static (ActionState Use, ActionState Install, ActionState Modify) Evaluate(bool installed, bool published) => !published ? (ActionState.NotPublished, ActionState.NotPublished, ActionState.NotPublished) : !installed ? (ActionState.NotInstalled, ActionState.Enabled, ActionState.NotInstalled) : (ActionState.Enabled, ActionState.AlreadyInstalled, ActionState.Enabled);
    private static void ValidateHash(long size, string sha256, long maxSize)
    {
        // The hash must be exactly 64 lowercase hex characters, and the size must be at least 1
        // byte.
        if (size <= 0 || size > maxSize || !Regex.IsMatch(sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Tamaño o SHA-256 no válido.");
    }
    /// <summary>
    /// System.Text.Json reads both byte arrays from base64 JSON strings.
    /// </summary>
    private sealed record AtsEnvelope(byte[] Json, byte[] Signature);
    public static async Task<(AtsOriginalCatalog Catalog, byte[] Json, byte[] Signature)> Fetch(HttpClient http, Uri endpoint, string publicKey, bool sandbox = false, CancellationToken ct = default)
    {
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length > 0 || endpoint.Fragment.Length > 0 || endpoint.Query.Length > 0 || ((endpoint.Host != Host || !endpoint.IsDefaultPort || endpoint.AbsolutePath != "/ats-original/latest.json") && !(sandbox && endpoint.IsLoopback))) throw new InvalidDataException("Origen del catálogo de Mapa Base no autorizado.");
        // The linked source cancels after 30 seconds or when the caller's token fires, whichever
        // comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint) { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } } };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // Any Content-Encoding is rejected, so the size cap below counts the bytes exactly as they
        // arrive.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count > 0) throw new InvalidDataException("La respuesta del catálogo de Mapa Base no es válida.");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream(); var buffer = new byte[8192]; int n;
        // Headers-only completion lets the body be counted while it streams, and reading stops
        // with an error once it would exceed 131072 bytes.
        while ((n = await input.ReadAsync(buffer, timeout.Token)) > 0) { if (output.Length + n > 131072) throw new InvalidDataException("Catálogo de Mapa Base demasiado grande."); output.Write(buffer, 0, n); }
        var env = JsonSerializer.Deserialize<AtsEnvelope>(output.ToArray(), Policy.Json) ?? throw new InvalidDataException("Catálogo de Mapa Base vacío.");
        // Members missing from the envelope deserialize as null, so both are checked before they
        // reach Verify.
        if (env.Json is null || env.Signature is null) throw new InvalidDataException("Sobre incompleto.");
        var c = Verify(env.Json, env.Signature, publicKey, sandbox);
        return (c, env.Json, env.Signature);
    }
}
