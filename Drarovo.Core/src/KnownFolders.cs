/*
 * Resolves a Windows known-folder path by passing the folder GUID to the shell API. A failing
 * HRESULT or a null pointer becomes an IOException. The native string is copied into a managed
 * string and its buffer is then freed. DocumentsPath applies this to the Documents GUID.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Drarovo.Core;

public static class KnownFolders
{
    public static readonly Guid Documents =
        new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        ref Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr ppszPath);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr pv);

    public static string Get(Guid folder)
    {
        var result = SHGetKnownFolderPath(ref folder, 0, IntPtr.Zero, out var path);

        if (result != 0 || path == IntPtr.Zero)
        {
            throw new IOException(
                $"Windows no devolvió la carpeta conocida {folder} (HRESULT 0x{result:X8}).");
        }

        try
        {
            return Marshal.PtrToStringUni(path)
                   ?? throw new IOException("Ruta de carpeta conocida vacía.");
        }
        finally
        {
            // Runs in finally so the shell-allocated buffer is released even when the string
            // conversion throws.
            CoTaskMemFree(path);
        }
    }

    public static string DocumentsPath() => Get(Documents);
}
