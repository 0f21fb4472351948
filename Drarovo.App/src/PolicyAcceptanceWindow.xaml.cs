/*
 * Shows the terms and privacy text and reports the user's choice through Decision as a Task<bool>.
 * Accept is enabled only while the checkbox is ticked, and accepting completes the decision with
 * true before the window closes. Any other close, through Decline or the close box, completes it
 * with false from the Closed handler.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Drarovo.App;

public partial class PolicyAcceptanceWindow : Window
{
    public Task<bool> Decision => decision.Completion;
    private readonly PolicyAcceptanceDecision decision = new();

    public PolicyAcceptanceWindow()
    {
        InitializeComponent();
        RefreshLanguage();
        Localization.Apply(this);
        // Also runs after Accept_Click has closed the window, but by then the result is already
        // true, so TrySetResult(false) changes nothing.
        Closed += (_, _) => decision.Dismiss();
    }

    internal void RefreshLanguage()
    {
        TermsText.Text = PolicyContent.TermsFor(Localization.Language);
        PrivacyText.Text = PolicyContent.PrivacyFor(Localization.Language);
    }

    private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (AcceptCheckBox.IsChecked == true)
        {
            decision.Accept();
            Close();
        }
    }

    private void Decline_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Separa el control real de la ventana: una respuesta afirmativa queda
/// registrada aunque después el cierre de la ventana intente descartarla.
/// </summary>
public sealed class PolicyAcceptanceDecision
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Decision from running inline inside the
    /// click or Closed handler.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<bool> completion =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<bool> Completion => completion.Task;

    public void Accept() => completion.TrySetResult(true);

    public void Dismiss() => completion.TrySetResult(false);
}
