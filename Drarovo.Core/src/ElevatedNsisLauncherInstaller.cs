/*
 * Starts the installer through the shell with the runas verb to request administrator rights, runs
 * it silently with /S, adds /ROLLBACK for a rollback and /D= for the install directory, and waits
 * for it to exit. A native error 1223 at start is returned as ElevationCancelled with code 1223
 * instead of being thrown.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Drarovo.Core;

/// <summary>
/// Launches the exact verified NSIS installer through the Windows UAC consent
/// boundary.
/// </summary>
public sealed class ElevatedNsisLauncherInstaller : ILauncherUpdateInstaller
{
    public async Task<UpdateInstallerResult> RunAsync(
        string installerPath,
        string installDirectory,
        bool rollback,
        CancellationToken ct = default)
    {
        // /D= stays last and unquoted, because NSIS takes the rest of the command line as the
        // directory.
        var startInfo = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = "/S " + (rollback ? "/ROLLBACK " : "") + "/D=" + installDirectory
        };
        try
        {
            using var process = Process.Start(startInfo) ?? throw new IOException("No se inició el instalador NSIS.");
            await process.WaitForExitAsync(ct);
            return new UpdateInstallerResult(process.ExitCode, false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new UpdateInstallerResult(1223, true);
        }
    }
}
