/*
 * Downloads and installs against a loopback server: the resumable Downloader, the Evvera
 * Installer with its journal and profile, and the Don Daldator catalog and installer.
 */
namespace Drarovo.Tests;

public sealed class InstallerTests : IDisposable
{
    private readonly LoopbackServer server = new();
    private readonly TempDir dir = new();
    private readonly Catalog catalog;
    private string Mods => dir["mod"];

    public InstallerTests()
    {
        // One zip for both: its entries carry the time they were written.
        var zip = Make.Zip(Make.ProfileFiles());
        catalog = Make.Catalog(server.Url, zip: zip);
        foreach (var name in Policy.ModNames) server.Files[name] = Make.Mod(name);
        server.Files["Mapa-Evvera.zip"] = zip;
    }

    public void Dispose() { server.Dispose(); dir.Dispose(); }

    private Installer NewInstaller() => new(dir.Path, LauncherHttpClient.Create(), sandbox: true);

    [Fact]
    public async Task DownloaderGetsResumesAndRefusesAWrongRange()
    {
        var asset = catalog.Mods[0];
        var downloader = new Downloader(LauncherHttpClient.Create(), () => { });
        Directory.CreateDirectory(dir["cache"]);
        var path = await downloader.Get(asset, dir["cache"], dir["cache"], null, default);
        Assert.Equal(Make.Mod(asset.Name), File.ReadAllBytes(path));
        Assert.Equal(Path.Combine(dir["cache"], asset.Name), path);
        Assert.Null(server.LastRange);

        // Once the finished file is gone, the next Get starts over instead of trusting a stale checkpoint.
        File.Delete(path);
        Assert.Equal(path, await downloader.Get(asset, dir["cache"], dir["cache"], null, default));

        // A new release under the same name is downloaded afresh, not resumed from the old copy.
        var release = Make.Bytes(Make.Mod(asset.Name).Length, 77);
        server.Files[asset.Name] = release;
        Assert.Equal(release, File.ReadAllBytes(await downloader.Get(Make.Asset(asset.Name, release, asset.Url), dir["cache"], dir["cache"], null, default)));
        Assert.Null(server.LastRange);

        var other = catalog.Mods[1];
        dir.Write("cache/" + other.Name + ".download", Make.Mod(other.Name)[..40]);
        dir.Write("cache/" + other.Name + ".checkpoint", "40"u8.ToArray());
        Assert.Equal(Make.Mod(other.Name), File.ReadAllBytes(await downloader.Get(other, dir["cache"], dir["cache"], null, default)));
        Assert.Equal("bytes=40-", server.LastRange);

        var third = catalog.Mods[2];
        dir.Write("cache/" + third.Name + ".download", Make.Mod(third.Name)[..40]);
        server.Range = RangeMode.Wrong;
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => downloader.Get(third, dir["cache"], dir["cache"], null, default));
        Assert.Contains("Rango", error.Message);

