/*
 * Looks up the brushes that ThemePalette rebuilds, by key, in the application's resources. Rows
 * read them again after a theme change, so they always get the brush of the current palette.
 */
using System.Windows;
using System.Windows.Media;

namespace Drarovo.App;

internal static class PaletteResources
{
    public static Brush Get(string key) => (Brush)Application.Current.Resources[key];
}
