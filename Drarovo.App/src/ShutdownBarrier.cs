/*
 * Awaits each pending task in order, skipping nulls and swallowing their exceptions. The finally
 * then calls releaseResources, even if enumerating pending throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Drarovo.App;

public static class ShutdownBarrier
{
    public static async Task DrainAsync(
        IEnumerable<Task> pending,
        Action releaseResources)
    {
        try
        {
            foreach (var task in pending)
            {
                if (task is null) continue;
                try { await task; }
                catch { }
            }
        }
        finally
        {
            releaseResources();
        }
    }
}
