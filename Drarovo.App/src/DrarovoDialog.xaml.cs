/*
 * Builds a modal message window that copies the static MessageBox.Show surface. The private
 * constructor translates the texts, picks an icon and brush from the image, adds buttons to
 * ButtonRow for the chosen button set, and records which result counts as cancel. A button click
 * or the Escape key writes the chosen result into a field and closes the window. Show builds the
 * dialog, attaches it to a usable owner, blocks on ShowDialog, and then reads that field, using
 * the cancel result when nothing was written.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Drarovo.App;

/// <summary>
/// Diálogo modal de Drarovo Launcher, integrado en el chrome oscuro de la app.
/// </summary>
public partial class DrarovoDialog : Window
{
    /// <summary>
    /// Stays MessageBoxResult.None, the enum default, until a button or Escape sets it; Show treats
    /// None as a close that went through neither.
    /// </summary>
    private MessageBoxResult result;
    /// <summary>
    /// Result for Escape or any other close that skips the buttons; the constructor sets it once
    /// for each button set.
    /// </summary>
    private MessageBoxResult cancelResult;

    private DrarovoDialog(
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult,
        string yesText,
        string noText)
    {
        InitializeComponent();

        Title = Localization.T(title);
        TitleText.Text = Localization.T(title);
        MessageText.Text = Localization.T(message);

        // Any image other than Error, Question or Warning, including None, falls to the last arm.
        var (glyph, brushKey) = image switch
        {
            // MessageBoxImage.Error (y la legacia Stop) son exactamente el mismo valor numérico.
            MessageBoxImage.Error => ("\uE783", "StateMissingBrush"),
            MessageBoxImage.Question => ("\uE897", "DrarovoAccentBrush"),
            MessageBoxImage.Warning => ("\uE7BA", "StateWarningBrush"),
            _ => ("\uE946", "DrarovoGlowBrush"),
        };
        IconGlyph.Text = glyph;
        IconBadge.Background = (Brush)FindResource(brushKey);

        switch (buttons)
        {
            case MessageBoxButton.OK:
                AddButton(Localization.T("Aceptar"), MessageBoxResult.OK, primary: true, isDefault: true, isCancel: true);
                cancelResult = MessageBoxResult.OK;
                break;
            case MessageBoxButton.OKCancel:
                // With defaultResult None the check fails, so OK becomes the default button; only
                // an explicit Cancel makes Cancel the default.
                AddButton(Localization.T("Cancelar"), MessageBoxResult.Cancel, primary: false, isDefault: defaultResult == MessageBoxResult.Cancel, isCancel: true);
                AddButton(Localization.T("Aceptar"), MessageBoxResult.OK, primary: true, isDefault: defaultResult != MessageBoxResult.Cancel, isCancel: false);
                cancelResult = MessageBoxResult.Cancel;
                break;
            case MessageBoxButton.YesNo:
                // The reverse holds here: No is the default unless defaultResult is Yes, so None
                // leaves No as the default.
                AddButton(Localization.T(noText ?? "No"), MessageBoxResult.No, primary: false, isDefault: defaultResult != MessageBoxResult.Yes, isCancel: true);
                AddButton(Localization.T(yesText ?? "Sí"), MessageBoxResult.Yes, primary: true, isDefault: defaultResult == MessageBoxResult.Yes, isCancel: false);
                cancelResult = MessageBoxResult.No;
                break;
            default:
                // Other sets such as YesNoCancel throw from the constructor, inside Show, before
                // any window is shown.
                throw new NotSupportedException("Combinación de botones no admitida por DrarovoDialog.");
        }

        // Focus is moved once the window has loaded, and only the first IsDefault button found
        // gets it.
        Loaded += (_, _) =>
        {
            foreach (Button button in ButtonRow.Children)
            {
                if (button.IsDefault)
                {
                    button.Focus();
                    return;
                }
            }
        };

        // The preview event lets the window catch Escape even while a button has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;

            result = cancelResult;
            e.Handled = true;
            Close();
        };
    }

    private void AddButton(string text, MessageBoxResult value, bool primary, bool isDefault, bool isCancel)
    {
        // The call order sets the layout: the first button added sits flush and later ones get an
        // 8-pixel gap, so the primary button, added last, ends up rightmost.
        var button = new Button
        {
            Content = text,
            MinWidth = 120,
            FontSize = 13,
            Padding = new Thickness(16, 9, 16, 9),
            Margin = new Thickness(ButtonRow.Children.Count == 0 ? 0 : 8, 0, 0, 0),
            IsDefault = isDefault,
            Style = (Style)FindResource(primary ? "PrimaryActionButtonStyle" : "QuietActionButtonStyle"),
        };
        // The window chrome treats its top 40 pixels as caption; this keeps the button clickable
        // if it ever falls inside that area.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) =>
        {
            result = value;
            Close();
        };
        ButtonRow.Children.Add(button);
    }

    /// <summary>
    /// Muestra un diálogo modal con la misma superficie estática que el <c>MessageBox</c>
    /// de la BCL, para que el llamante no tenga que cambiar su forma de uso.
    /// Si el diálogo se cierra por cualquier medio que no pase por uno de
    /// sus botones, el resultado devuelto es el del botón marcado como cancelar.
    /// </summary>
    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? yesText = null,
        string? noText = null)
    {
        var dialog = new DrarovoDialog(message, title, buttons, image, defaultResult, yesText, noText);

        // Anclar al owner sólo si sigue vivo y visible; si no, cae al centro de pantalla.
        if (owner is not null && owner.IsLoaded && owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            // Without a usable owner, the CenterOwner placement set in the XAML would have nothing
            // to centre on.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        // None here means the window closed by some other route, such as Alt+F4, so the cancel
        // choice is returned.
        return dialog.result != default ? dialog.result : dialog.cancelResult;
    }

    /// <summary>Sobrecarga equivalente a <c>MessageBox.Show(message, title, buttons, image)</c>.</summary>
    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        => Show(null, message, title, buttons, image);
}
