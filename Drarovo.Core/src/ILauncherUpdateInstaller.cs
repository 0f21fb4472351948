/*
 * Contract for running an installer file against an install folder, optionally as a rollback.
 */
namespace Drarovo.Core;

public interface ILauncherUpdateInstaller
{
    Task<UpdateInstallerResult> RunAsync(string installerPath,string installDirectory,bool rollback,CancellationToken ct=default);
}