        // A server error while resuming keeps the partial for the next Get.
        var failing = new Downloader(new HttpClient(new StubHandler(System.Net.HttpStatusCode.ServiceUnavailable, [])), () => { });
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.Get(third, dir["cache"], dir["cache"], null, default));
        Assert.True(File.Exists(dir["cache/" + third.Name + ".download"]));
    }

    [Fact]
    public async Task InstallPlacesTheNamedModsAndScanVerifiesThem()
    {
        var installer = NewInstaller();
        Assert.All(await installer.Scan(catalog, Mods), s => Assert.Equal("Sin instalar", s.State));
        var progress = new Collect<Transfer>();
        await installer.Install(catalog, Mods, Policy.ModNames.Take(2), progress, default);

        var states = await installer.Scan(catalog, Mods);
        Assert.Equal(["Verificado", "Verificado", "Sin instalar"], states.Take(3).Select(s => s.State));
        Assert.True(states[0].Valid);
        Assert.Equal("7", File.ReadAllText(dir[".drarovo/sequence.json"]));
        Assert.False(File.Exists(dir[".drarovo/transaction.json"]));
        Assert.Equal(2, progress.Items.Count(t => t.State == "Instalado · verificado"));

        File.WriteAllBytes(Path.Combine(Mods, Policy.ModNames[0]), [1, 2, 3]);
        Assert.Equal("Requiere reparación", (await installer.Scan(catalog, Mods))[0].State);
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.Install(catalog, Mods, ["otro.scs"], null, default));
    }

    [Fact]
    public async Task AWrongServedHashLeavesTheModFolderAsItWas()
    {
        var first = Path.Combine(Mods, Policy.ModNames[0]);
        dir.Write("mod/" + Policy.ModNames[0], [9, 9, 9]);
        server.Files[Policy.ModNames[1]] = Make.Bytes(Make.Mod(Policy.ModNames[1]).Length, 200);

        await Assert.ThrowsAsync<InvalidDataException>(() => NewInstaller().Install(catalog, Mods, Policy.ModNames.Take(2), null, default));
        Assert.Equal([9, 9, 9], File.ReadAllBytes(first));
        Assert.False(File.Exists(Path.Combine(Mods, Policy.ModNames[1])));
        Assert.False(File.Exists(dir[".drarovo/sequence.json"]));
    }

    [Fact]
    public async Task AJournalLeftBehindIsRolledBackByTheNextInstall()
    {
        var replaced = dir.Write("mod/" + Policy.ModNames[0], [1]);
        var backup = dir.Write(".drarovo/backups/b.scs", [7, 7]);
        var added = dir.Write("mod/" + Policy.ModNames[1], [2]);
        var plan = new ModTransaction([new(Policy.ModNames[0], backup, true, "x"), new(Policy.ModNames[1], "", false, "y")], 3, 7);
        dir.Write(".drarovo/transaction.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(plan, Policy.Json));

        await NewInstaller().Install(catalog, Mods, [Policy.ModNames[2]], null, default);
        Assert.Equal([7, 7], File.ReadAllBytes(replaced));
        Assert.False(File.Exists(added));
        Assert.True(File.Exists(Path.Combine(Mods, Policy.ModNames[2])));
    }

    [Fact]
    public async Task RemoveMovesTheModAside()
    {
        var installer = NewInstaller();
        var path = dir.Write("mod/" + Policy.ModNames[3], [5]);
        installer.Remove(catalog.Mods[3], Mods);
        Assert.False(File.Exists(path));
        Assert.EndsWith(Policy.ModNames[3], Assert.Single(Directory.GetFiles(dir[".drarovo/removed"])));
        installer.Remove(catalog.Mods[3], Mods);
        Assert.Throws<InvalidDataException>(() => installer.Remove(catalog.Mods[3] with { Name = "otro.scs" }, Mods));
    }

    [Fact]
    public async Task TheProfileReplacesAnExistingFolderOnlyWithConfirmation()
    {
        var installer = NewInstaller();
        Assert.Equal("Sin instalar", await installer.ProfileStatus(catalog));
        Assert.True(await installer.InstallProfile(catalog, false, null, default));
        Assert.Equal("Verificado", await installer.ProfileStatus(catalog));

        var custom = Path.Combine(installer.ProfilePath, "profile.sii");
        File.WriteAllText(custom, "mine");
        Assert.Equal("Requiere reparación", await installer.ProfileStatus(catalog));
        Assert.False(await installer.InstallProfile(catalog, false, null, default));
        Assert.Equal("mine", File.ReadAllText(custom));

        Assert.True(await installer.InstallProfile(catalog, true, null, default));
        Assert.Equal("Verificado", await installer.ProfileStatus(catalog));
        var backup = Assert.Single(Directory.GetDirectories(dir["profiles"], ".drarovo-backup-*"));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(backup, "profile.sii")));
    }

    [Fact]
    public async Task AProfileZipThatLacksAListedFileIsAReadError()
    {
        var files = Make.ProfileFiles();
        files.Remove("profile.sii");
        server.Files["Mapa-Evvera.zip"] = Make.Zip(files);
        var broken = Make.Catalog(server.Url, zip: server.Files["Mapa-Evvera.zip"]) with { Profile = catalog.Profile with { Size = server.Files["Mapa-Evvera.zip"].Length, Sha256 = Make.Sha(server.Files["Mapa-Evvera.zip"]) } };
        var error = await Assert.ThrowsAsync<ModReadException>(() => NewInstaller().InstallProfile(broken, false, null, default));
        Assert.Contains("Mapa-Evvera.zip", error.Path);
        Assert.False(Directory.Exists(dir["profiles/" + Policy.ProfileFolder]));
    }

    [Fact]
    public async Task DonDaldatorVerifiesScansInstallsAndRemoves()
    {
        foreach (var name in DonDaldatorPolicy.Names) server.Files[name] = Make.Mod(name);
        var key = new Ed25519Key();
        var don = new DonDaldatorCatalog(1, 4, "r1", DateTimeOffset.UtcNow.AddDays(1), "Ed25519",
            DonDaldatorPolicy.Names.Select(n => new DonModAsset(n, Make.Mod(n).Length, Make.Sha(Make.Mod(n)), server.Url(n))).ToList());
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(don, DonDaldatorPolicy.Json);
        Assert.Throws<InvalidDataException>(() => DonDaldatorPolicy.Verify(json, key.Sign(json), key.PublicPem));
        var verified = DonDaldatorPolicy.Verify(json, key.Sign(json), key.PublicPem, sandbox: true);

        var installer = new DonDaldatorInstaller(dir.Path, LauncherHttpClient.Create(), sandbox: true);
        Directory.CreateDirectory(dir["bundle"]);
        server.Files[DonDaldatorPolicy.Names[2]] = Make.Bytes(Make.Mod(DonDaldatorPolicy.Names[2]).Length, 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.Install(verified, Mods, dir["bundle"], null, default));
        Assert.All(await installer.Scan(verified, Mods), s => Assert.False(s.Present));

        server.Files[DonDaldatorPolicy.Names[2]] = Make.Mod(DonDaldatorPolicy.Names[2]);
        await installer.Install(verified, Mods, dir["bundle"], null, default);
        Assert.All(await installer.Scan(verified, Mods), s => Assert.True(s.Verified));
        Assert.Equal("4", File.ReadAllText(Path.Combine(installer.StateRoot, "sequence.json")));

        installer.Remove(verified.Mods[0], Mods);
        Assert.False((await installer.Scan(verified, Mods))[0].Present);
        Assert.Single(Directory.GetFiles(Path.Combine(installer.StateRoot, "removed")));
    }
}
