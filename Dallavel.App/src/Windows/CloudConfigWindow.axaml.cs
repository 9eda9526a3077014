/*
 * Turns a window-initiated close into a hide, so the same window instance stays alive and can be
 * shown again.
 */
using Avalonia.Controls;

namespace Dallavel.App.Windows;

public partial class CloudConfigWindow : Window
{
    public CloudConfigWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Any other close reason is not cancelled, so the window really closes.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
