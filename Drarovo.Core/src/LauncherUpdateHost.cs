/*
 * Applies a downloaded update from inside the helper process. It resolves and checks every path,
 * waits for the parent launcher to exit, confirms the installed launcher still reports the
 * expected current version, then re-verifies the envelope and installer before running it.
 * Afterwards a caller-supplied check must confirm the signed version. Failing that, it may run the
 * installer again in rollback mode, and it restarts whichever launcher is present. The returned
 * int serves as a process exit code.
 */
using System.Diagnostics;
using System.IO;

namespace Drarovo.Core;

/// <summary>
/// Runs in the helper copied from the current launcher. It waits for the
/// parent's exit, verifies the exact signed installer, runs it, relaunches, and
/// asks the installer to roll back when the new version cannot be confirmed.
/// </summary>
public static class LauncherUpdateHost
{
    /// <summary>
    /// Returns 0 on a confirmed update and 1223 when elevation was declined. A failed rollback
    /// returns its own exit code. Otherwise it returns the installer's exit code, or 1 when the
    /// installer reported 0 but verification failed.
    /// </summary>
    public static async Task<int> RunAsync(
        LauncherUpdateApplyRequest request,
        ILauncherUpdateInstaller installer,
        Func<string, string, CancellationToken, Task<bool>> verifyInstalledVersion,
        Action<string> restart,
        CancellationToken ct = default,
        bool sandbox = false,
        Func<string, string, bool>? currentVersionMatches = null)
    {
        var directory = Path.GetFullPath(request.InstallDirectory);
        var launcherPath = Path.Combine(directory, "Drarovo Launcher.exe");
        var installerPath = Path.GetFullPath(request.InstallerPath);
        var envelopePath = Path.GetFullPath(request.EnvelopePath);
        if (!Directory.Exists(directory) || !File.Exists(launcherPath) ||
            !File.Exists(installerPath) || !File.Exists(envelopePath))
        {
            throw new InvalidDataException("Faltan archivos para completar la actualización.");
        }
        SafePath.NoLinks(directory);
        SafePath.NoLinks(launcherPath);
        SafePath.NoLinks(installerPath);
        SafePath.NoLinks(envelopePath);
        // Nothing is checked or run until the parent has exited; a two-minute wait or a
        // cancellation throws instead.
        await WaitForParent(request.ParentProcessId, ct);
        // A missing ProductVersion becomes empty. A supplied currentVersionMatches replaces the
        // ordinal comparison entirely.
        var installedVersion = FileVersionInfo.GetVersionInfo(launcherPath).ProductVersion?.Trim() ?? "";
        var currentMatches = currentVersionMatches?.Invoke(launcherPath, request.CurrentVersion) ??
            string.Equals(installedVersion, request.CurrentVersion, StringComparison.Ordinal);
        if (!currentMatches)
        {
            throw new InvalidDataException("La versión instalada cambió antes de la actualización.");
        }
        var signed = LauncherUpdateFeed.VerifyEnvelope(
            await File.ReadAllBytesAsync(envelopePath, ct),
            request.PublicKey,
            sandbox);
        // The installer must pass four checks. The signed version must be strictly newer, and the
        // installer must sit in the envelope's directory under the signed name. Its size and hash
        // must also still match. Example: current 1.4.0 with signed 1.4.0 is rejected.
        if (SemanticVersion.Parse(signed.Manifest.Version).CompareTo(
                SemanticVersion.Parse(request.CurrentVersion)) <= 0 ||
            !string.Equals(Path.GetDirectoryName(installerPath), Path.GetDirectoryName(envelopePath), StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(installerPath) != signed.Manifest.Installer.FileName ||
            !await Integrity.Matches(
                installerPath,
                signed.Manifest.Installer.Size,
                signed.Manifest.Installer.Sha256,
                ct))
        {
            throw new InvalidDataException("El instalador ya no coincide con los metadatos firmados.");
        }
        var result = await installer.RunAsync(installerPath, directory, rollback: false, ct);
        // Declined elevation changed nothing, so the old launcher is restarted.
        if (result.ElevationCancelled)
        {
            if (File.Exists(launcherPath))
            {
                restart(launcherPath);
            }
            return 1223;
        }
        var verified = result.ExitCode == 0 &&
            File.Exists(launcherPath) &&
            await verifyInstalledVersion(launcherPath, signed.Manifest.Version, ct);
        if (verified)
        {
            restart(launcherPath);
            return 0;
        }
        // Rollback runs only when a .rollback copy exists and the exit code is neither of
        // LauncherCloser's refusals, Declined or NotClosed.
        // A rollback whose elevation is declined is not reported as its own failure.
        var rollbackCandidate = launcherPath + ".rollback";
        var recoverableExitCode = result.ExitCode is LauncherCloser.Declined or LauncherCloser.NotClosed;
        if (File.Exists(rollbackCandidate) && !recoverableExitCode)
        {
            var rollback = await installer.RunAsync(installerPath, directory, rollback: true, ct);
            if (rollback.ExitCode != 0 && !rollback.ElevationCancelled)
            {
                return rollback.ExitCode;
            }
        }
        if (File.Exists(launcherPath))
        {
            restart(launcherPath);
        }
        // A 0 exit that failed verification is turned into 1 so callers see a failure.
        return result.ExitCode == 0 ? 1 : result.ExitCode;
    }

    /// <summary>
    /// Rejects non-positive ids and the helper's own id. The linked timeout throws
    /// OperationCanceledException after two minutes, and ArgumentException from GetProcessById
    /// means no such process.
    /// </summary>
    private static async Task WaitForParent(int pid, CancellationToken ct)
    {
        if (pid <= 0 || pid == Environment.ProcessId)
        {
            throw new InvalidDataException("Proceso origen no válido.");
        }
        try
        {
            using var parent = Process.GetProcessById(pid);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
            // It exited before the helper attached.
        }
    }
}
