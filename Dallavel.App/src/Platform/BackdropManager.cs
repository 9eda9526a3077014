using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Dallavel.App.Platform;

/// <summary>
/// Windows 11 Mica/Acrylic transparency level hint for registered windows,
/// by backdrop mode ("mica" by default).
/// </summary>
static class BackdropManager
{
    private sealed record Entry(Window Window, byte GlassOpacity);
    private static readonly List<Entry> Registered = new();
    /// <summary>
    /// Any value other than "acrylic" or "solid" behaves as mica.
    /// </summary>
    private static string _mode = "mica";

    public static Action<string>? Log { get; set; }

    /// <summary>
    /// glassOpacity is the tint's alpha while glass is active: 222 of 255, about 87% opaque.
    /// </summary>
    public static void Register(Window window, byte glassOpacity = 222)
    {
        var entry = new Entry(window, glassOpacity);
        Registered.Add(entry);
        window.ActualThemeVariantChanged += (_, _) => ApplyBackground(entry);
        // ActualTransparencyLevelProperty lives on TopLevel, not Window
        window.PropertyChanged += (_, e) =>
        {
            // The actual level can differ from the hint and change after it is set, so the alpha
            // is recomputed.
            if (e.Property == TopLevel.ActualTransparencyLevelProperty)
                ApplyBackground(entry);
        };
        Apply(entry);
    }

    public static void SetMode(string mode)
    {
        // Re-applies to every window registered so far; later registrations read the current mode.
        _mode = mode;
        foreach (var e in Registered) Apply(e);
    }

    private static void Apply(Entry e)
    {
        var w = e.Window;
        // Ordered preference: the first level the platform supports is used, with None as the last
        // resort.
        w.TransparencyLevelHint = _mode switch
        {
            "acrylic" => new[]
            {
                WindowTransparencyLevel.AcrylicBlur,
                WindowTransparencyLevel.Mica,
                WindowTransparencyLevel.None,
            },
            "solid" => new[] { WindowTransparencyLevel.None },
            _ => new[]
            {
                WindowTransparencyLevel.Mica,
                WindowTransparencyLevel.AcrylicBlur,
                WindowTransparencyLevel.None,
            },
        };
        ApplyBackground(e);
    }

    /// <summary>
    /// With a transparency level hint the window normally draws no opaque
    /// background of its own: its content sits over the bare wallpaper.
    /// </summary>
    private static void ApplyBackground(Entry e)
    {
        var w = e.Window;
        var actual = w.ActualTransparencyLevel;
        // Only where Windows genuinely composits behind the window.
        var glass = actual == WindowTransparencyLevel.Mica
            || actual == WindowTransparencyLevel.AcrylicBlur;
        Log?.Invoke($"{w.GetType().Name}: mode={_mode} actual={actual} glass={glass}");

        var tint = w.ActualThemeVariant == ThemeVariant.Dark
            ? Color.Parse("#1F1F26")   // PawBackgroundBrush (dark)
            : Color.Parse("#F6F7FB");  // PawBackgroundBrush (light)
        // Opaque unless glass is composited, so plain transparency never exposes the wallpaper;
        // dark glass at 222 gives #DE1F1F26.
        var alpha = glass ? e.GlassOpacity : (byte)255;
        w.Background = new SolidColorBrush(
            Color.FromArgb(alpha, tint.R, tint.G, tint.B));
    }
}
