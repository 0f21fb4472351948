/*
 * Builds the names of the single-instance mutex and the activation pipe. Normal mode uses fixed
 * names. Sandbox mode appends a suffix derived from the sandbox root, so sandboxes in different
 * folders don't block each other, while launches on the same root share one identity.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Drarovo.App;

public static class LauncherInstanceIdentity
{
    public static string MutexName(bool sandbox, string? sandboxRoot = null)
        => sandbox
            ? "Local\\DrarovoLauncher.Desktop.Sandbox." + SandboxSuffix(sandboxRoot)
            : "Local\\DrarovoLauncher.Desktop";

    public static string ActivationPipeName(bool sandbox, string? sandboxRoot = null)
        => sandbox
            ? "DrarovoLauncher.Desktop.Activation.Sandbox." + SandboxSuffix(sandboxRoot)
            : "DrarovoLauncher.Desktop.Activation";

    private static string SandboxSuffix(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return "invalid";
        // Full path, no trailing separator and upper case, so "C:\x\" and "c:\X" produce the same
        // suffix: the first 16 hex characters of the SHA-256. Every blank root shares the fixed
        // fallback suffix.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
            .ToUpperInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexStringLower(digest)[..16];
    }
}
