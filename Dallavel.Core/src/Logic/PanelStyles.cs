namespace Dallavel.Core.Logic;

/// <summary>The look of the panel behind the tray icon.</summary>
public enum PanelStyle { Tiles, Classic, Console }

public static class PanelStyles
{
    /// <summary>In picker order; the first is the default.</summary>
    public static readonly IReadOnlyList<PanelStyle> All =
        [PanelStyle.Tiles, PanelStyle.Classic, PanelStyle.Console];

    /// <summary>The stored setting's style; an unknown or missing value gives the default.</summary>
    public static PanelStyle Resolve(string? stored) =>
        All.FirstOrDefault(style => StorageValue(style) == stored, All[0]);

    /// <summary>The value kept in settings.</summary>
    public static string StorageValue(PanelStyle style) => style switch
    {
        PanelStyle.Classic => "classic",
        PanelStyle.Console => "console",
        _ => "tiles",
    };

    public static (string zh, string en) Title(PanelStyle style) => style switch
    {
        PanelStyle.Classic => ("经典", "Classic"),
        PanelStyle.Console => ("控制台", "Console"),
        _ => ("卡片", "Tiles"),
    };
}
