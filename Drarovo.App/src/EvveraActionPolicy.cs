/*
 * Chooses the one primary action from the counts of verified, missing and to-repair mods among the
 * seven.
 */
using System;

namespace Drarovo.App;

public static class EvveraActionPolicy
{
    public static EvveraPrimaryAction Resolve(
        int verified,
        int missing,
        int needsRepair)
    {
        // The counts must be non-negative and add up to exactly seven, or the call throws.
        if (verified < 0 || missing < 0 || needsRepair < 0 || verified + missing + needsRepair != 7)
            throw new ArgumentOutOfRangeException(
                nameof(verified),
                "El inventario debe describir exactamente siete mods.");
        if (verified == 7) return EvveraPrimaryAction.None;
        if (missing == 7) return EvveraPrimaryAction.Install;
        // Example: 4/3/0 gives CompleteInstallation, 5/0/2 gives Update, and 4/2/1 gives
        // InstallAndUpdate. 0/7/0 has already returned Install.
        if (needsRepair == 0) return EvveraPrimaryAction.CompleteInstallation;
        if (missing == 0) return EvveraPrimaryAction.Update;
        return EvveraPrimaryAction.InstallAndUpdate;
    }
}
