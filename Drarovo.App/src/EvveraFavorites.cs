/*
 * Keeps the user's favourite map slots and works out the order in which slots are shown.
 * DisplayOrder takes (key, label) pairs plus a set of favourite keys and returns list indices in
 * display order, without touching the catalog or any window. Load and Save keep that set in a text
 * file with one key per line. A null path turns both into no-ops, so callers can pass DefaultPath
 * straight through. Both methods swallow IO and access errors, so favourites stop persisting
 * instead of failing the launcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Drarovo.App;

/// <summary>
/// Ordenación persistente de los slots del mapa: favoritos primero, en orden
/// alfabético. No conoce el catálogo ni la UI: recibe pares (etiqueta, clave)
/// y devuelve la posición final, de modo que el orden es comprobable sin
/// levantar ventanas.
/// </summary>
public static class EvveraFavorites
{
    /// <summary>
    /// Case-insensitive and culture-independent, so labels sort the same on every machine: "alpha"
    /// comes before "Beta" whatever the Windows locale is.
    /// </summary>
    private static readonly StringComparer LabelOrder =
        StringComparer.Create(CultureInfo.InvariantCulture, ignoreCase: true);

    /// <summary>
    /// Posiciones en las que debe mostrarse <paramref name="items"/>: primero
    /// los favoritos, después por etiqueta y, a igual etiqueta, por clave.
    /// </summary>
    public static int[] DisplayOrder(
        IReadOnlyList<(string Key, string Label)> items,
        IReadOnlySet<string> favorites)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(favorites);
        // Sorts indices rather than items, so the caller reorders its own rows. The ordinal key
        // tiebreak makes the result fully determined. Example: [(b,"Zeta"),(a,"alpha"),(c,"Mid")]
        // with favourites {c} gives [2,1,0]. Favourite keys that match no item have no effect, and
        // empty input gives an empty array.
        return Enumerable.Range(0, items.Count)
            .OrderBy(i => favorites.Contains(items[i].Key) ? 0 : 1)
            .ThenBy(i => items[i].Label, LabelOrder)
            .ThenBy(i => items[i].Key, StringComparer.Ordinal)
            .ToArray();
    }

    // --- almacén en disco ---

    /// <summary>Claves guardadas. Ausente, deshabilitado o ilegible: vacío.</summary>
    public static HashSet<string> Load(string? path)
    {
        var favorites = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (path is null || !File.Exists(path))
            {
                return favorites;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                // Lines are trimmed and blank lines are skipped. Repeated keys collapse in the
                // ordinal set, while keys that differ only in case stay separate.
                var key = line.Trim();
                if (key.Length > 0)
                {
                    favorites.Add(key);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return favorites;
    }

    /// <summary>
    /// Guarda las claves en orden ordinal. Una carpeta AppData inusable
    /// degrada a «favoritos no persistidos»: jamás un fallo del launcher.
    /// </summary>
    public static void Save(string? path, IEnumerable<string> favorites)
    {
        if (path is null)
        {
            return;
        }
        try
        {
            // Creates the parent folder on the first save. Ordinal sorting makes the file content
            // independent of the set's enumeration order.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, favorites.OrderBy(name => name, StringComparer.Ordinal));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// En %LOCALAPPDATA%\DrarovoLauncher\favorites.txt, fuera de la carpeta
    /// del juego: es una preferencia del usuario, no un dato del mod, y debe
    /// sobrevivir a cambios de ruta del juego.
    /// </summary>
    public static string? DefaultPath
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A blank special-folder path means there is no storage location, so Load returns an
            // empty set and Save does nothing.
            return string.IsNullOrWhiteSpace(local)
                ? null
                : Path.Combine(local, "DrarovoLauncher", "favorites.txt");
        }
    }
}
