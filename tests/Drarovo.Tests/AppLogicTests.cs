/*
 * The App's WPF-free logic, compiled in from Drarovo.App: row and primary-action rules,
 * favourites, elevation, remote fetch, shutdown, terms, instance identity and the policy texts.
 */
using Drarovo.App;

namespace Drarovo.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own TempDir, which Dispose
/// removes afterwards.
/// </summary>
public sealed class AppLogicTests : IDisposable
{
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    [Fact]
    public void RowPolicyClassifiesAndGatesActions()
    {
        // Readiness is checked before the status text: while not ready, even "Verificado"
        // classifies as Unknown.
        Assert.Equal(EvveraRowState.Unknown, EvveraRowPolicy.Classify("Verificado", ready: false, busy: false));
        Assert.Equal(EvveraRowState.Paused, EvveraRowPolicy.Classify("En pausa", true, busy: true));
        Assert.Equal(EvveraRowState.Downloading, EvveraRowPolicy.Classify("Descargando", true, true));
        // The same "Verificado" text means Hashing while busy. The settled verified state comes
        // from "Instalado · verificado" when not busy (next line).
        Assert.Equal(EvveraRowState.Hashing, EvveraRowPolicy.Classify("Verificado", true, true));
        Assert.Equal(EvveraRowState.Verified, EvveraRowPolicy.Classify("Instalado · verificado", true, false));
        Assert.Equal(EvveraRowState.Missing, EvveraRowPolicy.Classify("Sin instalar", true, false));
        Assert.Equal(EvveraRowState.Damaged, EvveraRowPolicy.Classify("Requiere reparación", true, false));
        // A status text that none of the rules recognise stays Unknown even when ready.
        Assert.Equal(EvveraRowState.Unknown, EvveraRowPolicy.Classify("Esperando catálogo", true, false));
        // While downloading, the installed flag keeps its previous value instead of being
        // recomputed from the state.
        Assert.True(EvveraRowPolicy.Installed(EvveraRowState.Downloading, previous: true));

        // The seven flags are compared positionally, so reordering the record's parameters changes
        // what these expectations mean.
        Assert.Equal(new EvveraRowActions(false, true, true, false, false, false, false), EvveraRowPolicy.Actions(EvveraRowState.Damaged, false));
        Assert.Equal(new EvveraRowActions(false, false, false, true, true, false, true), EvveraRowPolicy.Actions(EvveraRowState.Downloading, true));
        // A running operation disables downloading even for a Missing row.
        Assert.False(EvveraRowPolicy.Actions(EvveraRowState.Missing, operationRunning: true).CanDownload);

        EvveraRowState[] states = [EvveraRowState.Missing, EvveraRowState.Damaged, EvveraRowState.Verified];
        // With Missing and Damaged rows present and no operation running, both bulk flags are
        // true. Any running operation turns both off.
        Assert.Equal((true, true), EvveraRowPolicy.Bulk(states, false));
        Assert.Equal((false, false), EvveraRowPolicy.Bulk(states, true));
        // Only Damaged rows are named, in input order. Missing "a" and Verified "c" are left out.
        Assert.Equal(["b", "d"], EvveraRowPolicy.NamesToUpdate([("a", EvveraRowState.Missing), ("b", EvveraRowState.Damaged), ("c", EvveraRowState.Verified), ("d", EvveraRowState.Damaged)]));
    }

