using Avalonia.Controls;

namespace Dallavel.App.Windows;

/// <summary>
/// The recording captions window: elapsed time, live captions with the lines still being heard,
/// pause and stop. Reused, so a close from the window only hides it.
/// </summary>
public partial class RecordingHud : Window
{
    public RecordingHud()
    {
        InitializeComponent();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }
}
