/*
 * Builds the window from its markup and routes the copy click to the bound history view model's
 * markdown copy.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Diagnostics = System.Diagnostics;
using Avalonia.Interactivity;
using Dallavel.App.ViewModels;

namespace Dallavel.App.Windows;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
    }

    private void OnCopyMarkdown(object? sender, RoutedEventArgs e)
    {
        // Ignored when no such view model is bound; the copy task is discarded rather than
        // awaited.
        if (DataContext is HistoryViewModel vm)
            _ = vm.CopyMarkdownAsync();
    }
}
