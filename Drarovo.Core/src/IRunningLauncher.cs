/*
 * Contract for a running launcher process: ask it to close, close its main window, and wait for it
 * to exit with a timeout.
 */
namespace Drarovo.Core;

public interface IRunningLauncher
{
    int ProcessId { get; }
    Task<string> RequestCloseAsync(TimeSpan acknowledgeTimeout,TimeSpan decisionTimeout,CancellationToken ct);
    bool CloseMainWindow();
    Task<bool> WaitForExitAsync(TimeSpan timeout,CancellationToken ct);
}
