/*
 * Starts the program by its arguments. --apply-update runs LauncherUpdateHost in the helper copy,
 * --close-running asks the launchers of one folder to close, and --recover-update rolls back to
 * the cached previous launcher; each exits with its code and shows no window. Otherwise the
 * launcher starts, with --sandbox <folder> standing in for the game's documents folder: one
 * instance per identity, a pipe server that answers ACTIVATE and CLOSE, language and theme, the
 * terms gate, the update offer and then the main window. A start-up failure writes
 * startup-error.log beside the exe with the user-profile path masked.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Drarovo.App;

public partial class App : Application
{
    internal static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrarovoLauncher");
    private static string UpdateRoot => Path.Combine(DataRoot, "updates");
    private Mutex? instanceMutex;
    private CancellationTokenSource pipeCancellation = new();
    private string mutexName = "", pipeName = "";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        switch (e.Args)
        {
            case ["--apply-update", var parentPid, var installDir, var installerPath, var envelopePath, var currentVersion]:
                Shutdown(await RunTool("Aplicar actualización", installDir, () => LauncherUpdateHost.RunAsync(
                    new(int.Parse(parentPid, CultureInfo.InvariantCulture), installDir, installerPath, envelopePath, ReleaseTrust.LauncherUpdateEd25519PublicKey, currentVersion),
                    new ElevatedNsisLauncherInstaller(),
                    (launcher, version, _) => Task.FromResult(ProductVersion(launcher) == version),
                    Restart)));
                return;
            case ["--close-running", var installDir]:
                Shutdown(await RunTool("Cerrar launchers", installDir, () => InstanceControl.CloseRunningAsync(installDir)));
                return;
            case ["--recover-update"]:
                Shutdown(await RunTool("Recuperar actualización", UpdateRoot, async () => await LauncherUpdateRecovery.RecoverFromCacheAsync(
                    AppContext.BaseDirectory, UpdateRoot, ReleaseTrust.LauncherUpdateEd25519PublicKey, new ElevatedNsisLauncherInstaller(), ProductVersion, Restart) ? 0 : 1223));
                return;
        }
        try
        {
            var sandboxRoot = e.Args is ["--sandbox", var folder] ? Path.GetFullPath(folder) : null;
            var sandbox = sandboxRoot is not null;
            mutexName = LauncherInstanceIdentity.MutexName(sandbox, sandboxRoot);
            pipeName = LauncherInstanceIdentity.ActivationPipeName(sandbox, sandboxRoot);
            if (!HoldInstance())
            {
                await SendActivate(pipeName);
                Shutdown();
                return;
            }
            Localization.Load();
            var theme = ThemePalette.LoadAndApply();
            var terms = new TermsAcceptanceStore(Path.Combine(DataRoot, "terms.txt"));
            if (!terms.HasAcceptedCurrentVersion())
            {
                var policy = new PolicyAcceptanceWindow();
                policy.Show();
                if (!await policy.Decision) { ReleaseInstance(); Shutdown(); return; }
                terms.AcceptCurrentVersion();
            }
            var http = LauncherHttpClient.Create();
            if (RemoteCatalogPolicy.ShouldFetch(sandbox, ReleaseTrust.RemoteEnabled) && await OfferUpdate(http))
            {
                ReleaseInstance(); Shutdown();
                return;
            }
            var main = new MainWindow(http, sandboxRoot, theme);
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }
        catch (Exception ex)
        {
            try
            {
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var text = ex.ToString();
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "startup-error.log"), profile.Length > 0 ? text.Replace(profile, Localization.T("[usuario]"), StringComparison.OrdinalIgnoreCase) : text);
            }
            catch (Exception) { }
            ReleaseInstance();
            Shutdown(1);
        }
    }

    /// <summary>
    /// Runs a window-less mode: its code is the exit code, and a failure is logged and gives 1.
    /// </summary>
    private static async Task<int> RunTool(string operation, string path, Func<Task<int>> tool)
    {
        try { return await tool(); }
        catch (Exception ex) { LauncherDiagnostics.Write(operation, path, ex); return 1; }
    }

    private static string ProductVersion(string exe) => FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Trim() ?? "";

    private static void Restart(string launcher) => Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Offers a signed version newer than this exe. True when the program must exit: the handoff
    /// started, or a mandatory update was closed without it.
    /// </summary>
    private static async Task<bool> OfferUpdate(HttpClient http)
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new IOException("No se pudo resolver el ejecutable del launcher.");
            var current = ProductVersion(exe);
            var signed = await LauncherUpdateFeed.Fetch(http, new Uri(ReleaseTrust.LauncherUpdateUrl), ReleaseTrust.LauncherUpdateEd25519PublicKey);
            if (SemanticVersion.Parse(signed.Manifest.Version).CompareTo(SemanticVersion.Parse(current)) <= 0) return false;
            // The same version folder that LauncherUpdateDownloader and LauncherUpdateRecovery derive.
            var versionDir = Path.Combine(UpdateRoot, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(signed.Manifest.Version)))[..24]);
            var window = new LauncherUpdateWindow(signed, new LauncherUpdateDownloader(http, UpdateRoot), () => LauncherUpdateHandoff.Start(
                exe, Path.GetDirectoryName(exe)!, Path.Combine(versionDir, signed.Manifest.Installer.FileName), Path.Combine(versionDir, "update.envelope.json"), current, Environment.ProcessId));
            window.Show();
            await window.ClosedTask;
            return window.HandoffStarted || signed.Manifest.Mandatory;
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("Buscar actualización del launcher", ReleaseTrust.LauncherUpdateUrl, ex);
            return false;
        }
    }

    private static async Task SendActivate(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(3000);
            await using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync("ACTIVATE");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Answers InstanceControl: CLOSE gets ACK, then CLOSING or DECLINED by the user's choice;
    /// ACTIVATE brings the open window to the front. Runs on the UI thread until released.
    /// </summary>
    private async Task ServePipeAsync(string pipeName, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(server);
                await using var writer = new StreamWriter(server) { AutoFlush = true };
                var command = await reader.ReadLineAsync(ct);
                // The open window: the main one, or before it the terms or update window (MainWindow
                // may still name a closed one). Both commands restore it and bring it forward.
                var window = Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
                if (window is not null && command is "ACTIVATE" or "CLOSE")
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Activate();
                }
                if (command == "CLOSE")
                {
                    await writer.WriteLineAsync("ACK");
                    var close = DrarovoDialog.Show(window, "Se va a instalar una actualización de Drarovo Launcher. ¿Cerrar el launcher ahora?",
                        "Actualización del launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                    await writer.WriteLineAsync(close ? "CLOSING" : "DECLINED");
                    // The main window closes after its running work; before it, the program ends.
                    if (close)
                    {
                        if (MainWindow is MainWindow main) main.Close(); else Shutdown();
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Takes the single-instance mutex and starts the pipe server; false, holding nothing, when
    /// another launcher of the same identity has it.
    /// </summary>
    internal bool HoldInstance()
    {
        instanceMutex = new Mutex(true, mutexName, out var created);
        if (!created) { instanceMutex.Dispose(); instanceMutex = null; return false; }
        pipeCancellation = new();
        _ = ServePipeAsync(pipeName, pipeCancellation.Token);
        return true;
    }

    /// <summary>
    /// Stops the pipe server and frees the single-instance mutex; safe to call more than once.
    /// </summary>
    internal void ReleaseInstance()
    {
        pipeCancellation.Cancel();
        if (instanceMutex is null) return;
        instanceMutex.ReleaseMutex();
        instanceMutex.Dispose();
        instanceMutex = null;
    }
}
