/*
 * Appends error and info entries as one JSON line each to a daily file, by default under the local
 * application data folder. It returns the file written, or null when anything fails, so logging
 * never throws into the caller. ErrorCode searches the exception chain for a Win32 error code.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Drarovo.Core;

/// <summary>
/// Registro local de fallos para el resto de los procesos del launcher.
/// </summary>
public static class LauncherDiagnostics
{
    public static int? ErrorCode(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is System.ComponentModel.Win32Exception win32)
                return win32.NativeErrorCode;

            // An HRESULT whose upper 16 bits are 0x8007 carries a Win32 code in its low 16 bits,
            // so 0x80070005 yields 5. The first Win32Exception or matching HRESULT in the chain
            // wins. Null means neither was found.
            var hResult = unchecked((uint)current.HResult);
            if ((hResult & 0xFFFF0000u) == 0x80070000u)
                return (int)(hResult & 0xFFFFu);
        }

        return null;
    }

    public static string? Write(
        string operation,
        string path,
        Exception error,
        string? logDirectory = null)
    {
        var entry = new
        {
            timestampUtc = DateTimeOffset.UtcNow,
            level = "error",
            operation,
            path,
            errorCode = ErrorCode(error),
            hResult = $"0x{error.HResult:X8}",
            exception = error.ToString()
        };

        return Append(entry, logDirectory);
    }

    public static string? Info(
        string operation,
        string path,
        string message,
        string? logDirectory = null)
    {
        var entry = new
        {
            timestampUtc = DateTimeOffset.UtcNow,
            level = "info",
            operation,
            path,
            message
        };

        return Append(entry, logDirectory);
    }

    private static string? Append(object entry, string? logDirectory)
    {
        try
        {
            logDirectory ??= Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "DrarovoLauncher",
                "Logs");
            // Only true when the caller passes a blank directory, because the combined default
            // always contains the two fixed folder names.
            if (string.IsNullOrWhiteSpace(logDirectory))
                return null;

            Directory.CreateDirectory(logDirectory);
            // The name uses the current UTC date, so a new file starts each UTC day and entries
            // from that day share it.
            var logFile = Path.Combine(
                logDirectory,
                $"diagnostics-{DateTime.UtcNow:yyyyMMdd}.jsonl");
            File.AppendAllText(
                logFile,
                JsonSerializer.Serialize(entry) + Environment.NewLine,
                Encoding.UTF8);
            return logFile;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
