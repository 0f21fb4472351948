/*
 * Turns a theme name into a catalog palette of hex colour strings and rebuilds the application's
 * shared brushes from it. At startup, LoadAndApply reads the saved name from theme.txt, falls back
 * to Calm Purple, and applies it without writing the file back. When a user picks a theme, Apply
 * is called with persist true so the choice is saved. SetSolid and SetColor replace only resources
 * that already exist with the expected brush kind. They keep each old brush's opacity, stop
 * offsets and geometry. The state shared here is Application.Current.Resources and the preference
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Drarovo.App;

/// <summary>
/// Predefined shell palettes. The selected name is the only value persisted;
/// colors are resolved from this catalog and applied to the existing styles.
/// </summary>
internal static class ThemePalette
{
    /// <summary>
    /// Apply ignores names missing from the Palettes catalog, so every entry here must match a
    /// dictionary key exactly.
    /// </summary>
    public static readonly string[] Names =
    [
        "Calm Purple", "Midnight Blue", "Emerald Dark", "Graphite", "Arctic Light"
    ];

    /// <summary>
    /// The twenty strings in each entry map by position to the Palette record's parameters: first
    /// Canvas, sixth Accent, last HeroEnd.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Palette> Palettes =
        new Dictionary<string, Palette>
        {
            ["Calm Purple"] = new("#150D27", "#0F0A1E", "#1E1236", "#1F1635", "#1A1230",
                                  "#B77BFF", "#7139DE", "#D5B4FF", "#F5EFFA", "#D9CFE8", "#C4B7D6",
                                  "#8270A6", "#514268", "#8B6FD0", "#8A43D4", "#8270A6", "#514268",
                                  "#665879", "#4B326A", "#1C1830"),
            ["Midnight Blue"] = new("#081322", "#060D19", "#0D1B30", "#10213A", "#0B192D",
                                    "#55A8FF", "#2469C8", "#9BD0FF", "#EEF6FF", "#C7D8EC", "#9FB5CE",
                                    "#203C5C", "#122A45", "#3C6D9B", "#1D568E", "#1C4166", "#10243A",
                                    "#344A66", "#244B79", "#10243B"),
            ["Emerald Dark"] = new("#081812", "#06110D", "#0D241A", "#102A20", "#0B2119",
                                   "#56D6A0", "#16845D", "#9AF2C9", "#F0FFF7", "#C8E6D7", "#A5CDB8",
                                   "#1F4938", "#123526", "#438A69", "#176747", "#1B4936", "#10281D",
                                   "#38594A", "#246448", "#10251C"),
            ["Graphite"] = new("#15171B", "#101216", "#202329", "#282B32", "#202329",
                               "#B5BBC7", "#727B8B", "#E0E4EC", "#F4F5F7", "#D0D2D8", "#AEB2BC",
                               "#41454E", "#2D3037", "#646A76", "#555C69", "#42464F", "#292C32",
                               "#555963", "#454A55", "#202329"),
            ["Arctic Light"] = new("#F0F4FA", "#E7EDF6", "#E5EBF4", "#FFFFFF", "#F7F9FC",
                                   "#536EA8", "#344D82", "#536EA8", "#202A3A", "#4E5B70", "#66748A",
                                   "#DCE5F1", "#EAF0F7", "#AAB9CC", "#D6E1F0", "#E2E9F3", "#CAD5E3",
                                   "#A8B4C4", "#DDE7F6", "#CFD9E8")
        };

    /// <summary>
    /// Returns null when the local application data folder is unavailable, and then both loading
    /// and saving skip the file.
    /// </summary>
    private static string? PreferencePath
    {
        get
        {
            var root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrWhiteSpace(root)
                ? null
                : Path.Combine(root, "DrarovoLauncher", "theme.txt");
        }
    }

    public static string LoadAndApply()
    {
        // This default stays in force when the file is absent, unreadable or holds an unknown
        // name.
        var name = "Calm Purple";
        var path = PreferencePath;

        try
        {
            if (path is not null && File.Exists(path))
            {
                // Trimming drops stray newlines or spaces, but the lookup that follows is still
                // exact and case-sensitive.
                name = File.ReadAllText(path).Trim();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // A file containing "graphite" fails this check, so Calm Purple is applied instead.
        if (!Palettes.ContainsKey(name))
        {
            name = "Calm Purple";
        }

        // Startup does not persist, so loading never rewrites the file it just read.
        Apply(name, persist: false);
        return name;
    }

    public static void Apply(string name, bool persist)
    {
        // An unknown name leaves every brush unchanged and writes nothing.
        if (!Palettes.TryGetValue(name, out var p))
        {
            return;
        }

        // Keys that are missing, or hold a brush of another kind, are skipped silently by the
        // helpers.
        var r = System.Windows.Application.Current.Resources;
        // Values fill gradient stops in order, so a three-stop canvas gradient runs Canvas,
        // CanvasEnd, Canvas.
        SetColor(r, "DrarovoCanvasBrush", p.Canvas, p.CanvasEnd, p.Canvas);
        SetColor(r, "DrarovoSidebarBrush", p.Sidebar, p.CanvasEnd);
        SetColor(r, "DrarovoGlassBrush", p.Glass, p.GlassEnd);
        // These stops use fixed colours that are the same in every theme.
        SetColor(r, "DrarovoGlassHighlightBrush", "#00FFFFFF", "#60FFFFFF", "#00FFFFFF");
        SetColor(r, "DrarovoAmbientGlowBrush", p.Glow, p.Accent, "#00FFFFFF");
        SetColor(r, "DrarovoHeroBrush", p.Hero, p.Glass, p.HeroEnd);
        SetColor(r, "DrarovoBrandGradientBrush", p.Accent, p.AccentEnd);
        SetColor(r, "DrarovoActionGradientBrush", p.Accent, p.AccentEnd);
        SetColor(r, "DrarovoProfileIconBrush", p.Accent, p.AccentEnd);
        // Several keys share one palette slot; Accent, for example, also feeds the accent and
        // selected-border brushes.
        SetSolid(r, "DrarovoLilacBrush", p.Accent);
        SetSolid(r, "DrarovoPlumBrush", p.Inset);
        SetSolid(r, "DrarovoGlowBrush", p.Glow);
        SetSolid(r, "DrarovoPearlBrush", p.Text);
        SetSolid(r, "DrarovoFrameBorderBrush", p.Border);
        SetSolid(r, "DrarovoAccentBrush", p.Accent);
        SetSolid(r, "DrarovoGlassBorderBrush", p.Border);
        SetSolid(r, "DrarovoStatusBarBrush", p.CanvasEnd);
        SetSolid(r, "DrarovoMutedTextBrush", p.Muted);
        SetSolid(r, "DrarovoSubtleTextBrush", p.Subtle);
        SetSolid(r, "DrarovoCardBrush", p.Card);
        SetSolid(r, "DrarovoInsetBrush", p.Inset);
        SetSolid(r, "DrarovoBorderBrush", p.Glow);
        SetSolid(r, "DrarovoSoftBorderBrush", p.Border);
        SetSolid(r, "DrarovoSelectedBrush", p.Selected);
        SetSolid(r, "DrarovoSelectedBorderBrush", p.Accent);
        SetSolid(r, "DrarovoControlBrush", p.Control);
        SetSolid(r, "DrarovoProgressTrackBrush", p.Track);
        SetSolid(r, "DrarovoDisabledBrush", p.Disabled);
        SetSolid(r, "DrarovoDisabledTextBrush", p.Muted);
        SetSolid(r, "DrarovoActionDownloadBrush", p.Glow);
        SetSolid(r, "DrarovoActionUpdateBrush", p.Inset);
        SetSolid(r, "DrarovoActionRemoveBrush", p.Inset);
        SetSolid(r, "StateBusyBrush", p.Glow);

        // Status colours are not part of the palette: Arctic Light gets the first value of each
        // pair, and every other theme gets the second.
        var light = name == "Arctic Light";
        SetSolid(r, "StateSuccessBrush", light ? "#25804A" : "#4CCB7F");
        SetSolid(r, "StateWarningBrush", light ? "#976400" : "#E4B84A");
        SetSolid(r, "StateMissingBrush", light ? "#B6323F" : "#E05A63");
        SetSolid(r, "StateSuccessTextBrush", light ? "#216B3F" : "#76E8A1");
        SetSolid(r, "StateWarningTextBrush", light ? "#785100" : "#F2D071");
        SetSolid(r, "StateMissingTextBrush", light ? "#A52835" : "#FF9CA5");

        // The file is written only after the brushes are set, and write failures are swallowed, so
        // the theme still changes for this session.
        if (persist)
        {
            var path = PreferencePath;
            try
            {
                if (path is not null)
                {
                    // The folder is created before the write because the first save may happen
                    // before it exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, name);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static void SetSolid(System.Windows.ResourceDictionary r, string key, string value)
    {
        // Skips keys that are absent or do not hold a SolidColorBrush.
        if (r[key] is not SolidColorBrush old)
        {
            return;
        }

        // A new brush goes under the same key, and the old brush's opacity is carried over.
        r[key] = new SolidColorBrush(Color(value)) { Opacity = old.Opacity };
    }

    private static void SetColor(System.Windows.ResourceDictionary r, string key, params string[] values)
    {
        if (r[key] is not GradientBrush old)
        {
            return;
        }

        var stops = new GradientStopCollection();
        for (var i = 0; i < old.GradientStops.Count; i++)
        {
            var stop = old.GradientStops[i];
            stops.Add(new GradientStop(i < values.Length ? Color(values[i]) : stop.Color, stop.Offset));
        }

        // Only radial and linear gradients are rebuilt. Any other gradient type falls through to
        // old, and the check below then leaves it untouched.
        GradientBrush brush = old is RadialGradientBrush radial
            ? new RadialGradientBrush(stops) { Center = radial.Center, GradientOrigin = radial.GradientOrigin, RadiusX = radial.RadiusX, RadiusY = radial.RadiusY }
            : old is LinearGradientBrush linear
                ? new LinearGradientBrush(stops, linear.StartPoint, linear.EndPoint)
                : old;
        if (brush == old)
        {
            return;
        }
        // The remaining shared brush properties are copied so that the new brush renders with the
        // same mapping and transforms as the old one.
        brush.MappingMode = old.MappingMode;
        brush.SpreadMethod = old.SpreadMethod;
        brush.ColorInterpolationMode = old.ColorInterpolationMode;
        brush.Opacity = old.Opacity;
        brush.Transform = old.Transform;
        brush.RelativeTransform = old.RelativeTransform;
        r[key] = brush;
    }

    /// <summary>
    /// ColorConverter parses both #RRGGBB and #AARRGGBB strings.
    /// </summary>
    private static Color Color(string value) =>
        (Color)System.Windows.Media.ColorConverter.ConvertFromString(value);

    /// <summary>
    /// Parameter order decides which catalog string fills which slot, so reordering the parameters
    /// remaps every theme.
    /// </summary>
    private sealed record Palette(string Canvas, string CanvasEnd, string Sidebar,
        string Glass, string GlassEnd, string Accent, string AccentEnd, string Glow, string Text,
        string Muted, string Subtle, string Card, string Inset, string Border, string Selected,
        string Control, string Track, string Disabled, string Hero, string HeroEnd);
}
