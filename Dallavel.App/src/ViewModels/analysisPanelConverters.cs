using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Dallavel.App.Platform;

namespace Dallavel.App.ViewModels;

/// <summary>
/// The rail colour for a turn, which is what tells the two voices apart: microphone is the user and
/// speaks warmly, system audio is everyone else and cool. Taken from the theme resources, so the two
/// voices stay apart in both themes.
/// </summary>
public sealed class ChannelBrushConverter : IValueConverter
{
    /// <summary>
    /// It holds no state, so one shared instance serves every binding.
    /// </summary>
    public static readonly ChannelBrushConverter Instance = new();

    // Only used when the theme resources can not be reached.
    private static readonly SolidColorBrush Mic = new(Color.Parse("#4CC38A"));
    private static readonly SolidColorBrush System = new(Color.Parse("#4A9EE8"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The lookup uses the current theme variant, so the brush follows a theme switch. The
        // fixed brushes are used only when there is no application, no such resource, or the
        // resource is not a brush.
        if (Avalonia.Application.Current is { } app
            && app.TryGetResource(value is true ? "PawChannelMicBrush" : "PawChannelSystemBrush", app.ActualThemeVariant, out var brush)
            && brush is IBrush found)
        {
            return found;
        }
        // Anything other than boolean true, null included, is drawn as system audio.
        return value is true ? Mic : System;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Who a chat message is from: the user, or Veldalio.</summary>
public sealed class ChatRoleConverter : IValueConverter
{
    public static readonly ChatRoleConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value as string == "user" ? LocalizationService.T("我", "Me") : LocalizationService.T("Veldalio", "Veldalio");

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
