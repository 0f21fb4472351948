/*
 * Drives one update offer: the window shows the manifest's version and notes and, on Update, runs
 * a single cancellable download through LauncherUpdateDownloader with live progress. startHandoff
 * is called only after the download completes. While a download runs, both Later and closing the
 * window cancel it instead of closing, and the close is replayed once the download task unwinds.
 * Source-language strings are kept in fields so RefreshLanguage can render them again when
 * Localization switches language.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Drarovo.Core;

namespace Drarovo.App;

public partial class LauncherUpdateWindow : Window
{
    /// <summary>
    /// Completes when the window has closed; asynchronous continuations keep awaiters from running
    /// inside the Closed event handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool HandoffStarted { get; private set; }
    public Task ClosedTask => closed.Task;

    private readonly SignedLauncherUpdate update;
    private readonly LauncherUpdateDownloader downloader;
    private readonly Action startHandoff;
    /// <summary>
    /// Holds untranslated source text so that a language change can translate it again; empty means
    /// no status has been shown yet.
    /// </summary>
    private string statusMessage = "";
    private CancellationTokenSource? cancellation;
    private bool closeAfterCancel;
    private UpdateTransfer? lastTransfer;

    public LauncherUpdateWindow(SignedLauncherUpdate update, LauncherUpdateDownloader downloader,
        Action startHandoff)
    {
        InitializeComponent();
        this.update = update;
        this.downloader = downloader;
        this.startHandoff = startHandoff;
        Closed += (_, _) => closed.TrySetResult(true);
        RefreshLanguage();
        NotesList.ItemsSource = update.Manifest.Notes;
        if (update.Manifest.Mandatory)
        {
            LaterButton.Visibility = Visibility.Collapsed;
        }
        // While a download runs and no handoff has started, the close is vetoed and turned into a
        // cancellation. Update_Click's finally calls Close again after clearing cancellation, so
        // that second attempt passes.
        Closing += (_, e) =>
        {
            if (cancellation is not null && !HandoffStarted)
            {
                closeAfterCancel = true;
                cancellation.Cancel();
                e.Cancel = true;
            }
        };
        Localization.Apply(this);
    }

    internal void RefreshLanguage()
    {
        VersionLabel.Text = Localization.F("Versión disponible: {0}", update.Manifest.Version);
        MandatoryLabel.Text = Localization.T(update.Manifest.Mandatory
            ? "Esta actualización es obligatoria."
            : "Actualización opcional.");
        LaterButton.Content = Localization.T(cancellation is null ? "Más tarde" : "Cancelar");
        UpdateButton.Content = Localization.T("Actualizar ahora");
        if (statusMessage.Length > 0)
        {
            StatusLabel.Text = Localization.T(statusMessage);
        }
        if (lastTransfer is { } transfer)
        {
            // Builds the same text as the progress callback, rebuilt from the last report so the
            // state word follows the new language.
            ProgressLabel.Text = transfer.State == "Verificado"
                ? Localization.T("Instalador verificado con SHA-256.")
                : $"{DownloadProgress.Value:0.0}% · {transfer.BytesPerSecond / 1_000_000.0:0.0} MB/s · {Localization.T(transfer.State)}";
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click starting a parallel download.
        if (cancellation is not null)
        {
            return;
        }
        cancellation = new CancellationTokenSource();
        UpdateButton.IsEnabled = false;
        statusMessage = "Preparando la descarga…";
        LaterButton.Content = Localization.T("Cancelar");
        ProgressPanel.Visibility = Visibility.Visible;
        StatusLabel.Text = Localization.T(statusMessage);
        // Because this is created on the UI thread, Progress posts each report back to it and the
        // handler may touch controls. For example, 25,000,000 of 100,000,000 bytes at 2,500,000
        // B/s shows 25.0% · 2.5 MB/s, while a Total of 0 shows 0% instead of dividing by zero.
        Progress<UpdateTransfer> progress = new(transfer =>
        {
            lastTransfer = transfer;
            DownloadProgress.Value = transfer.Total == 0
                ? 0 : 100.0 * transfer.Received / transfer.Total;
            ProgressLabel.Text = transfer.State == "Verificado"
                ? Localization.T("Instalador verificado con SHA-256.")
                : $"{DownloadProgress.Value:0.0}% · {transfer.BytesPerSecond / 1_000_000.0:0.0} MB/s · {Localization.T(transfer.State)}";
        });
        try
        {
            await downloader.DownloadAsync(update, progress, cancellation.Token);
            statusMessage = "Preparando la actualización segura…";
            StatusLabel.Text = Localization.T(statusMessage);
            startHandoff();
            // HandoffStarted must be set before Close: cancellation is still non-null here, and
            // without it the Closing handler would veto the close and cancel.
            HandoffStarted = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            statusMessage = "Descarga cancelada. El parcial verificado se conserva para reanudar.";
            StatusLabel.Text = Localization.T(statusMessage);
            UpdateButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException
            or CryptographicException or UnauthorizedAccessException)
        {
            statusMessage = ex is InvalidDataException
                ? "No se pudo verificar el instalador. La versión actual no se modificó."
                : "No se pudo completar la descarga. La instalación actual sigue funcionando.";
            StatusLabel.Text = Localization.T(statusMessage);
            UpdateButton.IsEnabled = true;
        }
        finally
        {
            // Clearing cancellation re-enables Update_Click and lets the Closing handler allow a
            // close; a close requested during the download is carried out only now.
            cancellation.Dispose();
            cancellation = null;
            if (!HandoffStarted)
            {
                LaterButton.Content = Localization.T("Más tarde");
            }
            if (closeAfterCancel)
            {
                Close();
            }
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // During a download this button reads Cancelar and only cancels, so the window stays open
        // to show the outcome.
        if (cancellation is not null)
        {
            cancellation.Cancel();
        }
        else
        {
            Close();
        }
    }
}
