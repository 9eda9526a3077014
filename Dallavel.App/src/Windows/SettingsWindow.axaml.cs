using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dallavel.App.Windows;

/// <summary>
/// Settings window code-behind.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // Builds the controls from the markup file; they don't exist before this call.
        InitializeComponent();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closes from the window itself only hide it, so the next ShowSettings can show it again.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }
}
