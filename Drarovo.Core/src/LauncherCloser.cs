/*
 * Asks each running launcher in turn to close and waits for it to exit. It stops at the first one
 * that refuses or stays open and leaves the rest untouched. It returns Closed only when every
 * launcher has exited.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Drarovo.Core;

public static class LauncherCloser
{
    public const int Closed = 0;
    public const int Declined = 20;
    public const int NotClosed = 21;

    public static async Task<int> CloseAsync(
        IReadOnlyList<IRunningLauncher> running,
        TimeSpan acknowledgeTimeout,
        TimeSpan decisionTimeout,
        TimeSpan exitTimeout,
        CancellationToken ct = default)
    {
        foreach (var launcher in running)
        {
            // A launcher that reports it has exited after a zero wait is skipped without sending
            // it a request.
            if (await launcher.WaitForExitAsync(TimeSpan.Zero, ct))
                continue;

            var response = await launcher.RequestCloseAsync(
                acknowledgeTimeout, decisionTimeout, ct);

            if (response == "DECLINED")
                return Declined;

            // Any reply other than CLOSING falls back to closing the main window.
            if (response != "CLOSING" && !launcher.CloseMainWindow())
                return NotClosed;

            if (!await launcher.WaitForExitAsync(exitTimeout, ct))
                return NotClosed;
        }

        return Closed;
    }
}
