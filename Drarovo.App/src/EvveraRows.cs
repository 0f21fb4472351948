/*
 * Turns a row's status text into a EvveraRowState. From that state it derives which buttons,
 * transfer slot, progress bar and shine effect the row shows, whether the bulk download and update
 * commands are available, and which names need updating. Classify compares the status against
 * fixed Spanish wordings, so statuses must arrive in that wording. While an operation runs,
 * Actions and Bulk turn off every command that writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drarovo.App;

public enum EvveraRowState
{
    Unknown,
    Missing,
    Verified,
    Damaged,
    Downloading,
    Hashing,
    Paused,
    Waiting,
}

public readonly record struct EvveraRowActions(
    bool CanDownload,
    bool CanUpdate,
    bool CanRemove,
    bool TransferSlot,
    bool ProgressVisible,
    bool Indeterminate,
    bool ShineVisible);

public static class EvveraRowPolicy
{
    public static EvveraRowState Classify(string status, bool ready, bool busy)
    {
        // The order matters. Not ready beats everything, pause and wait beat busy, and busy beats
        // the final-status checks, so a busy row whose status reads "Verificado" is still Hashing.
        if (!ready) return EvveraRowState.Unknown;
        if (status == "En pausa") return EvveraRowState.Paused;
        if (status == "En espera") return EvveraRowState.Waiting;
        if (busy)
        {
            return status is "Descargando" or "Reconectando"
                ? EvveraRowState.Downloading
                : EvveraRowState.Hashing;
        }
        if (status is "Verificado" or "Instalado"
            || status.Contains("verificado", StringComparison.OrdinalIgnoreCase))
        {
            return EvveraRowState.Verified;
        }
        if (status == "Sin instalar") return EvveraRowState.Missing;
        // Any status that contains "Repar" or "Actual" in any case is Damaged. Unrecognised text
        // falls back to Unknown, which gets no actions.
        if (status.Contains("Repar", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Actual", StringComparison.OrdinalIgnoreCase))
        {
            return EvveraRowState.Damaged;
        }
        return EvveraRowState.Unknown;
    }

    /// <summary>
    /// Only definite results change the installed flag. Unknown, Downloading, Hashing, Paused and
    /// Waiting keep the previous value.
    /// </summary>
    public static bool Installed(EvveraRowState state, bool previous)
        => state switch
        {
            EvveraRowState.Missing => false,
            EvveraRowState.Verified or EvveraRowState.Damaged => true,
            _ => previous,
        };

    public static EvveraRowActions Actions(
        EvveraRowState state,
        bool operationRunning)
    {
        var actions = state switch
        {
            EvveraRowState.Missing => new EvveraRowActions(true, false, false, false, false, false, false),
            EvveraRowState.Verified => new EvveraRowActions(false, false, true, false, false, false, false),
            EvveraRowState.Damaged => new EvveraRowActions(false, true, true, false, false, false, false),
            EvveraRowState.Downloading => new EvveraRowActions(false, false, false, true, true, false, true),
            EvveraRowState.Hashing => new EvveraRowActions(false, false, false, false, true, true, true),
            EvveraRowState.Paused => new EvveraRowActions(false, false, false, true, true, false, false),
            EvveraRowState.Waiting => new EvveraRowActions(false, false, false, false, false, false, false),
            _ => new EvveraRowActions(false, false, false, false, false, false, false),
        };
        // Only the three buttons are turned off. The transfer slot, progress bar and shine keep
        // showing the row's own activity.
        if (operationRunning)
        {
            actions = actions with { CanDownload = false, CanUpdate = false, CanRemove = false };
        }
        return actions;
    }

    public static (bool Download, bool Update) Bulk(
        IEnumerable<EvveraRowState> states,
        bool operationRunning)
    {
        var missing = 0;
        var damaged = 0;
        foreach (var state in states)
        {
            if (state == EvveraRowState.Missing) missing++;
            else if (state == EvveraRowState.Damaged) damaged++;
        }
        // Example: [Missing, Damaged, Verified] with no operation running gives (true, true). A
        // running operation, or states with no Missing or Damaged row, gives false for that flag.
        return (!operationRunning && missing > 0, !operationRunning && damaged > 0);
    }

    /// <summary>
    /// Keeps the input order and returns only the names of Damaged rows.
    /// </summary>
    public static IReadOnlyList<string> NamesToUpdate(
        IEnumerable<(string Name, EvveraRowState State)> rows)
        => rows.Where(row => row.State == EvveraRowState.Damaged).Select(row => row.Name).ToList();
}
