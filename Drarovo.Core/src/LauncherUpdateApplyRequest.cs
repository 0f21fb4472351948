/*
 * Holds the values the helper needs to apply one downloaded update for the exiting launcher.
 */
namespace Drarovo.Core;

public sealed record LauncherUpdateApplyRequest(
    int ParentProcessId,
    string InstallDirectory,
    string InstallerPath,
    string EnvelopePath,
    string PublicKey,
    string CurrentVersion);
