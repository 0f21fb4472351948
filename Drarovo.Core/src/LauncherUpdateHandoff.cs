/*
 * Copies the running launcher executable into a helper folder beside the installer and starts that
 * copy. The copy gets --apply-update followed by the parent id, install directory, installer path,
 * envelope path and current version. Running from a copy leaves the installed executable free for
 * the installer once this process exits. The method returns as soon as the helper starts and never
 * waits for it.
 */
using System.Diagnostics;
using System.IO;

namespace Drarovo.Core;

public static class LauncherUpdateHandoff
{
    public static void Start(
        string currentExecutable,
        string installDirectory,
        string installerPath,
        string envelopePath,
        string currentVersion,
        int parentProcessId)
    {
        currentExecutable = Path.GetFullPath(currentExecutable);
        installDirectory = Path.GetFullPath(installDirectory);
        installerPath = Path.GetFullPath(installerPath);
        envelopePath = Path.GetFullPath(envelopePath);
        if (!File.Exists(currentExecutable) || !File.Exists(installerPath) || !File.Exists(envelopePath))
        {
            throw new FileNotFoundException("Faltan los archivos verificados para iniciar la actualización.");
        }
        var helperDirectory = Path.Combine(Path.GetDirectoryName(installerPath)!, "helper");
        Directory.CreateDirectory(helperDirectory);
        SafePath.NoLinks(helperDirectory);
        var helper = Path.Combine(helperDirectory, "Drarovo Launcher.exe");
        File.Copy(currentExecutable, helper, overwrite: true);
        // ArgumentList quotes each value separately, so paths with spaces arrive as single
        // arguments.
        using var started = Process.Start(new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "--apply-update",
                parentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                installDirectory,
                installerPath,
                envelopePath,
                currentVersion
            }
        });
        if (started is null)
        {
            throw new IOException("No se inició el proceso auxiliar de actualización.");
        }
    }
}
