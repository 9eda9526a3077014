using Avalonia;
using Avalonia.Styling;

namespace Dallavel.App.Platform;

/// <summary>
/// Resolves the configured appearance ("system" / "light" / "dark") into the
/// app's requested Avalonia theme variant.
/// </summary>
static class AppearanceManager
{
    public static void Apply(string appearance)
    {
        // Does nothing while no Application exists.
        if (Avalonia.Application.Current is not { } app) return;
        // Only exact lowercase "light" and "dark" pick a variant; anything else, null included,
        // follows the system.
        app.RequestedThemeVariant = appearance switch
        {
            "light" => Avalonia.Styling.ThemeVariant.Light,
            "dark"  => Avalonia.Styling.ThemeVariant.Dark,
            _       => Avalonia.Styling.ThemeVariant.Default,
        };
    }
}
