using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Dallavel.Core.Logic;

namespace Dallavel.App.Tray;

/// <summary>
/// The tray icon, drawn in code: the chosen style's shape, in the taskbar's contrasting colour when
/// idle, red while recording and orange while transcribing alongside the recording.
/// </summary>
static class TrayIconArt
{
    public enum State { Idle, Recording, Transcribing }

    /// <summary>Without the recording badge the icon stays the idle one.</summary>
    public static State StateFor(bool badge, bool recording, bool transcribing) =>
        !badge || !recording ? State.Idle : transcribing ? State.Transcribing : State.Recording;

    /// <summary>A name such as "waveform-recording-light"; equal names draw the same icon.</summary>
    public static string AssetFor(MenuBarIconStyle style, State state, bool taskbarIsLight) =>
        $"{MenuBarIconStyles.StorageValue(style)}-{state.ToString().ToLowerInvariant()}-{(taskbarIsLight ? "light" : "dark")}";

    public static bool TaskbarIsLight()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "SystemUsesLightTheme", 0) is 1;
        return Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Light;
    }

    public static WindowIcon Load(string asset)
    {
        var parts = asset.Split('-');
        uint colour = parts[1] switch
        {
            "recording" => 0xFFE5484Du,
            "transcribing" => 0xFFF59E0Bu,
            _ => parts[2] == "light" ? 0xFF1E1E24u : 0xFFF2F2F2u,
        };
        return new WindowIcon(Paint((x, y) => Inside(parts[0], x, y) ? colour : 0u));
    }

    /// <summary>A 32×32 icon bitmap whose every pixel (premultiplied BGRA) comes from <paramref name="pixel"/>.</summary>
    public static WriteableBitmap Paint(Func<int, int, uint> pixel)
    {
        const int size = 32;
        var bitmap = new WriteableBitmap(new PixelSize(size, size), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        using (var framebuffer = bitmap.Lock())
        unsafe
        {
            var pixels = (uint*)framebuffer.Address;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    // RowBytes / 4 converts the byte stride to a pixel stride, since each pixel is
                    // four bytes; with a 128-byte stride, row 1 starts at index 32.
                    pixels[y * framebuffer.RowBytes / 4 + x] = pixel(x, y);
        }
        return bitmap;
    }

    // The shapes: a dot (fennec), five bars (waveform), a note head with its stem (note).
    static bool Inside(string style, int x, int y) => style switch
    {
        "waveform" => x % 6 is >= 2 and < 5 && Math.Abs(y - 16) < new[] { 5, 10, 14, 10, 5 }[Math.Min(x / 6, 4)] && x < 30,
        "note" => (x - 12) * (x - 12) + (y - 23) * (y - 23) < 30 || (x is >= 16 and < 19 && y is >= 4 and < 23),
        _ => (x - 16) * (x - 16) + (y - 16) * (y - 16) < 100,
    };
}
