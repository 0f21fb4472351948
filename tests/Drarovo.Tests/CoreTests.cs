/*
 * The other Core jobs: the Mapa Base and official profiles catalogs, the game version and Steam
 * libraries, the mod folder and its consent, transfer progress, diagnostics and translation.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace Drarovo.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    /// <summary>
    /// Builds a profile asset with zip size 1000 and a hash of 64 repeated characters, the length
    /// of a hex SHA-256. Each listed file gets a 64-character hash and an empty URL.
    /// </summary>
    private static ProfileAsset Profile(string zip, string folder, string url, params (string Name, long Size)[] files)
        => new(zip, 1000, new string('a', 64), url, folder, files.Select(f => new Asset(f.Name, f.Size, new string('b', 64), "")).ToList());

    /// <summary>
    /// Sequence 2, expiring a day ahead. With no files passed it lists AtsOriginal.ProfileFiles at
    /// 10 bytes each. With no URL it uses the release URL for "ats-original-1".
    /// </summary>
    private static AtsOriginalCatalog MapaBase(string? url = null, params string[] files)
        => new(1, 2, "ats-original-1", DateTimeOffset.UtcNow.AddDays(1), "Ed25519", AtsOriginal.ProfileName, AtsOriginal.ProfileFolder,
            Profile(AtsOriginal.ZipName, AtsOriginal.ProfileFolder, url ?? AtsOriginal.ReleaseUrl("ats-original-1"), (files.Length > 0 ? files : AtsOriginal.ProfileFiles).Select(f => (f, 10L)).ToArray()));

    [Fact]
    public async Task AtsOriginalVerifiesValidatesFetchesAndEvaluates()
    {
        var key = new Ed25519Key();
        var json = JsonSerializer.SerializeToUtf8Bytes(MapaBase(), Policy.Json);
        Assert.Equal(AtsOriginal.ProfileName, AtsOriginal.Verify(json, key.Sign(json), key.PublicPem).ProfileName);
        // An extra file beyond the expected list is refused. So is a download URL under a
        // different path on the same host. Loopback over HTTP passes only in sandbox mode.
        Assert.Throws<InvalidDataException>(() => AtsOriginal.Validate(MapaBase(null, "profile.sii", "save/autosave/game.sii", "extra.sii")));
        Assert.Throws<InvalidDataException>(() => AtsOriginal.Validate(MapaBase("https://downloads.example/ats-original/otra/Mapa-Base.zip")));
        AtsOriginal.Validate(MapaBase("http://127.0.0.1:8/Mapa-Base.zip"), sandbox: true);

        var handler = new StubHandler(HttpStatusCode.OK, key.Envelope(json));
        // The envelope fetched from .../ats-original/latest.json yields sequence 2. The same
        // envelope from another path on that host is refused, so the path is checked and not just
        // the host.
        Assert.Equal(2, (await AtsOriginal.Fetch(new HttpClient(handler), new Uri("https://downloads.example/ats-original/latest.json"), key.PublicPem)).Catalog.Sequence);
        await Assert.ThrowsAsync<InvalidDataException>(() => AtsOriginal.Fetch(new HttpClient(handler), new Uri("https://downloads.example/otro.json"), key.PublicPem));

        // A root without profiles/<folder> is not installed. A nonexistent root in the list is
        // skipped without throwing, and one matching root is enough.
        Assert.False(AtsOriginal.IsInstalled([dir.Path]));
        Directory.CreateDirectory(dir["profiles/" + AtsOriginal.ProfileFolder]);
        Assert.True(AtsOriginal.IsInstalled(["/nonexistent", dir.Path]));
        // When the second argument is false, all three actions are NotPublished whatever the
        // first. When published: not installed gives NotInstalled, Enabled, NotInstalled;
        // installed gives Enabled, AlreadyInstalled, Enabled.
        Assert.Equal((AtsOriginal.ActionState.NotPublished, AtsOriginal.ActionState.NotPublished, AtsOriginal.ActionState.NotPublished), AtsOriginal.Evaluate(true, false));
        Assert.Equal((AtsOriginal.ActionState.NotInstalled, AtsOriginal.ActionState.Enabled, AtsOriginal.ActionState.NotInstalled), AtsOriginal.Evaluate(false, true));
        Assert.Equal((AtsOriginal.ActionState.Enabled, AtsOriginal.ActionState.AlreadyInstalled, AtsOriginal.ActionState.Enabled), AtsOriginal.Evaluate(true, true));
    }

    /// <summary>
    /// Each entry holds a display name, a profile name, a folder and a zip name. The folder order
    /// here is the order LauncherProfiles.ProfileFolders must return.
    /// </summary>
    private static readonly (string Name, string ProfileName, string Folder, string Zip)[] Official =
    [
        ("DB Evvera Server", "DB-Evvera-Server", "44422D4D61706B616C6F2D536572766572", "DB-Evvera-Server.zip"),
        ("Colombia Real Map", "Colombia Real Map", "436F6C6F6D626961205265616C204D6170", "Colombia-Real-Map.zip"),
        ("ATS Mapa Base", "Mapa Base", "4D6170612042617365", "ATS-Mapa-Base.zip")
    ];

    /// <summary>
    /// Builds the official catalog with one "a.scs" mod and two 10-byte files per profile. `change`
    /// lets a test replace the profile at a given index before the list is finished.
    /// </summary>
    private static LauncherProfilesCatalog Profiles(Func<int, LauncherProfile, LauncherProfile>? change = null)
        => new(1, 1, "profiles-1", DateTimeOffset.UtcNow.AddDays(1), "Ed25519", Official.Select((p, i) =>
        {
            var profile = new LauncherProfile(p.Name, p.ProfileName, p.Folder, ["a.scs"], Profile(p.Zip, p.Folder, LauncherProfiles.ReleaseUrl("profiles-1", p.Zip), ("profile.sii", 10), ("save/game.sii", 10)));
            return change?.Invoke(i, profile) ?? profile;
        }).ToList());

    [Fact]
    public void LauncherProfilesAcceptOnlyTheThreeOfficialProfiles()
    {
        var key = new Ed25519Key();
        var json = JsonSerializer.SerializeToUtf8Bytes(Profiles(), Policy.Json);
        Assert.Equal(3, LauncherProfiles.Verify(json, key.Sign(json), key.PublicPem).Profiles.Count);
        Assert.Equal(Official.Select(p => p.Folder), LauncherProfiles.ProfileFolders);

        var unknown = Profiles((i, p) => i == 0 ? p with { Name = "Otro" } : p);
        var missing = Profiles() with { Profiles = Profiles().Profiles.Take(2).ToList() };
        // Appends extra files to the profile at index 1 only, leaving the other two valid.
        LauncherProfilesCatalog WithFiles(params (string Name, long Size)[] extra) => Profiles((i, p) => i == 1 ? p with { Asset = p.Asset with { Files = [.. p.Asset.Files, .. extra.Select(f => new Asset(f.Name, f.Size, new string('c', 64), ""))] } } : p);
        foreach (var bad in new[] { unknown, missing, WithFiles(("mods/x.scs", 1)), WithFiles(("save/../x.sii", 1)), WithFiles(("save/a.sii", 64_000_000), ("save/b.sii", 64_000_000)) })
        {
            // Every bad catalog is signed correctly, so each rejection comes from the content
            // rules and not from the signature check.
            var badJson = JsonSerializer.SerializeToUtf8Bytes(bad, Policy.Json);
            Assert.Throws<InvalidDataException>(() => LauncherProfiles.Verify(badJson, key.Sign(badJson), key.PublicPem));
        }
    }

    [Fact]
    public void AtsVersionDetectsParsesAndLabels()
    {
        dir.Write("game2/bin/win_x64/amtrucks.exe", [0]);
        Assert.Equal("1.53", AtsVersion.Detect([dir["game1"], dir["game2"]], _ => "1.53.2.0"));
        Assert.Null(AtsVersion.Detect([dir["game1"]], _ => "1.53"));
        // An exe with no FileVersion (read as empty) is labelled by its ProductVersion.
        var exe = new System.Reflection.Emit.PersistedAssemblyBuilder(new("amtrucks"), typeof(object).Assembly);
        // The built assembly carries only an informational version of "1.49.3". Detect, called
        // with no reader, must read that from the file and cut it to "1.49".
        exe.SetCustomAttribute(new(typeof(System.Reflection.AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, ["1.49.3"]));
        exe.DefineDynamicModule("amtrucks");
        exe.Save(dir.Write("game3/bin/win_x64/amtrucks.exe", []));
        Assert.Equal("1.49", AtsVersion.Detect([dir["game3"]]));
        // "1.61beta" gives "1.61". null, "", "beta", "0.9" and "1234.5" are all refused with null.
        Assert.Equal("1.61", AtsVersion.ParseMajorMinor("1.61beta"));
        foreach (var refused in new[] { null, "", "beta", "0.9", "1234.5" })
            Assert.Null(AtsVersion.ParseMajorMinor(refused));
        Assert.Equal("ATS · 1.61", AtsVersion.Label("1.61"));
        Assert.Equal(AtsVersion.NotDetected, AtsVersion.Label(null));
    }

    [Fact]
    public void SteamLibrariesAreListedOnceInOrder()
    {
        // The library file lists the steam and lib roots. The second entry has two spaces before
        // its value, and the parser must accept that.
        dir.Write("steam/steamapps/libraryfolders.vdf", System.Text.Encoding.UTF8.GetBytes($"\"libraryfolders\" {{ \"0\" {{ \"path\" \"{dir["steam"]}\" }} \"1\" {{ \"path\"  \"{dir["lib"]}\" }} }}"));
        string Game(string root) => Path.Combine(dir[root], "steamapps", "common", "American Truck Simulator");
        // Trace: steam is read first and its file adds lib straight after it; "" is dropped; other
        // follows; the later lib input is already listed, so it is not repeated. Each result ends
        // in steamapps/common/American Truck Simulator.
        Assert.Equal([Game("steam"), Game("lib"), Game("other")], SteamLibraryDiscovery.GameDirectories([dir["steam"], "", dir["other"], dir["lib"]]));
    }

    [Fact]
    public void ModFolderAsksConsentForALinkOutsideTheRoot()
    {
        var root = dir["ats"]; var store = dir["store.json"];
        // With no link, the mod folder is <root>/mod and its kind is Plain.
        Assert.Equal(Path.Combine(root, "mod"), ModFolder.Resolve(root, null));
        Assert.Equal(ModFolderKind.Plain, ModFolder.Describe(root, null).Kind);

        Directory.CreateDirectory(dir["elsewhere"]);
        Directory.CreateDirectory(root);
        Directory.CreateSymbolicLink(Path.Combine(root, "mod"), dir["elsewhere"]);
        Assert.Equal(ModFolderKind.Redirected, ModFolder.Describe(root, null).Kind);
        // With no consent stored, a link pointing outside the root makes Resolve throw, and the
        // exception carries the target. Once consent is saved for that root and target, Resolve
        // returns the target.
        var redirected = Assert.Throws<RedirectedModFolderException>(() => ModFolder.Resolve(root, ModFolderAuthorization.Load(store, root)));
        Assert.Equal(dir["elsewhere"], redirected.Target);
        ModFolderAuthorization.Save(store, root, redirected.Target);
        Assert.Equal(dir["elsewhere"], ModFolder.Resolve(root, ModFolderAuthorization.Load(store, root)));

        Directory.Delete(Path.Combine(root, "mod"));
        Directory.CreateDirectory(Path.Combine(root, "inside"));
        Directory.CreateSymbolicLink(Path.Combine(root, "mod"), Path.Combine(root, "inside"));
        // A link to a folder inside the root is Refused. Resolve throws an IOException of another
        // type, so no consent prompt is offered.
        Assert.Equal(ModFolderKind.Refused, ModFolder.Describe(root, null).Kind);
        Assert.IsNotType<RedirectedModFolderException>(Assert.ThrowsAny<IOException>(() => ModFolder.Resolve(root, null)));
    }

    [Fact]
    public void TransferTrackerFoldsReportsIntoProgress()
    {
        // Total size is 100 + 300 = 400. A report for the unknown "z" is ignored and returns null.
        var tracker = new TransferTracker([new Asset("a", 100, "", ""), new Asset("b", 300, "", "")]);
        Assert.Null(tracker.Update(new("z", 1, 1, 0, "Descargando")));
        var first = tracker.Update(new("a", 50, 100, 2e6, "Descargando"))!;
        // 50 of 100 gives 50% for the current file and 50/400 = 12.5% overall, with no files
        // finished yet.
        Assert.Equal((50.0, 12.5, 0), (first.CurrentPercent, first.OverallPercent, first.FilesDone));
        // A reconnect that reports only 10 bytes does not move progress backwards, so it stays at
        // 50. The hashing stage is shown as indeterminate.
        Assert.Equal(50, tracker.Update(new("a", 10, 100, 0, "Reconectando"))!.CurrentReceived);
        Assert.True(tracker.Update(new("a", 100, 100, 0, "Verificando SHA-256"))!.Indeterminate);
        var done = tracker.Update(new("a", 0, 100, 0, "Instalado · verificado"))!;
        // The finished report carries 0 received, yet overall received counts the full 100 of "a",
        // and one file is done.
        Assert.Equal(("Completado", 1, 100L), (done.State, done.FilesDone, done.OverallReceived));

        // Invariant culture makes the decimal separator a dot. The sizes show decimal units:
        // 999,900,000 gives "999.9 MB", 1,500,000,000 gives "1.50 GB" and 3,400,000 per second
        // gives "3.4 MB/s".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("999.9 MB", ByteFormat.Size(999_900_000));
        Assert.Equal("1.50 GB", ByteFormat.Size(1_500_000_000));
        Assert.Equal("3.4 MB/s", ByteFormat.Speed(3_400_000));
    }

    [Fact]
    public void DiagnosticsAppendJsonLinesAndReadWin32Codes()
    {
        // The error and the info entry land in the same file, named from today's UTC date. Each
        // line parses as its own JSON object, with the levels "error" and "info" in write order.
        var file = LauncherDiagnostics.Write("Instalar", "/x", new IOException("falla"), dir.Path);
        Assert.Equal(file, LauncherDiagnostics.Info("Comprobar", "/y", "bien", dir.Path));
        Assert.EndsWith($"diagnostics-{DateTime.UtcNow:yyyyMMdd}.jsonl", file);
        var lines = File.ReadAllLines(file!).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(["error", "info"], lines.Select(l => l.GetProperty("level").GetString()));
        Assert.Equal("Instalar", lines[0].GetProperty("operation").GetString());

        // Code 5 is found on the inner Win32Exception. For 0x80070020 the expected 32 is its low
        // 16 bits, 0x0020. An exception carrying neither gives null.
        Assert.Equal(5, LauncherDiagnostics.ErrorCode(new Exception("x", new Win32Exception(5))));
        Assert.Equal(32, LauncherDiagnostics.ErrorCode(new IOException("x", unchecked((int)0x80070020))));
        Assert.Null(LauncherDiagnostics.ErrorCode(new InvalidDataException("x")));
    }

    [Fact]
    public void LocalizationTranslatesAndRemembersTheLanguage()
    {
        Assert.Equal("Verified", LocalizationCatalog.Translate("Verificado", "en-US"));
        Assert.Equal("Verificado", LocalizationCatalog.Translate("Verificado", "es"));
        // Asking for Spanish maps the English text back to its source. Text missing from the table
        // comes back unchanged even in English.
        Assert.Equal("Verificado", LocalizationCatalog.Translate("Verified", "es"));
        Assert.Equal("texto sin tabla", LocalizationCatalog.Translate("texto sin tabla", "en"));
        Assert.Equal("Available version: 1.2.0", LocalizationCatalog.Format("Versión disponible: {0}", "en", ["1.2.0"]));

        var path = dir["lang/language.txt"];
        // A missing file reads as Spanish. "EN_gb" is stored normalised and reads back as "en".
        // Saving onto a directory path must not throw.
        Assert.Equal("es", LocalizationCatalog.LoadLanguage(path));
        LocalizationCatalog.SaveLanguage(path, "EN_gb");
        Assert.Equal("en", LocalizationCatalog.LoadLanguage(path));
        LocalizationCatalog.SaveLanguage(dir.Path, "en");
    }
}
