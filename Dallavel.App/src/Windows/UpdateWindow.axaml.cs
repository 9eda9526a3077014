/*
 * Avalonia window that hides itself instead of closing on an ordinary window close, so the same
 * instance can be shown again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Controls;

namespace Dallavel.App.Windows;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            // Cancelling keeps the window alive; other close reasons, such as application
            // shutdown, skip this branch and close it normally.
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }
}
