using System;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallavel.Application;

namespace Dallavel.App.ViewModels;

/// <summary>
/// One row of the expandable library tree: a folder, a date group inside one, a recording, or a
/// waiting upload.
///
/// Every visual attribute is a plain property, so a template needs no per-row computation.
/// </summary>
public partial class LibraryTreeRow : ObservableObject
{
    public const double LevelIndent = 14;
    private const double GlyphSlot = 26;
    private const double TextSlot = 29;

    public string Key { get; }
    /// <summary>
    /// The folder this row belongs to: <c>__all__</c> for the everything row, or <c>project:</c>
    /// followed by a path for a project folder.
    /// </summary>
    public string FolderKey { get; set; }
    public bool IsFolder { get; }
    public bool IsDate { get; }
    public bool IsPlaceholder { get; }
    public bool IsRecording => !IsFolder && !IsDate && !IsPlaceholder;
    /// <summary>
    /// This reads FolderKey, so every row filed under __all__ counts, not only the folder row
    /// itself.
    /// </summary>
    public bool IsAll => FolderKey == "__all__";

    /// <summary>Whether this row is a project folder.</summary>
    public bool IsProject => IsFolder && FolderKey.StartsWith("project:", StringComparison.Ordinal);

    /// <summary>The project path a folder row stands for, or null for any other row.</summary>
    public string? ProjectPath => FolderKey.StartsWith("project:", StringComparison.Ordinal)
        ? FolderKey["project:".Length..]
        : null;

    /// <summary>Only folders fold — the everything row is a mode, not a folder you fold.</summary>
    public bool CanExpand => IsFolder && !IsAll;

    /// <summary>
    /// IsProject rests only on constructor values, so the icon never changes and needs no
    /// notification. Each read parses a new geometry.
    /// </summary>
    public Geometry FolderIcon => Geometry.Parse(IsProject
        ? "M2,5 H9 L12,8 H22 V21 H2 Z"
        : "M4,4 H20 L23,17 V21 H1 V17 Z M1,17 H8 L10,20 H14 L16,17 H23");

    public Geometry Chevron => Geometry.Parse(IsExpanded ? "M2,4 L6,8 L10,4" : "M4,2 L8,6 L4,10");

    /// <summary>Count of what a folder holds, blank when it is zero.</summary>
    public string CountText => Count > 0 ? Count.ToString() : "";

    /// <summary>Folders indent by their depth alone.</summary>
    public Thickness FolderIndent => new(Depth * LevelIndent, 0, 0, 0);
    /// <summary>Recordings and placeholders sit past the folder glyph.</summary>
    public Thickness RowIndent => new(GlyphSlot + Depth * LevelIndent, 3, 7, 3);
    public Thickness PlaceholderIndent => new(GlyphSlot + Depth * LevelIndent, 2, 7, 5);
    /// <summary>
    /// At depth 2 this is 29 + 2 × 14 = 57 on the left. RowIndent at the same depth is 26 + 28 =
    /// 54.
    /// </summary>
    public Thickness DateIndent => new(TextSlot + Depth * LevelIndent, 6, 0, 2);

    /// <summary>The chosen row's title is set in semibold.</summary>
    public FontWeight TitleWeight => IsChosen ? FontWeight.SemiBold : FontWeight.Normal;

    /// <summary>The row's own colour, kept light by opacity, behind the chosen row.</summary>
    public IBrush ChosenWash => Color is ISolidColorBrush brush
        ? new SolidColorBrush(brush.Color, 0.16)
        : new SolidColorBrush(Colors.Gray, 0.16);

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isExpanded;
    /// <summary>
    /// A brush that is not a solid colour gives a grey wash behind the chosen row.
    /// </summary>
    [ObservableProperty] private IBrush _color = Brushes.Gray;
    [ObservableProperty] private LibraryItem? _recording;
    /// <summary>Whether something being dragged is over this row.</summary>
    [ObservableProperty] private bool _isDropTarget;
    /// <summary>Nesting level: zero at the root, one under a first-level row, and so on.</summary>
    [ObservableProperty] private int _depth;
    [ObservableProperty] private bool _isChosen;

    /// <summary>
    /// Key, FolderKey and the kind flags are fixed here, so IsRecording, IsAll, IsProject and
    /// CanExpand never change.
    /// </summary>
    public LibraryTreeRow(string key, string folderKey, bool folder = false, bool date = false, bool placeholder = false) =>
        (Key, FolderKey, IsFolder, IsDate, IsPlaceholder) = (key, folderKey, folder, date, placeholder);

    /// <summary>
    /// Computed properties raise nothing on their own. Each source property raises the ones built
    /// from it here, so a new computed property needs a line below.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(CountText));
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(Chevron));
    partial void OnColorChanged(IBrush value) => OnPropertyChanged(nameof(ChosenWash));
    /// <summary>
    /// All four indents read Depth, so all four must be raised.
    /// </summary>
    partial void OnDepthChanged(int value)
    {
        OnPropertyChanged(nameof(FolderIndent));
        OnPropertyChanged(nameof(RowIndent));
        OnPropertyChanged(nameof(PlaceholderIndent));
        OnPropertyChanged(nameof(DateIndent));
    }

    partial void OnIsChosenChanged(bool value) => OnPropertyChanged(nameof(TitleWeight));

    /// <summary>What the row stands for beyond the folder/date/recording flags, such as a chat entry.</summary>
    public LibraryRowKind Kind { get; set; }

    [ObservableProperty] private string? _secondaryText;
    [ObservableProperty] private string? _badgeText;
    [ObservableProperty] private string? _noteTip;

    /// <summary>The recording this row shows; the same value as <see cref="Recording"/>.</summary>
    public LibraryItem? Item
    {
        get => Recording;
        set => Recording = value;
    }

    /// <summary>Called by the sidebar builder with the day it lists against; no row text reads it.</summary>
    public void RelativeTo(DateTime today)
    {
    }
}

/// <summary>The kinds of sidebar row beyond folders and recordings.</summary>
public enum LibraryRowKind
{
    Folder,
    Recording,
    ChatsCategory,
    ProjectChatAction,
}
