/*
 * Holds an asset's state and validity, with any error found.
 */
namespace Drarovo.Core;

public sealed record ModState(Asset Asset, string State, bool Valid, Exception? Error = null);

public sealed class ModReadException : IOException
{
    public string Path { get; }

    public ModReadException(string path, string message, Exception? inner = null) : base(message, inner) => Path = path;
}
