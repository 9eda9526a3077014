using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallavel.Application;

namespace Dallavel.App.ViewModels;

/// <summary>
/// 「行动项」界面的一行 — 可以是组表头, 也可以是一条行动项。
/// </summary>
public partial class ActionListRow : ObservableObject
{
    private readonly Action<ActionListRow, bool>? _toggled;

    /// <summary>
    /// 建一行; <paramref name="toggled"/> 在 <c>Done</c> 改变时被调用。
    /// </summary>
    /// <param name="done">初始是否已完成。</param>
    public ActionListRow(string id, bool done = false, Action<ActionListRow, bool>? toggled = null)
    {
        Id         = id;
        // This sets the backing field, not Done, so the initial value does not fire the toggled
        // callback. Only later changes report.
        _done      = done;
        _toggled   = toggled;
    }

    /// <summary>这一行的 id。</summary>
    public string Id { get; }

    /// <summary>组表头: 大标题(<see cref="Title"/>) + 右侧计数(<see cref="Trailing"/>)。</summary>
    public bool IsHeader { get; init; }

    /// <summary>只有行动项行带 <see cref="Item"/>。</summary>
    public bool IsItem => Item is not null;

    /// <summary>可折叠组的表头。</summary>
    public bool IsFold { get; init; }

    /// <summary>折叠组当前是否是展开的 — 决定 <see cref="Chevron"/> 的朝向。</summary>
    public bool Expanded { get; init; }

    /// <summary>
    /// This is null on header rows, and IsItem follows from it.
    /// </summary>
    public MeetingAction? Item { get; init; }

    /// <summary>是否已完成。</summary>
    [ObservableProperty]
    private bool _done;

    /// <summary>
    /// This runs on every later change, including from the bound checkbox. The generated setter
    /// skips assigning an equal value, so there is no repeat call.
    /// </summary>
    partial void OnDoneChanged(bool value) => _toggled?.Invoke(this, value);

    /// <summary>折叠组的两态箭头: 收起右指 / 展开下指。</summary>
    public Geometry Chevron => Geometry.Parse(Expanded ? "M2,4 L6,8 L10,4" : "M4,2 L8,6 L4,10");

    /// <summary>正文。</summary>
    public string Title { get; init; } = "";

    /// <summary>副标。</summary>
    public string Detail { get; init; } = "";

    /// <summary>右侧小字 — 如日期或计数。</summary>
    public string Trailing { get; init; } = "";

    /// <summary>右侧状态字。</summary>
    public string StateText { get; init; } = "";

    public IBrush StateBrush { get; init; } = Brushes.Gray;
}
