/*
 * Keeps the display state of one list row and raises PropertyChanged for every value the view
 * binds to. Set stores a status, percent and speed, has EvveraRowPolicy turn them into a
 * EvveraRowState, and picks the glyph and brushes by matching the status text. It then calls
 * ApplyActions, which asks the policy for the allowed actions using both State and the
 * operationRunning flag, builds the progress text and announces every property.
 * SetOperationRunning goes through that same ApplyActions step, so the available actions always
 * reflect the last Set call together with the latest running flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Drarovo.App;

public sealed class ModRow : INotifyPropertyChanged
{
    /// <summary>
    /// Raw speed from the last Set call. ApplyActions divides it by 1,000,000 for the MB/s text,
    /// and RefreshThemeBrushes passes it back into Set.
    /// </summary>
    private double transferSpeed;
    /// <summary>
    /// Changed only by SetOperationRunning. Because it is stored here, the ApplyActions call inside
    /// Set also uses the latest value.
    /// </summary>
    private bool operationRunning;
    public string Name { get; init; } = "";
    public string Number { get; private set; } = "";
    public string Label { get; init; } = "";
    public string DisplayLabel => Localization.T(Label);
    public bool IsFavorite { get; private set; }
    public string FavoriteGlyph => IsFavorite ? "★" : "☆";
    public string FavoriteTooltip => Localization.T(IsFavorite ? "Quitar de favoritos" : "Marcar como favorito");
    public Brush FavoriteBrush => PaletteResources.Get(IsFavorite ? "DrarovoAccentBrush" : "DrarovoSubtleTextBrush");

    public void SetPosition(int position)
    {
        // The position is zero-based, and the "00" format pads to at least two digits: 0 gives
        // "01" and 9 gives "10".
        Number = (position + 1).ToString("00");
        PropertyChanged?.Invoke(this, new(nameof(Number)));
    }

    public void SetFavorite(bool favorite)
    {
        IsFavorite = favorite;
        // The glyph, tooltip and brush are computed when read and have no notification of their
        // own, so each one is announced here.
        foreach (var p in new[] { nameof(IsFavorite), nameof(FavoriteGlyph), nameof(FavoriteTooltip), nameof(FavoriteBrush) })
            PropertyChanged?.Invoke(this, new(p));
    }

    public string Detail { get; init; } = "";
    public string Status { get; private set; } = "Esperando catálogo";
    public bool Installed { get; private set; }
    public bool Ready { get; private set; }
    /// <summary>
    /// Ready starts false and Set defaults it to true. Before the first Set call, a row is
    /// therefore never reported as missing.
    /// </summary>
    public bool Missing => Ready && !Installed;
    public string DisplayStatus => Localization.T(Status);
    public string StatusGlyph { get; private set; } = "•";
    public string Speed { get; private set; } = "";
    public double Percent { get; private set; }
    public Brush StatusBrush { get; private set; } = PaletteResources.Get("DrarovoMutedTextBrush");
    public bool Busy { get; private set; }
    public bool Indeterminate { get; private set; }
    /// <summary>
    /// This compares the raw status text, not State, so it only holds when Status is exactly "En
    /// pausa".
    /// </summary>
    public bool Paused => Status == "En pausa";
    public bool TransferVisible => Busy || Paused;
    public string TransferAction => Localization.T(Busy ? "Pausar" : "Reanudar");

    /// <summary>
    /// ApplyActions builds the progress text again and announces every text; the translated ones
    /// call Localization.T again when they are read.
    /// </summary>
    public void RefreshLanguage() => ApplyActions();
    public Brush IndicatorBrush { get; private set; } = PaletteResources.Get("DrarovoSubtleTextBrush");
    public EvveraRowState State { get; private set; }
    public bool CanDownload { get; private set; }
    public bool CanUpdate { get; private set; }
    public bool CanRemove { get; private set; }
    public bool TransferSlot { get; private set; }
    public bool DownloadSlotVisible => !TransferSlot;
    public bool ProgressVisible { get; private set; }
    public bool ShineVisible { get; private set; }
    public string ProgressText { get; private set; } = "";

    public void Set(string status, double percent, double speed = 0, bool busy = false,
        bool? installed = null, bool ready = true)
    {
        // These values must be stored before ApplyActions runs, because it reads Percent and
        // transferSpeed.
        Status = status; Percent = percent; Busy = busy; Ready = ready; transferSpeed = speed;
        State = EvveraRowPolicy.Classify(status, ready, busy);
        // If installed is null, the previous value is kept. The policy then gets the final say
        // based on State.
        if (installed is not null) Installed = installed.Value;
        Installed = EvveraRowPolicy.Installed(State, Installed);
        // The ✓ test runs before the "!" test, so a status containing both "verificado" and
        // "Repar" gets ✓. For example, "Reparando" gives "!" and "Sin instalar" gives "•".
        StatusGlyph = status is "Verificado" or "Instalado" || status.Contains("verificado", StringComparison.OrdinalIgnoreCase) ? "✓"
            : status.Contains("Repar", StringComparison.OrdinalIgnoreCase) || status.Contains("Actual", StringComparison.OrdinalIgnoreCase) ? "!" : "•";
        // Busy takes priority over the text. A status such as "Verificando" contains "Verific" but
        // not "verificado", so it gets the warning brush; anything unmatched gets the missing
        // brush.
        IndicatorBrush = busy ? PaletteResources.Get("StateBusyBrush")
            : status is "Verificado" or "Instalado" || status.Contains("verificado", StringComparison.OrdinalIgnoreCase)
                ? PaletteResources.Get("StateSuccessBrush")
                : status.Contains("Repar", StringComparison.OrdinalIgnoreCase) || status.Contains("Actual", StringComparison.OrdinalIgnoreCase) || status.Contains("Verific", StringComparison.OrdinalIgnoreCase)
                    ? PaletteResources.Get("StateWarningBrush") : PaletteResources.Get("StateMissingBrush");
        // Unlike the indicator, this uses exact matches only. Any other text, such as "Reparando",
        // falls back to the muted brush.
        StatusBrush = busy ? PaletteResources.Get("StateBusyBrush") : status switch
        {
            "Verificado" or "Instalado" => PaletteResources.Get("StateSuccessTextBrush"),
            "Sin instalar" => PaletteResources.Get("StateMissingTextBrush"),
            "Requiere reparación" => PaletteResources.Get("StateWarningTextBrush"),
            _ => PaletteResources.Get("DrarovoMutedTextBrush")
        };
        ApplyActions();
    }

    public void SetOperationRunning(bool running)
    {
        operationRunning = running;
        ApplyActions();
    }

    private void ApplyActions()
    {
        var actions = EvveraRowPolicy.Actions(State, operationRunning);
        CanDownload = actions.CanDownload;
        CanUpdate = actions.CanUpdate;
        CanRemove = actions.CanRemove;
        TransferSlot = actions.TransferSlot;
        ProgressVisible = actions.ProgressVisible;
        ShineVisible = actions.ShineVisible;
        Indeterminate = actions.Indeterminate;
        // With Percent 42.5 and speed 3,400,000, the Downloading text is "42.5%  ·  3.4 MB/s".
        ProgressText = State switch
        {
            EvveraRowState.Downloading => $"{Percent:0.0}%  ·  {transferSpeed / 1_000_000:0.0} MB/s",
            EvveraRowState.Paused => $"{Percent:0.0}%  ·  {Localization.T("En pausa")}",
            EvveraRowState.Hashing => Localization.T("Verificando SHA-256"),
            _ => ""
        };
        // Every property is announced, including the computed ones, because Set and
        // SetOperationRunning can change any of them.
        foreach (var p in new[] { nameof(Status), nameof(DisplayStatus), nameof(DisplayLabel), nameof(StatusGlyph), nameof(StatusBrush), nameof(ProgressText), nameof(Percent), nameof(Busy), nameof(Indeterminate), nameof(Ready), nameof(IndicatorBrush), nameof(Installed), nameof(Missing), nameof(Paused), nameof(TransferVisible), nameof(TransferAction), nameof(State), nameof(CanDownload), nameof(CanUpdate), nameof(CanRemove), nameof(TransferSlot), nameof(DownloadSlotVisible), nameof(ProgressVisible), nameof(ShineVisible), nameof(FavoriteTooltip), nameof(FavoriteBrush) })
            PropertyChanged?.Invoke(this, new(p));
    }

    /// <summary>Reaplica los pinceles del estado actual a los de la paleta vigente tras un cambio de tema.
    /// Reutiliza Set —sin cuerpo propio— para que ninguna otra regla pueda desincronizarse.</summary>
    public void RefreshThemeBrushes() => Set(Status, Percent, transferSpeed, Busy, Installed, Ready);
    /// <summary>
    /// All raises use ?. so that a row with no subscribers does not throw.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
