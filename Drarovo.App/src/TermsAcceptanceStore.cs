/*
 * Records which terms version the user accepted in a one-line UTF-8 file. Only an exact ordinal
 * match with CurrentVersion, after trimming, counts, so changing CurrentVersion makes every user
 * accept again.
 */
using System;
using System.IO;
using System.Text;

namespace Drarovo.App;

public sealed class TermsAcceptanceStore
{
    public const string CurrentVersion = "2026-10-31-v2";
    private readonly string path;

    public TermsAcceptanceStore(string path)
    {
        // Resolved once, so later changes to the working directory don't move the file.
        this.path = Path.GetFullPath(path);
    }

    public bool HasAcceptedCurrentVersion()
    {
        if (!File.Exists(path)) return false;
        var value = File.ReadAllText(path, Encoding.UTF8).Trim();
        return string.Equals(value, CurrentVersion, StringComparison.Ordinal);
    }

    public void AcceptCurrentVersion()
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new IOException("No se pudo resolver la carpeta de aceptación.");
        Directory.CreateDirectory(directory);
        // The content goes to a sibling temp file, is flushed to disk, and is then moved over the
        // target, so the target file is never written in place.
        var temp = path + ".tmp";
        var bytes = Encoding.UTF8.GetBytes(CurrentVersion + "\n");
        using (var stream = new FileStream(
            temp,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
