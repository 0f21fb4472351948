/*
 * Restores the previous launcher by running the cached installer of the installed version in
 * rollback mode. RecoverFromCacheAsync finds that cache from the installed version alone, using
 * the same hashed directory name as the downloader. It verifies the envelope there and passes the
 * installer path on. RollbackLastSuccessfulUpdateAsync requires a .rollback copy with a strictly
 * lower version, an envelope signed for exactly the installed version, and an installer matching
 * its signed size and hash. Success means the launcher reports the backup's version and the backup
 * is gone.
 */
using System.IO;

namespace Drarovo.Core;

/// <summary>
/// Recovery uses only state already cached locally: the current install, its
/// signed update envelope, the exact signed installer, and the rollback copy
/// beside the launcher.
/// </summary>
public static class LauncherUpdateRecovery
{
    public static async Task<bool> RecoverFromCacheAsync(
        string installDirectory,
        string updateRoot,
        string publicKey,
        ILauncherUpdateInstaller installer,
        Func<string, string> readVersion,
        Action<string> restart,
        CancellationToken ct = default,
        bool sandbox = false)
    {
        var current = Path.Combine(Path.GetFullPath(installDirectory), "Drarovo Launcher.exe");
        // The trimmed output of readVersion must equal the version string used when downloading,
        // or the hashed directory will not match.
        var currentVersion = readVersion(current).Trim();
        var versionDirectory = Path.Combine(
            Path.GetFullPath(updateRoot),
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(currentVersion))).Substring(0, 24));
        var envelopePath = Path.Combine(versionDirectory, "update.envelope.json");
        // A missing cache throws rather than returning false; false is kept for declined
        // elevation.
        if (!File.Exists(envelopePath))
        {
            throw new InvalidDataException("No se encontró el paquete de actualización en la caché local.");
        }
        SafePath.NoLinks(updateRoot);
        SafePath.NoLinks(versionDirectory);
        SafePath.NoLinks(envelopePath);
        // This check only yields the installer's file name; the rollback method verifies the
        // envelope again along with the installer hash.
        var signed = LauncherUpdateFeed.VerifyEnvelope(
            await File.ReadAllBytesAsync(envelopePath, ct),
            publicKey,
            sandbox);
        var installerPath = Path.Combine(versionDirectory, signed.Manifest.Installer.FileName);
        return await RollbackLastSuccessfulUpdateAsync(
            installDirectory,
            installerPath,
            envelopePath,
            publicKey,
            installer,
            readVersion,
            restart,
            ct,
            sandbox);
    }

    public static async Task<bool> RollbackLastSuccessfulUpdateAsync(
        string installDirectory,
        string installerPath,
        string envelopePath,
        string publicKey,
        ILauncherUpdateInstaller installer,
        Func<string, string> readVersion,
        Action<string> restart,
        CancellationToken ct = default,
        bool sandbox = false)
    {
        // Paths are made absolute so the directory comparison below sees relative and absolute
        // forms alike.
        installDirectory = Path.GetFullPath(installDirectory);
        installerPath = Path.GetFullPath(installerPath);
        envelopePath = Path.GetFullPath(envelopePath);
        var launcher = Path.Combine(installDirectory, "Drarovo Launcher.exe");
        var backup = launcher + ".rollback";
        if (!Directory.Exists(installDirectory) || !File.Exists(launcher) || !File.Exists(backup) ||
            !File.Exists(installerPath) || !File.Exists(envelopePath))
        {
            throw new InvalidDataException("No hay una actualización local verificable para recuperar.");
        }
        SafePath.NoLinks(installDirectory);
        SafePath.NoLinks(launcher);
        SafePath.NoLinks(backup);
        SafePath.NoLinks(installerPath);
        SafePath.NoLinks(envelopePath);
        var installedVersion = readVersion(launcher).Trim();
        var previousVersion = readVersion(backup).Trim();
        // Example: backup 1.3.2 with installed 1.4.0 passes. An equal or higher backup throws, so
        // a rollback never moves forward.
        if (SemanticVersion.Parse(previousVersion).CompareTo(
                SemanticVersion.Parse(installedVersion)) >= 0)
        {
            throw new InvalidDataException("La copia anterior no es una versión inferior.");
        }
        var signed = LauncherUpdateFeed.VerifyEnvelope(
            await File.ReadAllBytesAsync(envelopePath, ct),
            publicKey,
            sandbox);
        // The envelope must name exactly the installed version, which ties the rollback installer
        // to the version being removed.
        if (signed.Manifest.Version != installedVersion ||
            Path.GetFileName(installerPath) != signed.Manifest.Installer.FileName ||
            !string.Equals(Path.GetDirectoryName(installerPath), Path.GetDirectoryName(envelopePath), StringComparison.OrdinalIgnoreCase) ||
            !await Integrity.Matches(
                installerPath,
                signed.Manifest.Installer.Size,
                signed.Manifest.Installer.Sha256,
                ct))
        {
            throw new InvalidDataException("El paquete local no corresponde a la versión instalada o no supera su SHA-256.");
        }
        var result = await installer.RunAsync(installerPath, installDirectory, rollback: true, ct);
        // Declined elevation returns false without restarting anything.
        if (result.ElevationCancelled)
        {
            return false;
        }
        // The rollback must exit 0, leave the launcher in place, consume the .rollback copy, and
        // leave the launcher reporting the previous version. Anything else throws, and no restart
        // happens.
        var recovered = result.ExitCode == 0 &&
            File.Exists(launcher) &&
            !File.Exists(backup) &&
            readVersion(launcher).Trim() == previousVersion;
        if (!recovered)
        {
            throw new IOException("La recuperación local no pudo confirmar la versión anterior.");
        }
        restart(launcher);
        return true;
    }
}
