/*
 * Hides the license window instead of closing it, so the same instance stays around. Escape hides
 * it only when the view model is not busy, the view model's Completed event hides it, and a user
 * close is turned into a hide.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Windows;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            if (DataContext is LicenseViewModel { Busy: false })
            {
                Hide();
                e.Handled = true;
            }
        };
    }

    private LicenseViewModel? _subscribed;

    // Done in the view model hides the window; only the current view model's event is followed.
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooking the previous view model keeps it from hiding this window after a swap.
        if (_subscribed != null) _subscribed.Completed -= Hide;
        _subscribed = DataContext as LicenseViewModel;
        if (_subscribed != null) _subscribed.Completed += Hide;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only a user close request is cancelled. Other close reasons, such as application
        // shutdown, still close the window.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }
}
