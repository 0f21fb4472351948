/*
 * Holds the current interface language and translates open windows again in place. T and F
 * delegate to LocalizationCatalog using Language, which is "es" until Load reads the saved choice.
 * Set normalises a new choice, optionally saves it, and walks every open window through Apply.
 * Apply rewrites unbound titles, texts, contents, headers and tooltips, then lets windows that
 * build their own text refresh it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drarovo.Core;

namespace Drarovo.App;

/// <summary>Shared launcher localization. Spanish is the authored fallback.</summary>
internal static class Localization
{
    private static string LanguagePath
    {
        get
        {
            string root = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            // Points to language.txt under the user's local application data folder; a blank
            // folder path yields null.
            return string.IsNullOrWhiteSpace(root) ? null! : Path.Combine(root, "DrarovoLauncher",
                "language.txt");
        }
    }

    public static string Language { get; private set; } = "es";

    public static void Load()
    {
        Language = LocalizationCatalog.LoadLanguage(LanguagePath);
    }

    public static string T(string text) => LocalizationCatalog.Translate(text, Language);

    /// <summary>Combines path/host/version-like facts without translating the
    /// fact itself. The template is source text and must contain {0}, {1}, etc.</summary>
    public static string F(string template, params object[] values) =>
        LocalizationCatalog.Format(template, Language, values);

    public static void Set(string language, bool persist = true)
    {
        Language = LocalizationCatalog.Normalize(language);
        if (persist)
        {
            LocalizationCatalog.SaveLanguage(LanguagePath, Language);
        }
        foreach (Window window in Application.Current.Windows)
        {
            Apply(window);
        }
    }

    /// <summary>
    /// Recurses through both trees, visual children first, then logical children that are not
    /// direct visual children of the same node, so that those are not visited twice.
    /// </summary>
    public static void Apply(DependencyObject? root)
    {
        if (root is Window window)
        {
            window.Title = T(window.Title);
        }
        // Bound properties are skipped because assigning a value would replace the binding, as
        // with the NotesList item texts.
        if (root is TextBlock text && !System.Windows.Data.BindingOperations.IsDataBound(
            text, TextBlock.TextProperty))
        {
            text.Text = T(text.Text);
        }
        if (root is ContentControl content && content.Content is string contentText &&
            !System.Windows.Data.BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
        {
            content.Content = T(contentText);
        }
        if (root is HeaderedContentControl header && header.Header is string headerText &&
            !System.Windows.Data.BindingOperations.IsDataBound(header, HeaderedContentControl.HeaderProperty))
        {
            header.Header = T(headerText);
        }
        if (root is FrameworkElement element && element.ToolTip is string tip &&
            !System.Windows.Data.BindingOperations.IsDataBound(element, FrameworkElement.ToolTipProperty))
        {
            element.ToolTip = T(tip);
        }
        // Only Visual and Visual3D nodes can be queried through VisualTreeHelper; other nodes are
        // reached through the logical tree alone.
        if (root is System.Windows.Media.Visual || root is System.Windows.Media.Media3D.Visual3D)
        {
            int visualCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < visualCount; i++)
            {
                Apply(VisualTreeHelper.GetChild(root, i));
            }
        }
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject logical && !IsVisualChild(root, logical))
            {
                Apply(logical);
            }
        }
        // Runs after the generic pass, so a window's code-built labels are rebuilt from their
        // stored source strings and overwrite what the walk wrote.
        if (root is PolicyAcceptanceWindow policy)
        {
            policy.RefreshLanguage();
        }
        if (root is LauncherUpdateWindow updateWindow)
        {
            updateWindow.RefreshLanguage();
        }
    }

    private static bool IsVisualChild(DependencyObject parent, DependencyObject child)
    {
        // A non-visual parent has no visual children, so each of its logical children is visited.
        if (!(parent is System.Windows.Media.Visual || parent is System.Windows.Media.Media3D.Visual3D))
        {
            return false;
        }
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            if (ReferenceEquals(VisualTreeHelper.GetChild(parent, i), child))
            {
                return true;
            }
        }
        return false;
    }
}
