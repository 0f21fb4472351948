/*
 * Loads manifest.json and manifest.sig from a bundle folder, with a size cap on each, and returns
 * them along with the catalog produced by the caller's verify function. A missing manifest.json
 * gives the Missing state. A missing manifest.sig instead throws while its length is read.
 */
namespace Drarovo.Core;

public sealed record BundledCatalogResult(BundledCatalogState State, Catalog? Catalog, byte[]? Json, byte[]? Signature, string Path);

/// <summary>Lee el catálogo incluido en la carpeta dada: manifest.json y manifest.sig, que se pasan
/// a la función de verificación.</summary>
public static class BundledCatalog
{
    public static BundledCatalogResult Read(string bundle, Func<byte[], byte[], Catalog> verify)
    {
        var jsonPath = SafePath.Inside(bundle, "manifest.json");
        if (!File.Exists(jsonPath)) return new BundledCatalogResult(BundledCatalogState.Missing, null, null, null, jsonPath);
        var sigPath = SafePath.Inside(bundle, "manifest.sig");
        var json = ReadBounded(jsonPath, 128 * 1024); var sig = ReadBounded(sigPath, 256);
        return new BundledCatalogResult(BundledCatalogState.Verified, verify(json, sig), json, sig, jsonPath);
    }

    private static byte[] ReadBounded(string path, long max)
    {
        // The length is checked before reading, so an oversized file is never loaded. The limits
        // are 128 KiB for the manifest and 256 bytes for the signature.
        if (new FileInfo(path).Length > max) throw new InvalidDataException($"Archivo de catálogo demasiado grande: \"{path}\".");
        return File.ReadAllBytes(path);
    }
}
