using Avalonia.Controls;
using Avalonia.Interactivity;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Controls;

/// <summary>
/// The quick-access Transcription panel. It surfaces the local and cloud controls:
/// readiness state and their start actions, language, translation, and local models
/// with a Select action per row.
/// </summary>
public partial class TranscribePanel : UserControl
{
    // The currently-open panel flyout. Because the panel is one shared content instance
    // that can belong to only one open Flyout at a time, remembering the last one lets
    // <see cref="Show"/> close it first and release the content before the next flyout takes it.
    private static Flyout? _open;

    /// <summary>Shows this panel in a flyout attached to <paramref name="target"/>.</summary>
    public void Show(Control target)
    {
        if (_open is { IsOpen: true })
            _open.Hide();

        var flyout = new Flyout
        {
            Content = this,
            FlyoutPresenterClasses = { "paw-control-flyout" },
            Placement = PlacementMode.Bottom,
        };
        flyout.Closed += (_, _) =>
        {
            // Hiding an older flyout can fire its Closed after a newer Show has already replaced
            // _open, so only clear it when it still points to this flyout.
            if (ReferenceEquals(_open, flyout)) _open = null;
        };
        _open = flyout;
        flyout.ShowAt(target);
    }

    /// <summary>Opens a panel for <paramref name="model"/> under <paramref name="target"/>; the
    /// panel asks its questions through <paramref name="confirm"/> and closes when the model asks.</summary>
    public static void ShowAt(Control target, TranscribePanelViewModel model, Func<string, string, Task<bool>> confirm)
    {
        model.Confirm = confirm;
        model.CloseRequested += () => _open?.Hide();
        new TranscribePanel { DataContext = model }.Show(target);
    }

    public TranscribePanel()
    {
        InitializeComponent();
    }

    // Select acts on the row itself (the model the row was for).
    private void ModelRowClicked(object? sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row it was templated for. Without a panel view
        // model or a row, the click does nothing.
        if (DataContext is TranscribePanelViewModel vm &&
            sender is Control { DataContext: TranscribeModelRow row })
            vm.SelectModelCommand.Execute(row);
    }
}
