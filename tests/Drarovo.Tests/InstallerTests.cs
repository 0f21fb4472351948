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
        catalog = Make.Catalog(server.Url);
        foreach (var name in Policy.ModNames) server.Files[name] = Make.Mod(name);
        server.Files["Mapa-Evvera.zip"] = Make.Zip(Make.ProfileFiles());
    }

    public void Dispose() { server.Dispose(); dir.Dispose(); }

    [Fact]
    public async Task DownloaderGetsResumesAndRefusesAWrongRange()
    {
        var asset = catalog.Mods[0];
        var downloader = new Downloader(LauncherHttpClient.Create(), () => { });
        Directory.CreateDirectory(dir["cache"]);
        var path = await downloader.Get(asset, dir["cache"], dir["cache"], null, default);
        Assert.Equal(Make.Mod(asset.Name), File.ReadAllBytes(path));
        Assert.Null(server.LastRange);

        // Once the finished file is gone, the next Get starts over instead of trusting a stale checkpoint.
        File.Delete(path);
        Assert.Equal(path, await downloader.Get(asset, dir["cache"], dir["cache"], null, default));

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
    }
}
