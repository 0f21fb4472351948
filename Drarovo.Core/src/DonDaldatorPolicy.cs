/*
 * Authenticates a signed JSON catalog of a fixed set of three mod archives, checks it against a
 * strict policy, and then scans, installs or sets aside those archives in a mod folder. Verify
 * checks the Ed25519 signature before calling Validate, and the installer validates the catalog
 * again before every Scan or Install. Install downloads everything into staging under a private
 * state folder, then swaps each file in with a backup and checks it again. It rolls back every
 * change on any failure, and records the catalog sequence only after all files are in place.
 */
namespace Drarovo.Core;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed record DonModAsset(string Name, long Size, string Sha256, string Url);

public sealed record DonDaldatorCatalog(
    int SchemaVersion,
    long Sequence,
    string Release,
    DateTimeOffset ExpiresUtc,
    string SignatureAlgorithm,
    List<DonModAsset> Mods);

public sealed record SignedDonCatalog(DonDaldatorCatalog Catalog, byte[] Json, byte[] Signature);

public static class DonDaldatorPolicy
{
    /// <summary>
    /// The catalog must list exactly these names in this order, and Remove accepts only these
    /// names, compared ordinally.
    /// </summary>
    public static readonly string[] Names =
    [
        "Don_Daldator_Trucks.scs",
        "DB_Skins_y_Modificaciones.scs",
        "DB_Optimizacion_y_arreglos.scs"
    ];

    /// <summary>
    /// Property names are camel case and matched case-sensitively, so a catalog key that differs
    /// only in case is not bound.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true
    };

    /// <summary>
    /// The signature is checked over the raw bytes before deserializing, so JSON is parsed only
    /// once it is authenticated; every failure throws InvalidDataException.
    /// </summary>
    public static DonDaldatorCatalog Verify(byte[] json, byte[] signature, string publicKey, bool sandbox = false)
    {
        // Rejects catalogs over 128 KiB and any signature that is not the 64 bytes an Ed25519
        // signature has.
        if (json.Length > 128 * 1024 || signature.Length != 64 || string.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("Firma Ed25519 o clave pública no configurada para Don Daldator.");
        // Strips PEM armour and line breaks, leaving the base64 of the DER public-key structure
        // that PublicKeyFactory parses.
        var key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "").Trim()))
                  as Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters;
        // A key of any other algorithm fails the cast and ends here.
        if (key is null) throw new InvalidDataException("Se requiere una clave Ed25519.");
        var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        verifier.Init(false, key);
        verifier.BlockUpdate(json, 0, json.Length);
        if (!verifier.VerifySignature(signature)) throw new InvalidDataException("La firma del catálogo Don Daldator no es válida.");
        var parsed = JsonSerializer.Deserialize<DonDaldatorCatalog>(json, Json) ?? throw new InvalidDataException("Catálogo Don Daldator vacío.");
        Validate(parsed, sandbox);
        return parsed;
    }
    /// <summary>
    /// The sandbox flag only widens the accepted download origins; every other rule holds either
    /// way.
    /// </summary>
    public static void Validate(DonDaldatorCatalog c, bool sandbox = false)
    {
        // Release becomes a URL path segment, so it must start with a letter or digit and have at
        // most 64 letters, digits, dots and hyphens. The catalog must also be unexpired and list
        // Names in the same order.
        if (c.SchemaVersion != 1 || c.Sequence < 1 || c.SignatureAlgorithm != "Ed25519" || !Regex.IsMatch(c.Release, @"^[a-zA-Z0-9][a-zA-Z0-9.-]{0,63}$") || c.Release is "." or ".." || c.ExpiresUtc <= DateTimeOffset.UtcNow || c.Mods.Count != Names.Length || c.Mods.Select(a => a.Name).SequenceEqual(Names, StringComparer.Ordinal) == false) throw new InvalidDataException("El catálogo no cumple la política independiente de Don Daldator.");
        foreach (var m in c.Mods)
        {
            // The digest must be exactly 64 lowercase hex characters, so an uppercase digest is
            // rejected.
            if (m.Size <= 0 || m.Size > 64_000_000_000L || !Regex.IsMatch(m.Sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Tamaño o SHA-256 inválido en el catálogo Don Daldator.");
            if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var u)) throw new InvalidDataException("URL inválida.");
            // The URL must equal the fixed prefix plus release and mod name character for
            // character, so any other host, path or query fails.
            var official = u.Scheme == Uri.UriSchemeHttps && u.Host == "files.example" && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Fragment.Length == 0 && u.Query.Length == 0 && m.Url == "https://files.example/don-daldator/" + c.Release + "/" + m.Name;
            // In sandbox mode a plain-HTTP loopback URL with any path is also accepted.
            var loopback = sandbox && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback && u.UserInfo.Length == 0 && u.Fragment.Length == 0 && u.Query.Length == 0;
            if (!official && !loopback) throw new InvalidDataException("Origen de descarga Don Daldator no autorizado.");
        }
    }
}

