/*
 * Finds other running copies of the launcher installed at one exact path and asks them to close.
 * CloseRunningAsync resolves the expected executable path and FindRunning collects the matching
 * processes as RunningLauncher wrappers. LauncherCloser then works through them via
 * IRunningLauncher: a named-pipe CLOSE request, a main-window close, and waits for exit. The
 * wrapped Process objects are owned here and disposed once the closer returns or throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using Drarovo.Core;

namespace Drarovo.App;

/// <summary>Exact-path process discovery and IPC close handshake.</summary>
public static class InstanceControl
{
    public static async Task<int> CloseRunningAsync(string installDirectory)
    {
        // GetFullPath normalises the combined path, so the case-insensitive comparison against
        // each process's module path matches the same file even when installDirectory has relative
        // segments.
        string expectedPath = Path.GetFullPath(Path.Combine(installDirectory, "Drarovo Launcher.exe"));
        List<IRunningLauncher> running = FindRunning(expectedPath);
        try
        {
            return await LauncherCloser.CloseAsync(running,
                TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(90));
        }
        finally
        {
            // Every entry came from FindRunning as a RunningLauncher, so the cast holds; disposing
            // in finally releases the process handles even when the closer throws.
            foreach (RunningLauncher instance in running)
            {
                instance.Dispose();
            }
        }
    }

    /// <summary>
    /// A lookup by name alone would also catch copies started from other folders, so a candidate is
    /// kept only when it is not this process and its main module path equals expectedPath, ignoring
    /// case.
    /// </summary>
    private static List<IRunningLauncher> FindRunning(string expectedPath)
    {
        var instances = new List<IRunningLauncher>();
        foreach (Process process in Process.GetProcessesByName("Drarovo Launcher"))
        {
            bool same = false;
            try
            {
                // When reading MainModule throws, same stays false, so that process is disposed
                // below and is never handed to the closer.
                same = process.Id != Environment.ProcessId &&
                    string.Equals(process.MainModule?.FileName, expectedPath,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or
                NotSupportedException)
            {
                // Another user's target can be inaccessible. Never kill it.
            }
            if (same)
            {
                instances.Add(new RunningLauncher(process));
            }
            else
            {
                process.Dispose();
            }
        }
        return instances;
    }

    private sealed class RunningLauncher : IRunningLauncher, IDisposable
    {
        private readonly Process process;

        public RunningLauncher(Process process)
        {
            this.process = process;
        }

        public int ProcessId => process.Id;

        /// <summary>
        /// Sends the named-pipe close request and returns the waiting process'
        /// answer.
        /// </summary>
        public async Task<string?> RequestCloseAsync(TimeSpan acknowledgeTimeout,
            TimeSpan decisionTimeout, CancellationToken ct)
        {
            try
            {
                string pipeName = LauncherInstanceIdentity.ActivationPipeName(
                    sandbox: false, sandboxRoot: null);
                using var client = new NamedPipeClientStream(
                    ".", pipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
                // The connect wait reuses acknowledgeTimeout; Identification lets the server learn
                // the caller's identity without impersonating it.
                await client.ConnectAsync((int)acknowledgeTimeout.TotalMilliseconds, ct);

                using var reader = new StreamReader(client);
                await using var writer = new StreamWriter(client) { AutoFlush = true };
                // The exchange sends CLOSE and expects the line ACK within acknowledgeTimeout,
                // then returns the next line, read within decisionTimeout, unchanged. Any other
                // first line, including null at end of stream, yields null without waiting for a
                // decision.
                await writer.WriteLineAsync("CLOSE");
                string? acknowledged = await ReadLine(reader, acknowledgeTimeout, ct);
                return acknowledged == "ACK"
                    ? await ReadLine(reader, decisionTimeout, ct)
                    : null;
            }
            catch (Exception e) when (e is IOException or TimeoutException or
                UnauthorizedAccessException or OperationCanceledException)
            {
                // Pipe failures, timeouts and cancellation, including the caller's own token, all
                // become null, meaning no answer.
                return null;
            }
        }

        private static async Task<string?> ReadLine(StreamReader reader,
            TimeSpan timeout, CancellationToken ct)
        {
            // The linked source ends the read when the caller cancels or the timeout elapses; both
            // surface as OperationCanceledException, which RequestCloseAsync turns into null.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            return await reader.ReadLineAsync(limit.Token);
        }

        /// <summary>Asks the running instance's main window to close.</summary>
        public bool CloseMainWindow()
        {
            try
            {
                return process.CloseMainWindow();
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception)
            {
                return false;
            }
        }

        public async Task<bool> WaitForExitAsync(TimeSpan timeout, CancellationToken ct)
        {
            try
            {
                if (process.HasExited)
                {
                    return true;
                }
                if (timeout <= TimeSpan.Zero)
                {
                    return false;
                }
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(timeout);
                await process.WaitForExitAsync(limit.Token);
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout maps to false; when the caller's own token is cancelled, the
                // exception propagates.
                return false;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException from the process object is treated as already exited.
                return true;
            }
        }

        public void Dispose() => process.Dispose();
    }
}
