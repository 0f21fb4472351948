/*
 * Finds the game's major.minor version by probing each game folder for bin/win_x64/amtrucks.exe
 * and parsing the version string read from it. The first folder that yields a parsable version
 * wins. Label turns the result, or its absence, into display text.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Drarovo.Core;

/// <summary>Detección de la versión principal (major.minor) del juego a partir de bin\win_x64\amtrucks.exe.
/// Compara sólo dos números y muestra «ATS · 1.x» en lugar del nombre de la distribución.</summary>
public static class AtsVersion
{
    public const string NotDetected = "ATS · No detectado";
    /// <summary>
    /// Anchored only at the start: "1.61beta" still matches "1.61", but "1234.5" fails because the
    /// major part allows at most three digits.
    /// </summary>
    private static readonly Regex Numeric = new(@"^\s*(\d{1,3})\.(\d{1,3})(?:\.\d+){0,2}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>Only versions that start with numeric major.minor parts (such as 1.61.0.0) yield a label;
    /// anything else, or a major version of 0, gives null.</summary>
    public static string? ParseMajorMinor(string? fileVersion)
    {
        if (string.IsNullOrWhiteSpace(fileVersion)) return null;
        var m = Numeric.Match(fileVersion);
        if (!m.Success) return null;
        var major = int.Parse(m.Groups[1].Value);
        var minor = int.Parse(m.Groups[2].Value);
        return major == 0 ? null : $"{major}.{minor}";
    }
    /// <summary>
    /// Gives "ATS · 1.61" for "1.61", and NotDetected for null.
    /// </summary>
    public static string Label(string? majorMinor) => majorMinor is { } v ? $"ATS · {v}" : NotDetected;
    /// <summary>Recorre las carpetas de juego con su amtrucks.exe y lee la versión de fichero
    /// (FileVersion, o ProductVersion si aquél está vacío). Las carpetas sin amtrucks.exe se saltan;
    /// los errores de acceso se informan con la ruta del ejecutable y se sigue con la siguiente carpeta.
    /// readFileVersion puede inyectarse en lugar de la lectura real.</summary>
    public static string? Detect(IEnumerable<string> gameDirectories, Func<string, string?>? readFileVersion = null, Action<string, Exception>? onError = null)
    {
        readFileVersion ??= ReadFileVersion;
        foreach (var directory in gameDirectories)
        {
            if (string.IsNullOrWhiteSpace(directory)) continue;
            string? exe = null;
            try
            {
                exe = Path.Combine(directory, "bin", "win_x64", "amtrucks.exe");
                // Used as an existence probe: a missing file or folder skips the folder silently,
                // while other errors reach the reporting catch below.
                try { File.GetAttributes(exe); }
                catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { continue; }
                var parsed = ParseMajorMinor(readFileVersion(exe));
                if (parsed != null) return parsed;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // exe is null only if building the path itself threw.
                if (exe != null) onError?.Invoke(exe, e);
            }
        }
        return null;
    }
    private static string? ReadFileVersion(string exe)
    {
        var info = FileVersionInfo.GetVersionInfo(exe);
        return string.IsNullOrEmpty(info.FileVersion) ? info.ProductVersion : info.FileVersion;
    }
}