public sealed class DonDaldatorInstaller
{
    private readonly string root;
    private readonly Downloader downloader;
    private readonly Action guard;
    private readonly bool sandbox;
    /// <summary>
    /// The lock, cache, staging, backups, removed mods and the recorded sequence all live under
    /// this folder inside the root.
    /// </summary>
    public string StateRoot => SafePath.Inside(root, ".drarovo/don-daldator");
    public DonDaldatorInstaller(string root, HttpClient http, Action? runningGuard = null, bool sandbox = false)
    {
        this.root = Path.GetFullPath(root);
        SafePath.TrustRoot(this.root);
        this.sandbox = sandbox;
        // The guard runs before each file step in Install and Remove, and the downloader gets the
        // same guard.
        guard = runningGuard ?? Installer.AtsGuard;
        downloader = new(http, guard);
    }
    /// <summary>
    /// Only reads files. A missing file yields Present and Verified both false without hashing, and
    /// Verified is true only when size and digest match.
    /// </summary>
    public async Task<IReadOnlyList<(DonModAsset Asset,bool Present,bool Verified)>> Scan(DonDaldatorCatalog catalog, string modDirectory, CancellationToken ct = default)
    {
        DonDaldatorPolicy.Validate(catalog, sandbox);
        var result = new List<(DonModAsset, bool, bool)>();
        foreach (var asset in catalog.Mods)
        {
            var path = SafePath.Inside(modDirectory, asset.Name);
            var present = File.Exists(path);
            result.Add((asset, present, present && await Integrity.Matches(path, asset.Size, asset.Sha256, ct)));
        }
        return result;
    }

