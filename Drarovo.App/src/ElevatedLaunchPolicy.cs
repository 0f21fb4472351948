/*
 * Decides whether a failed write should be retried with elevation, and classifies how that
 * elevated launch went.
 */
using System;
using Drarovo.Core;

namespace Drarovo.App;

public static class ElevatedLaunchPolicy
{
    /// <summary>
    /// A launch that did not start is Cancelled only for code 1223, and Failed for any other code
    /// or none. Started wins whatever the code is.
    /// </summary>
    public static ElevatedLaunchResult Classify(
        bool started,
        int? win32ErrorCode = null)
        => !started
            ? win32ErrorCode == 1223
            ? ElevatedLaunchResult.Cancelled
            : ElevatedLaunchResult.Failed
            : ElevatedLaunchResult.Started;

    public static bool ShouldRequest(Exception error, bool operationCanWrite)
    {
        if (!operationCanWrite) return false;
        // Walks the InnerException chain from the outside in, and the first cause that matches
        // decides the result. Operations that cannot write never ask for elevation.
        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
        {
            // Catálogo/ZIP malformado es un fallo determinista: repetirlo
            // elevado únicamente retrasaría el diagnóstico real.
            if (cause is ModReadException)
            {
                return false;
            }
            if (cause is UnauthorizedAccessException
                || LauncherDiagnostics.ErrorCode(cause) == 5)
            {
                return true;
            }
        }
        return false;
    }
}
