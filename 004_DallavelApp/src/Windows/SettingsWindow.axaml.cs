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
}
