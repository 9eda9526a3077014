namespace Dallavel.Core.Logic;

/// <summary>The look of the tray icon.</summary>
public enum MenuBarIconStyle { Fennec, Waveform, Note }

public static class MenuBarIconStyles
{
    /// <summary>In picker order; the first is the default.</summary>
    public static readonly IReadOnlyList<MenuBarIconStyle> All =
        [MenuBarIconStyle.Fennec, MenuBarIconStyle.Waveform, MenuBarIconStyle.Note];

    /// <summary>The stored setting's style; an unknown or missing value gives the default.</summary>
    public static MenuBarIconStyle Resolve(string? stored) =>
        All.FirstOrDefault(style => StorageValue(style) == stored, All[0]);

    /// <summary>The value kept in settings.</summary>
    public static string StorageValue(MenuBarIconStyle style) => style switch
    {
        MenuBarIconStyle.Waveform => "waveform",
        MenuBarIconStyle.Note => "note",
        _ => "fennec",
    };

    public static (string zh, string en) Title(MenuBarIconStyle style) => style switch
    {
        MenuBarIconStyle.Waveform => ("声波", "Waveform"),
        MenuBarIconStyle.Note => ("音符", "Note"),
        _ => ("耳廓狐", "Fennec"),
    };
}
