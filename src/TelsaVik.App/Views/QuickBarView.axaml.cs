/*
 * Routes the quick bar's keyboard shortcuts and button clicks to the QuickBarViewModel held in
 * DataContext. Actions that belong outside the bar are raised through ActionRequested as string
 * keys such as "settings", "hide" or "signin-again". Key handling is attached at the control
 * level, so it runs after inner text fields have seen the key. FocusEditor picks the active input
 * field from the sign-in state and is called again after actions that change which field is shown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TelsaVik.Core.Generation;
using TelsaVik.Presentation.Models;

namespace TelsaVik.App.Views;

public partial class QuickBarView : UserControl
{
    public QuickBarView()
    {
        InitializeComponent();

        // Handled by the outer ContentControl, after inner editor events have had a chance.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
        // Each new model gets a handler that recomputes the sign-in-again button's visibility only
        // when Issue changes, by comparing it with the localized text at
        // L["issue.pro_device_identity"].
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not QuickBarViewModel model)
            {
                return;
            }

            model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(QuickBarViewModel.Issue))
                {
                    return;
                }

                // Shown only when the stored identity is damaged.
                this.FindControl<Button>("SignInAgainButton")!.IsVisible = model.Issue == model.L["issue.pro_device_identity"];
            };
        };
    }

    public event EventHandler<string>? ActionRequested;

    /// <summary>
    /// Casts without a type check, so every handler assumes DataContext is already a
    /// QuickBarViewModel.
    /// </summary>
    private QuickBarViewModel Model => (QuickBarViewModel)DataContext!;

    public void FocusEditor()
    {
        // Signed out: CodeField once a code was sent, otherwise EmailField. Signed in: DraftField.
        var editor = this.FindControl<TextBox>(
            Model.SignedOut ? Model.CodeSent ? "CodeField" : "EmailField" : "DraftField");
        editor?.Focus();
        if (editor is not null)
        {
            // Puts the caret after the last character so typing continues the text. Null text
            // gives 0.
            editor.CaretIndex = editor.Text?.Length ?? 0;
        }
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Model.Cancel();
            e.Handled = true;
            return;
        }

        // Return generates (Ctrl+Return too); Shift+Return inserts a line break.
        if (e.Key == Key.Enter && (e.KeyModifiers & (KeyModifiers.Shift | KeyModifiers.Alt)) == 0)
        {
            e.Handled = true;
            // Ctrl+Return: copy the result instead of regenerating.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && Model.ShowResult)
            {
                await Model.CopyAsync();
            }
            else if (Model.IsRecording)
            {
                await Model.ToggleVoiceAsync();
            }
            else
            {
                await Model.SubmitAsync();
            }
            return;
        }

        // Matches only Ctrl with no other modifier.
        if (e.Key == Key.D && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            await Model.ToggleVoiceAsync();
            return;
        }

        // Ctrl+1..4 reply to the matching relation.
        if (e.KeyModifiers == KeyModifiers.Control
            && e.Key is >= Key.D1 and <= Key.D4)
        {
            e.Handled = true;
            Model.IsReply = true;
            // Relies on Key.D1 to Key.D4 being consecutive, so Ctrl+1 gives (Recipient)0 and
            // Ctrl+3 gives (Recipient)2.
            Model.Recipient = (Recipient)(e.Key - Key.D1);
            await Model.SubmitAsync();
            return;
        }

        // Ctrl+, opens Settings.
        if (e.Key == Key.OemComma && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            ActionRequested?.Invoke(this, "settings");
        }
    }

    /// <summary>
    /// The listener on ActionRequested decides what each key string does.
    /// </summary>
    private void SignInAgain(object? sender, RoutedEventArgs e) => ActionRequested?.Invoke(this, "signin-again");

    private void OpenSettings(object? sender, RoutedEventArgs e) => ActionRequested?.Invoke(this, "settings");
    private void HideBar(object? sender, RoutedEventArgs e) => ActionRequested?.Invoke(this, "hide");
    private void OpenPlans(object? sender, RoutedEventArgs e) => ActionRequested?.Invoke(this, "plans");
    private void OpenPrivacy(object? sender, RoutedEventArgs e) => ActionRequested?.Invoke(this, "privacy");
    private void OpenTerms(object? sender, RoutedEventArgs e) => ActionRequested?.Invoke(this, "terms");
    private void AnotherEmail(object? sender, RoutedEventArgs e)
    {
        Model.AnotherEmail();
        FocusEditor();
    }

    private void DismissSource(object? sender, RoutedEventArgs e)
    {
        Model.DismissSource();
        FocusEditor();
    }

    private void NewConversation(object? sender, RoutedEventArgs e)
    {
        // Clears the remembered exchanges along with the field.
        Model.ResetConversation(cancelOperation: true);
        FocusEditor();
    }

    private void CancelOperation(object? sender, RoutedEventArgs e) => Model.Cancel();

    // Each relation button carries its recipient name in Tag.
    private async void ReplyTo(object? sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag, or whose Tag does not parse as a Recipient name, do
        // nothing.
        if (sender is Button { Tag: string tag } &&
            Enum.TryParse(tag, out Recipient recipient))
        {
            Model.Recipient = recipient;
            await Model.SubmitAsync();
        }
    }
}
