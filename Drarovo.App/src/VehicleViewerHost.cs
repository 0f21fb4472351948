/*
 * Hosts a bundled 3D vehicle viewer page inside a WebView2 control and reports its load progress
 * through VehicleViewerState. On its first call, ShowAsync copies the embedded assets to a
 * per-version folder, maps that folder to a virtual host, turns off browser features and navigates
 * with the localized labels in the query string; later calls only unhide the view and resume it.
 * The page reports "ready" or "error" through web messages, and a 60-second timer fails the load
 * if neither arrives. Hide suspends a ready view and SetLanguage pushes new labels by script. No
 * method leaves Failed once it is reached.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Drarovo.App;

/// <summary>
/// Idle until the first ShowAsync; Failed is final.
/// </summary>
enum VehicleViewerState { Idle, Loading, Ready, Failed }

sealed class VehicleViewerHost
{
    private const string Host = "drarovo.viewer";
    private static readonly string[] FrameworkFiles = ["viewer.html", "model-viewer.min.js"];
    /// <summary>
    /// Time allowed for the page to send "ready" before Fail runs.
    /// </summary>
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);
    private readonly WebView2 view;
    private readonly VehicleViewerModel[] models;
    private readonly string initialModel;
    private readonly DispatcherTimer timeout;
    /// <summary>
    /// started is set once and never reset, so setup runs only once; suspended records whether
    /// TrySuspendAsync succeeded, so ShowAsync knows to call Resume; hidden records a Hide that no
    /// ShowAsync has undone, so a late navigation does not show the view.
    /// </summary>
    private bool started, suspended, hidden;
    private string language = "es";

    public VehicleViewerState State { get; private set; }
    public event Action<VehicleViewerState>? StateChanged;
    public bool IsViewerReady => State == VehicleViewerState.Ready;
    public bool HasViewerFailed => State == VehicleViewerState.Failed;

    /// <summary>
    /// Copies the models once and throws ArgumentException when the list is empty or no model's Id
    /// equals initialModel.
    /// </summary>
    public VehicleViewerHost(WebView2 view, IEnumerable<VehicleViewerModel> models, string initialModel)
    {
        this.view = view;
        this.models = models.ToArray();
        if (this.models.Length == 0 || this.models.All(model => model.Id != initialModel))
            throw new ArgumentException("El visor requiere un modelo inicial disponible.", nameof(initialModel));
        this.initialModel = initialModel;
        language = Localization.Language;
        timeout = new DispatcherTimer { Interval = LoadTimeout };
        timeout.Tick += (_, _) => Fail();
    }

    /// <summary>
    /// Before the browser core exists the script push does nothing; the stored language is still
    /// used when ShowAsync builds the navigation query.
    /// </summary>
    public void SetLanguage(string value)
    {
        language = LocalizationCatalog.Normalize(value);
        _ = ApplyViewerLanguageAsync();
    }

    /// <summary>
    /// Property names become the JSON keys the page reads; selected is always the initial model,
    /// even after a language change.
    /// </summary>
    private object ViewerLabels() => new
    {
        language,
        loading = LocalizationCatalog.Translate("Cargando modelo 3D…", language),
        hint = LocalizationCatalog.Translate("Arrastra para rotar · rueda del mouse para zoom", language),
        spin = LocalizationCatalog.Translate("Auto-rotación", language),
        spinTitle = LocalizationCatalog.Translate("Activa o pausa la rotación automática", language),
        reset = LocalizationCatalog.Translate("Restablecer vista", language),
        resetTitle = LocalizationCatalog.Translate("Vuelve a la vista inicial", language),
        selector = LocalizationCatalog.Translate("Seleccionar vehículo", language),
        models = models.Select(model => new {
            id = model.Id,
            src = model.AssetFile,
            label = LocalizationCatalog.Translate(model.LabelEs, language),
            alt = LocalizationCatalog.Translate(model.AltEs, language),
            orbit = model.CameraOrbit,
            target = model.CameraTarget,
            fov = model.FieldOfView
        }),
        selected = initialModel
    };

    /// <summary>
    /// Fire-and-forget: errors from a core that is not ready or already gone are ignored, and
    /// nothing runs when CoreWebView2 is null.
    /// </summary>
    private async Task ApplyViewerLanguageAsync()
    {
        try
        {
            if (view.CoreWebView2 is { } core)
                await core.ExecuteScriptAsync("window.drarovoSetLanguage(" + JsonSerializer.Serialize(ViewerLabels()) + ")");
        }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    public async Task ShowAsync()
    {
        // A failed viewer is never retried.
        if (State == VehicleViewerState.Failed) return;
        try
        {
            if (!started)
            {
                // Set before any await, so a second call during setup takes the else branch
                // instead of starting again.
                started = true;
                Set(VehicleViewerState.Loading);
                // Time spent copying assets and creating the environment counts against the limit.
                timeout.Start();
                string root = ExtractAssets();
                string profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrarovoLauncher", "webview2");
                var environment = await CoreWebView2Environment.CreateAsync(null, profileRoot, null);
                await view.EnsureCoreWebView2Async(environment);
                var core = view.CoreWebView2;
                // Deny blocks access to the mapped folder from any other origin.
                core.SetVirtualHostNameToFolderMapping(Host, root, CoreWebView2HostResourceAccessKind.Deny);
                var settings = core.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsPasswordAutosaveEnabled = false;
                settings.IsGeneralAutofillEnabled = false;
                core.NavigationStarting += (_, e) =>
                {
                    // An ordinal prefix check cancels every navigation outside the virtual host,
                    // including other schemes.
                    if (!e.Uri.StartsWith("https://" + Host + "/", StringComparison.Ordinal)) e.Cancel = true;
                };
                // Marking the request handled without supplying a window drops every popup.
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.NavigationCompleted += (_, e) =>
                {
                    if (!e.IsSuccess) { Fail(); return; }
                    // A view that was hidden or has failed meanwhile stays hidden.
                    if (!hidden && State != VehicleViewerState.Failed) view.Visibility = Visibility.Visible;
                    // Sends the labels again in case the language changed after Navigate was
                    // called.
                    _ = ApplyViewerLanguageAsync();
                };
                core.WebMessageReceived += (_, e) =>
                {
                    string? message = e.TryGetWebMessageAsString();
                    // "ready" only counts while Loading, so a late message after a timeout cannot
                    // revive a failed viewer.
                    if (message == "ready" && State == VehicleViewerState.Loading)
                    {
                        timeout.Stop();
                        Set(VehicleViewerState.Ready);
                    }
                    else if (message == "error") Fail();
                };
                // The labels travel URL-escaped in the query, so the page can show the chosen
                // language from its first render.
                string ui = Uri.EscapeDataString(JsonSerializer.Serialize(ViewerLabels()));
                core.Navigate("https://" + Host + "/viewer.html?ui=" + ui);
            }
            else if (State != VehicleViewerState.Failed)
            {
                hidden = false;
                view.Visibility = Visibility.Visible;
                if (suspended) { view.CoreWebView2?.Resume(); suspended = false; }
            }
        }
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { Fail(); }
    }

    /// <summary>
    /// A Loading view is only hidden, so loading goes on; only a Ready view is suspended.
    /// </summary>
    public async void Hide()
    {
        if (State is VehicleViewerState.Idle or VehicleViewerState.Failed) return;
        hidden = true;
        view.Visibility = Visibility.Hidden;
        if (State == VehicleViewerState.Ready && view.CoreWebView2 is not null)
        {
            // A false result leaves suspended false, so ShowAsync skips Resume.
            try { suspended = await view.CoreWebView2.TrySuspendAsync(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Called by the timer, by a failed navigation, by an "error" message and by the ShowAsync
    /// catch.
    /// </summary>
    private void Fail()
    {
        timeout.Stop();
        view.Visibility = Visibility.Hidden;
        Set(VehicleViewerState.Failed);
    }

    private void Set(VehicleViewerState state)
    {
        // Repeated calls with the same state, such as a second Fail, raise StateChanged only once.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    private string ExtractAssets()
    {
        var assembly = typeof(VehicleViewerHost).Assembly;
        // A missing attribute gives "dev"; build metadata is cut off, so "1.4.0+abc" becomes
        // folder "1.4.0".
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrarovoLauncher", "viewer", version.Split('+')[0]);
        Directory.CreateDirectory(root);
        // Models that share an asset file, compared without regard to case, cause a single copy.
        foreach (string file in FrameworkFiles.Concat(models.Select(model => model.AssetFile)).Distinct(StringComparer.OrdinalIgnoreCase))
            CopyEmbeddedAsset(assembly, root, file);
        return root;
    }

    private static void CopyEmbeddedAsset(Assembly assembly, string root, string name)
    {
        // A missing resource throws InvalidOperationException, which ShowAsync turns into Fail.
        using var input = assembly.GetManifestResourceStream("Viewer/" + name) ?? throw new InvalidOperationException("Falta el recurso del visor: " + name);
        string output = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // An existing file of the same length counts as current and is kept.
        if (File.Exists(output) && new FileInfo(output).Length == input.Length) return;
        // Writing to a temporary file and then moving it means a partly written copy never takes
        // the place of the output.
        string temp = output + ".tmp";
        using (var fileOutput = File.Create(temp)) input.CopyTo(fileOutput);
        File.Move(temp, output, overwrite: true);
    }
}