    [Fact]
    public void PrimaryActionFollowsTheSevenModCounts()
    {
        // The three counts must be non-negative and add up to seven. Traced cases: 7,0,0 gives
        // None; 0,7,0 gives Install; 4,3,0 gives CompleteInstallation; 5,0,2 gives Update; 4,2,1
        // gives InstallAndUpdate.
        Assert.Equal(EvveraPrimaryAction.None, EvveraActionPolicy.Resolve(7, 0, 0));
        Assert.Equal(EvveraPrimaryAction.Install, EvveraActionPolicy.Resolve(0, 7, 0));
        Assert.Equal(EvveraPrimaryAction.CompleteInstallation, EvveraActionPolicy.Resolve(4, 3, 0));
        Assert.Equal(EvveraPrimaryAction.Update, EvveraActionPolicy.Resolve(5, 0, 2));
        Assert.Equal(EvveraPrimaryAction.InstallAndUpdate, EvveraActionPolicy.Resolve(4, 2, 1));
        // A total of six throws, and so does a total of seven that contains a negative count.
        Assert.Throws<ArgumentOutOfRangeException>(() => EvveraActionPolicy.Resolve(3, 3, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EvveraActionPolicy.Resolve(8, -1, 0));
    }

    [Fact]
    public void FavouritesComeFirstAndPersist()
    {
        // The result is a list of indices, not names. Favourite "c" at index 2 leads, followed by
        // index 1 and then index 0.
        Assert.Equal([2, 1, 0], EvveraFavorites.DisplayOrder([("b", "Zeta"), ("a", "alpha"), ("c", "Mid")], new HashSet<string> { "c" }));
        var path = dir["favs/favorites.txt"];
        // The file and its "favs" folder do not exist yet, and loading still gives an empty set.
        Assert.Empty(EvveraFavorites.Load(path));
        EvveraFavorites.Save(path, ["z", "a"]);
        // Save creates the folder and writes one entry per line, sorted, so "z","a" is stored as
        // "a","z".
        Assert.Equal(["a", "z"], File.ReadAllLines(path));
        Assert.Equal(new HashSet<string> { "a", "z" }, EvveraFavorites.Load(path));
        // Saving onto a directory path must not throw. A null path loads as empty.
        EvveraFavorites.Save(dir.Path, ["x"]);
        Assert.Empty(EvveraFavorites.Load(null));
    }

    [Fact]
    public void ElevationIsOfferedOnlyForDeniedWrites()
    {
        // Elevation is offered for an IOException that wraps an access denial, or whose HResult is
        // the value given in the next line, but only when the second argument is true.
        Assert.True(ElevatedLaunchPolicy.ShouldRequest(new IOException("x", new UnauthorizedAccessException()), true));
        Assert.True(ElevatedLaunchPolicy.ShouldRequest(new IOException("x", unchecked((int)0x80070005)), true));
        Assert.False(ElevatedLaunchPolicy.ShouldRequest(new UnauthorizedAccessException(), false));
        // A ModReadException is not offered elevation even though it wraps an
        // UnauthorizedAccessException. An unrelated type, such as InvalidDataException, is refused
        // too.
        Assert.False(ElevatedLaunchPolicy.ShouldRequest(new ModReadException("z.zip", "x", new UnauthorizedAccessException()), true));
        Assert.False(ElevatedLaunchPolicy.ShouldRequest(new InvalidDataException(), true));
        // A started process counts as Started whatever code accompanies it. Not started with 1223
        // is Cancelled, and not started with no code is Failed.
        Assert.Equal(ElevatedLaunchResult.Started, ElevatedLaunchPolicy.Classify(true, 1223));
        Assert.Equal(ElevatedLaunchResult.Cancelled, ElevatedLaunchPolicy.Classify(false, 1223));
        Assert.Equal(ElevatedLaunchResult.Failed, ElevatedLaunchPolicy.Classify(false));
    }

    [Fact]
    public void RemoteCatalogsAreFetchedOnlyOutsideSandbox()
    {
        // Fetching happens only for false then true. Either true then true, or false then false,
        // skips it. Sequence 6 passes the check and 5 does not.
        Assert.True(RemoteCatalogPolicy.ShouldFetch(false, true));
        Assert.False(RemoteCatalogPolicy.ShouldFetch(true, true));
        Assert.False(RemoteCatalogPolicy.ShouldFetch(false, false));
        Assert.True(RemoteCatalogPolicy.HasRequiredEvveraSequence(6));
        Assert.False(RemoteCatalogPolicy.HasRequiredEvveraSequence(5));
    }

    [Fact]
    public async Task ShutdownDrainsAndReleasesAfterAFault()
    {
        var released = 0;
        var slow = Task.Delay(50);
        // The batch mixes a faulted task, a null entry and a 50 ms delay. DrainAsync must wait for
        // the delay, swallow the fault, skip the null, and call the release callback exactly once.
        await ShutdownBarrier.DrainAsync([Task.FromException(new IOException()), null!, slow], () => released++);
        Assert.True(slow.IsCompleted);
        Assert.Equal(1, released);
        // When enumerating the task sequence itself throws, the exception reaches the caller, yet
        // release still runs, taking the count to 2.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ShutdownBarrier.DrainAsync(Throwing(), () => released++));
        Assert.Equal(2, released);
        static IEnumerable<Task> Throwing() { yield return Task.CompletedTask; throw new InvalidOperationException(); }
    }

    [Fact]
    public void TermsMustBeAcceptedInTheirCurrentVersion()
    {
        // No terms file exists yet, so nothing counts as accepted until AcceptCurrentVersion
        // writes one.
        var store = new TermsAcceptanceStore(dir["terms/terms.txt"]);
        Assert.False(store.HasAcceptedCurrentVersion());
        store.AcceptCurrentVersion();
        Assert.True(store.HasAcceptedCurrentVersion());
        // Overwriting the file with a different version string revokes the acceptance. Only the
        // exact current version counts.
        File.WriteAllText(dir["terms/terms.txt"], "2020-01-01-v1");
        Assert.False(store.HasAcceptedCurrentVersion());
    }

    [Fact]
    public void InstanceNamesAreSharedPerSandboxRoot()
    {
        // A trailing slash on the sandbox root gives the same mutex and pipe names. A different
        // root, or non-sandbox mode, gives a different name.
        Assert.Equal(LauncherInstanceIdentity.MutexName(true, dir.Path), LauncherInstanceIdentity.MutexName(true, dir.Path + "/"));
        Assert.Equal(LauncherInstanceIdentity.ActivationPipeName(true, dir.Path), LauncherInstanceIdentity.ActivationPipeName(true, dir.Path + "/"));
        Assert.NotEqual(LauncherInstanceIdentity.MutexName(true, dir.Path), LauncherInstanceIdentity.MutexName(true, dir["other"]));
        Assert.NotEqual(LauncherInstanceIdentity.MutexName(false), LauncherInstanceIdentity.MutexName(true, dir.Path));
    }

    [Fact]
    public void PolicyTextsFollowTheLanguage()
    {
        // English tags select the English texts. Any other tag, such as "fr", falls back to the
        // Spanish ones.
        Assert.Equal(PolicyContent.TermsEnglish, PolicyContent.TermsFor("en-GB"));
        Assert.Equal(PolicyContent.PrivacyEnglish, PolicyContent.PrivacyFor("en"));
        Assert.Equal(PolicyContent.Terms, PolicyContent.TermsFor("fr"));
        Assert.Equal(PolicyContent.Privacy, PolicyContent.PrivacyFor("es"));
    }
}
