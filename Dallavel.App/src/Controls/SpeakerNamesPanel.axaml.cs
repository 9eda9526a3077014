using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Controls;

/// <summary>One row per speaker in the conversation; the name TextBox drives label renaming (commit on
/// focus-loss / Enter), and the confirm/reject buttons route to ConfirmCommand/RejectCommand. Click the ▾
/// button to pick from the remembered names (Suggestions).</summary>
public partial class SpeakerNamesPanel : UserControl
{
    public SpeakerNamesPanel()
    {
        InitializeComponent();
    }

    private SpeakerNamesViewModel? Model => DataContext as SpeakerNamesViewModel;

    /// <summary>
    /// Controls inside the row template inherit their SpeakerNameRow as DataContext. Any other
    /// sender yields null.
    /// </summary>
    private static SpeakerNameRow? RowOf(object? sender) => (sender as Control)?.DataContext as SpeakerNameRow;

    private void NameLostFocus(object? sender, RoutedEventArgs e) => Model?.CommitCommand.Execute(RowOf(sender));

    private void NameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Model?.CommitCommand.Execute(RowOf(sender));
        // Marks Enter as handled so it does not reach parent controls.
        e.Handled = true;
    }

    private void ConfirmClicked(object? sender, RoutedEventArgs e) => Model?.ConfirmCommand.Execute(RowOf(sender));

    private void RejectClicked(object? sender, RoutedEventArgs e) => Model?.RejectCommand.Execute(RowOf(sender));

    /// <summary>Show a flyout of the remembered names; clicking one renames this row.</summary>
    private void SuggestClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (RowOf(sender) is not { } row) return;
        if (Model is not { } model) return;
        // A new flyout is built on every click, so it lists the current Suggestions.
        var flyout = new MenuFlyout();
        foreach (var name in model.Suggestions)
        {
            var item = new MenuItem { Header = name };
            // Each handler captures its own row and name, because foreach gives a new variable on
            // every pass.
            item.Click += (_, _) => model.Use(row, name);
            flyout.Items.Add(item);
        }
        // When there are no suggestions, a disabled item says so instead of the menu opening
        // empty.
        if (flyout.Items.Count == 0)
        {
            flyout.Items.Add(new MenuItem
            {
                Header = LocalizationService.T("还没有可选的名字", "No remembered names to pick from"),
                IsEnabled = false,
            });
        }
        flyout.ShowAt(button);
    }
}
