/*
 * The launcher's main window: one ModRow per official Evvera mod, ordered with the favourites
 * first, the primary action that EvveraActionPolicy picks, the Evvera profile line, the game
 * version, the theme and language choices and the 3D viewer. It resolves the mod folder (asking
 * consent for a redirected one), reads the bundled catalog and, outside sandbox, the remote one,
 * scans with Installer and runs one operation at a time; Pausar cancels the running install and
 * Reanudar starts it again from the partial file. A write that Windows denies offers a restart as
 * administrator. Closing waits for the running operation, then releases the start's resources.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace Drarovo.App;

public partial class MainWindow : Window
{
    private static readonly VehicleViewerModel[] ViewerModels =
    [
        new("camion-evvera", "camion-evvera.glb", "Camión Evvera", "Modelo 3D del camión Evvera", "45deg 70deg 12m", "0m 1.5m 0m", "30deg")
    ];
    private readonly HttpClient http;
    private readonly bool sandbox;
    private readonly string root;
    private readonly Installer installer;
    private readonly List<ModRow> rows;
    private readonly ObservableCollection<ModRow> shown = [];
    private readonly HashSet<string> favorites = EvveraFavorites.Load(EvveraFavorites.DefaultPath);
    /// <summary>
    /// Rows paused by the user, with the percent they had; a scan leaves them "En pausa".
    /// </summary>
    private readonly Dictionary<string, double> paused = new(StringComparer.Ordinal);
    private readonly VehicleViewerHost viewer;
    private Catalog? catalog;
    private string? modDirectory;
    private Task? operation;
    private CancellationTokenSource? cancellation;
    private bool released, viewerShown;
    /// <summary>
    /// Source-language texts of the code-built labels, rendered again on a language change.
    /// </summary>
    private string status = "Esperando catálogo", profileStatus = "Esperando catálogo", gameVersion = AtsVersion.NotDetected;

    public MainWindow(HttpClient http, string? sandboxRoot, string theme)
    {
        InitializeComponent();
        this.http = http;
        sandbox = sandboxRoot is not null;
        root = sandboxRoot ?? Path.Combine(KnownFolders.DocumentsPath(), "American Truck Simulator");
        installer = new Installer(root, http, sandbox: sandbox);
        rows = Policy.ModNames.Select(name => new ModRow { Name = name, Label = Path.GetFileNameWithoutExtension(name) }).ToList();
        foreach (var row in rows) shown.Add(row);
        RowsList.ItemsSource = shown;
        Reorder();
        viewer = new VehicleViewerHost(ViewerView, ViewerModels, ViewerModels[0].Id);
        viewer.StateChanged += _ => RefreshTexts();
        ThemeBox.ItemsSource = ThemePalette.Names;
        ThemeBox.SelectedItem = theme;
        ThemeBox.SelectionChanged += Theme_Changed;
        LanguageBox.SelectedIndex = Localization.Language == "en" ? 1 : 0;
        LanguageBox.SelectionChanged += Language_Changed;
        Loaded += async (_, _) =>
        {
            Localization.Apply(this);
            RefreshTexts();
            gameVersion = await Task.Run(() => AtsVersion.Label(AtsVersion.Detect(SteamLibraryDiscovery.GameDirectories(SteamRoots()))));
            await LoadAsync();
        };
        Closing += Window_Closing;
    }

    private static IEnumerable<string> SteamRoots()
    {
        if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steam) yield return steam;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
    }

    private async Task LoadAsync()
    {
        modDirectory = ResolveModFolder();
        try
        {
            catalog = BundledCatalog.Read(Path.Combine(AppContext.BaseDirectory, "bundle"), (json, signature) => Policy.Verify(json, signature, ReleaseTrust.PublicKey, sandbox)).Catalog;
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("Leer catálogo incluido", Path.Combine(AppContext.BaseDirectory, "bundle"), ex);
        }
        if (RemoteCatalogPolicy.ShouldFetch(sandbox, ReleaseTrust.RemoteEnabled))
        {
            try
            {
                var remote = await RemoteCatalog.Fetch(http, new Uri(ReleaseTrust.RemoteEnvelopeUrl), ReleaseTrust.RemoteEd25519PublicKey, sandbox);
                if (RemoteCatalogPolicy.HasRequiredEvveraSequence(remote.Catalog.Sequence) && remote.Catalog.Sequence >= (catalog?.Sequence ?? 0)) catalog = remote.Catalog;
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Write("Descargar catálogo remoto", ReleaseTrust.RemoteEnvelopeUrl, ex);
            }
        }
        status = catalog is null ? "No hay un catálogo firmado disponible." : modDirectory is null ? "La carpeta mod no está disponible." : "";
        await ScanAsync();
    }

    /// <summary>
    /// The mod folder, or null when it is refused or its redirection is not approved.
    /// </summary>
    private string? ResolveModFolder()
    {
        var store = Path.Combine(App.DataRoot, "mod-folders.json");
        while (true)
        {
            try
            {
                return ModFolder.Resolve(root, ModFolderAuthorization.Load(store, root));
            }
            catch (RedirectedModFolderException ex)
            {
                if (DrarovoDialog.Show(this, Localization.F("La carpeta mod apunta a otra ubicación:\n{0}\n→ {1}\n¿Autorizas a Drarovo Launcher a escribir en ese destino?", ex.ModPath, ex.Target),
                        "Carpeta mod redirigida", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return null;
                ModFolderAuthorization.Save(store, root, ex.Target);
            }
            catch (IOException ex)
            {
                DrarovoDialog.Show(this, ex.Message, "Carpeta mod", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }
    }

    private async Task ScanAsync()
    {
        if (catalog is not null && modDirectory is not null)
        {
            try
            {
                foreach (var state in await installer.Scan(catalog, modDirectory))
                {
                    var row = rows.Single(r => r.Name == state.Asset.Name);
                    if (state.Error is not null) LauncherDiagnostics.Write("Comprobar mod", state.Asset.Name, state.Error);
                    if (paused.TryGetValue(row.Name, out var percent) && !state.Valid) row.Set("En pausa", percent);
                    else row.Set(state.State, state.Valid ? 100 : 0);
                }
                profileStatus = await installer.ProfileStatus(catalog);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        ProfileButton.IsEnabled = catalog is not null && modDirectory is not null && operation is null;
        RefreshTexts();
    }

    /// <summary>
    /// Renders the code-built texts and the primary action in the current language.
    /// </summary>
    private void RefreshTexts()
    {
        StatusText.Text = Localization.T(status);
        ProfileStatusText.Text = Localization.T(profileStatus);
        GameVersionText.Text = Localization.T(gameVersion);
        ViewerButton.Content = Localization.T(viewerShown ? "Ocultar visor 3D" : "Mostrar visor 3D");
        ViewerStatusText.Text = Localization.T(viewer.State switch { VehicleViewerState.Loading => "Cargando modelo 3D…", VehicleViewerState.Failed => "Visor no disponible", _ => "" });
        var states = rows.Select(r => r.State).ToList();
        if (states.Any(s => s is not (EvveraRowState.Verified or EvveraRowState.Missing or EvveraRowState.Damaged)))
        {
            PrimaryButton.IsEnabled = false;
            return;
        }
        var action = EvveraActionPolicy.Resolve(states.Count(s => s == EvveraRowState.Verified), states.Count(s => s == EvveraRowState.Missing), states.Count(s => s == EvveraRowState.Damaged));
        var bulk = EvveraRowPolicy.Bulk(states, operation is not null);
        PrimaryButton.Visibility = action == EvveraPrimaryAction.None ? Visibility.Collapsed : Visibility.Visible;
        PrimaryButton.IsEnabled = bulk.Download || bulk.Update;
        PrimaryButton.Content = Localization.T(action switch
        {
            EvveraPrimaryAction.Install => "Instalar mods",
            EvveraPrimaryAction.CompleteInstallation => "Completar instalación",
            EvveraPrimaryAction.Update => "Actualizar mods",
            _ => "Instalar y actualizar"
        });
    }

    private void Reorder()
    {
        var order = EvveraFavorites.DisplayOrder(rows.Select(r => (r.Name, r.Label)).ToList(), favorites);
        for (var i = 0; i < order.Length; i++)
        {
            var row = rows[order[i]];
            shown.Move(shown.IndexOf(row), i);
            row.SetPosition(i);
            row.SetFavorite(favorites.Contains(row.Name));
        }
    }

    private static ModRow RowOf(object sender) => (ModRow)((FrameworkElement)sender).DataContext;

    private void Favorite_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (!favorites.Remove(row.Name)) favorites.Add(row.Name);
        EvveraFavorites.Save(EvveraFavorites.DefaultPath, favorites);
        Reorder();
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
        => await InstallAsync(rows.Where(r => r.State == EvveraRowState.Missing).Select(r => r.Name)
            .Concat(EvveraRowPolicy.NamesToUpdate(rows.Select(r => (r.Name, r.State)))).ToList());

    private async void Download_Click(object sender, RoutedEventArgs e) => await InstallAsync([RowOf(sender).Name]);

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunAsync(_ =>
        {
            installer.Remove(catalog!.Mods.Single(a => a.Name == row.Name), modDirectory!);
            return Task.CompletedTask;
        });
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row.Busy)
        {
            // The downloader keeps the partial file and its checkpoint, so Reanudar goes on from it.
            paused[row.Name] = row.Percent;
            cancellation?.Cancel();
        }
        else if (paused.ContainsKey(row.Name)) await InstallAsync([row.Name]);
    }

    private async Task InstallAsync(IReadOnlyList<string> names)
    {
        // With an operation running, RunAsync starts nothing, so the pauses stay.
        if (names.Count == 0 || operation is not null) return;
        foreach (var name in names) paused.Remove(name);
        await RunAsync(async ct =>
        {
            foreach (var row in rows.Where(r => names.Contains(r.Name))) row.Set("En espera", 0);
            var progress = new Progress<Transfer>(t =>
            {
                var row = rows.SingleOrDefault(r => r.Name == t.Name);
                if (row is null || paused.ContainsKey(row.Name)) return;
                var installed = t.State == "Instalado · verificado";
                row.Set(t.State, t.Total > 0 ? 100.0 * t.Received / t.Total : 0, t.BytesPerSecond, busy: !installed, installed: installed ? true : null);
            });
            await installer.Install(catalog!, modDirectory!, names, progress, ct);
        });
    }

    private async void Profile_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async ct =>
        {
            var progress = new Progress<Transfer>(t =>
            {
                profileStatus = t.State;
                ProfileStatusText.Text = t.Total > 0 ? $"{Localization.T(t.State)} · {100.0 * t.Received / t.Total:0}%" : Localization.T(t.State);
            });
            // The first call changes nothing when the folder exists; only a Yes replaces it.
            if (!await installer.InstallProfile(catalog!, false, progress, ct)
                && DrarovoDialog.Show(this, "Ya existe una carpeta del perfil Mapa Evvera. ¿Reemplazarla por la copia oficial? Se guardará un respaldo completo en profiles\\.drarovo-backup-*.",
                    "Reemplazar perfil", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await installer.InstallProfile(catalog!, true, progress, ct);
        });
    }

    /// <summary>
    /// Runs one operation at a time with every row marked as running, then scans again.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        if (operation is not null || catalog is null || modDirectory is null) return;
        using var cts = new CancellationTokenSource();
        cancellation = cts;
        foreach (var row in rows) row.SetOperationRunning(true);
        ProfileButton.IsEnabled = false;
        try
        {
            // Inside the try: a synchronous work such as Remove throws here.
            operation = work(cts.Token);
            RefreshTexts();
            await operation;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
        finally
        {
            operation = null;
            cancellation = null;
            foreach (var row in rows) row.SetOperationRunning(false);
        }
        if (!released) await ScanAsync();
    }

    private void HandleError(Exception ex)
    {
        LauncherDiagnostics.Write("Operación del launcher", modDirectory ?? root, ex);
        if (!ElevatedLaunchPolicy.ShouldRequest(ex, true))
        {
            DrarovoDialog.Show(this, Localization.F("No se pudo completar la operación: {0}", ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (DrarovoDialog.Show(this, "Windows denegó el acceso a la carpeta del juego. ¿Reiniciar Drarovo Launcher como administrador?",
                "Permisos insuficientes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The elevated copy must find the instance free, or it would only activate this one.
        ((App)Application.Current).ReleaseInstance();
        ElevatedLaunchResult result;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Environment.GetCommandLineArgs().Skip(1)) { UseShellExecute = true, Verb = "runas" });
            result = ElevatedLaunchPolicy.Classify(process is not null);
        }
        catch (Win32Exception error)
        {
            result = ElevatedLaunchPolicy.Classify(false, error.NativeErrorCode);
        }
        if (result == ElevatedLaunchResult.Started) { Close(); return; }
        DrarovoDialog.Show(this, result == ElevatedLaunchResult.Cancelled ? "Se canceló el reinicio como administrador." : "No se pudo reiniciar Drarovo Launcher como administrador.",
            "Permisos insuficientes", MessageBoxButton.OK, MessageBoxImage.Warning);
        // This launcher stays open, so it holds its instance again.
        ((App)Application.Current).HoldInstance();
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ThemeBox.SelectedItem is not string name) return;
        ThemePalette.Apply(name, persist: true);
        foreach (var row in rows) row.RefreshThemeBrushes();
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedItem is not ComboBoxItem { Tag: string language }) return;
        Localization.Set(language);
        foreach (var row in rows) row.RefreshLanguage();
        viewer.SetLanguage(Localization.Language);
        RefreshTexts();
    }

    private async void Viewer_Click(object sender, RoutedEventArgs e)
    {
        viewerShown = !viewerShown;
        RefreshTexts();
        if (viewerShown) await viewer.ShowAsync(); else viewer.Hide();
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (released) return;
        e.Cancel = true;
        released = true;
        cancellation?.Cancel();
        await ShutdownBarrier.DrainAsync(operation is null ? [] : [operation], () =>
        {
            http.Dispose();
            ((App)Application.Current).ReleaseInstance();
        });
        Close();
    }
}