    /// <summary>
    /// Works in two passes: every asset is downloaded and staged first, so a download failure
    /// leaves the mod folder untouched.
    /// </summary>
    public async Task Install(DonDaldatorCatalog catalog, string modDirectory, string bundledRoot, IProgress<Transfer>? progress, CancellationToken ct)
    {
        DonDaldatorPolicy.Validate(catalog, sandbox);
        guard();
        Directory.CreateDirectory(StateRoot);
        // The lock is held with FileShare.None until the method returns, so another Install on
        // this state root cannot open it meanwhile.
        await using var operationLock = new FileStream(SafePath.Inside(StateRoot, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var cache = SafePath.Inside(StateRoot, "cache"); Directory.CreateDirectory(cache);
        var stage = SafePath.Inside(StateRoot, "staging"); Directory.CreateDirectory(stage);
        var backups = SafePath.Inside(StateRoot, "backups"); Directory.CreateDirectory(backups);
        var staged = new List<(DonModAsset Asset,string Temp,string Target,string? Backup)>();
        var changed = new List<(string Target,string? Backup)>();
        try
        {
            foreach (var asset in catalog.Mods)
            {
                ct.ThrowIfCancellationRequested(); guard();
                var downloaded = await downloader.Get(new(asset.Name, asset.Size, asset.Sha256, asset.Url), cache, bundledRoot, progress, ct);
                var temp = SafePath.Inside(stage, Guid.NewGuid().ToString("N") + ".scs");
                File.Copy(downloaded, temp, false);
                var target = SafePath.Inside(modDirectory, asset.Name);
                string? backup = null;
                // A backup path is planned only for an existing file whose content differs,
                // because a matching file is skipped later.
                if (File.Exists(target) && !await Integrity.Matches(target, asset.Size, asset.Sha256, ct)) backup = SafePath.Inside(backups, Guid.NewGuid().ToString("N") + ".scs");
                staged.Add((asset, temp, target, backup));
            }
            Directory.CreateDirectory(modDirectory);
            foreach (var item in staged)
            {
                guard(); SafePath.NoLinks(item.Target, modDirectory);
                if (File.Exists(item.Target))
                {
                    // The target is checked again because it may have changed since staging; if it
                    // had matched then, no backup was planned and the next check throws.
                    if (await Integrity.Matches(item.Target, item.Asset.Size, item.Asset.Sha256, ct)) { File.Delete(item.Temp); continue; }
                    if (item.Backup is null) throw new IOException("Falta respaldo para el archivo que se reemplazará.");
                    File.Replace(item.Temp, item.Target, item.Backup);
                }
                else File.Move(item.Temp, item.Target);
                // The file is recorded before the hash check below, so a mismatch is rolled back
                // along with the rest.
                changed.Add((item.Target, item.Backup));
                if (!await Integrity.Matches(item.Target, item.Asset.Size, item.Asset.Sha256, ct)) throw new InvalidDataException("El archivo Don Daldator instalado no coincide con el SHA-256 firmado.");
                File.SetAttributes(item.Target, File.GetAttributes(item.Target) | FileAttributes.Hidden | FileAttributes.System);
                progress?.Report(new(item.Asset.Name, item.Asset.Size, item.Asset.Size, 0, "Instalado · verificado"));
            }
            // The sequence is written as ASCII decimal (sequence 7 gives the single byte '7') to a
            // flushed temp file and then moved over the old one, so a reader sees either the old
            // value or the new one.
            var statePath = SafePath.Inside(StateRoot, "sequence.json");
            var tempState = SafePath.Inside(StateRoot, "sequence.tmp");
            var bytes = Encoding.ASCII.GetBytes(catalog.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using (var f = new FileStream(tempState, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { f.Write(bytes); f.Flush(true); }
            if (File.Exists(statePath)) File.Move(tempState, statePath, true); else File.Move(tempState, statePath);
        }
        catch
        {
            // Undoes placed files newest first: a replaced file gets its backup restored, and a
            // newly created one is deleted.
            foreach (var item in changed.AsEnumerable().Reverse())
            {
                if (item.Backup is not null && File.Exists(item.Backup)) File.Replace(item.Backup, item.Target, null);
                else if (item.Backup is null && File.Exists(item.Target)) File.Delete(item.Target);
            }
            throw;
        }
        finally
        {
            // Deletes staged copies left behind; copies already moved into place or deleted no
            // longer exist.
            foreach (var item in staged) if (File.Exists(item.Temp)) File.Delete(item.Temp);
        }
    }
    /// <summary>
    /// Moves the mod aside instead of deleting it, and does nothing if the file is absent.
    /// </summary>
    public void Remove(DonModAsset asset, string modDirectory)
    {
        if (!DonDaldatorPolicy.Names.Contains(asset.Name, StringComparer.Ordinal)) throw new InvalidDataException("Mod Don Daldator no autorizado.");
        guard(); Directory.CreateDirectory(StateRoot);
        var source = SafePath.Inside(modDirectory, asset.Name);
        if (!File.Exists(source)) return;
        var folder = SafePath.Inside(StateRoot, "removed"); Directory.CreateDirectory(folder);
        // The random prefix keeps repeated removals of the same mod from colliding.
        var destination = SafePath.Inside(folder, Guid.NewGuid().ToString("N") + "-" + asset.Name);
        SafePath.NoLinks(source, modDirectory);
        File.Move(source, destination);
    }
}
