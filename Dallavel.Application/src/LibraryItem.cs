/*
 * Describes one library recording with mostly init-only metadata, plus two mutable properties that
 * raise PropertyChanged for binding. Setting DurationSeconds announces DurationText, and
 * ChatSelected announces itself only on a real change.
 */
using System.ComponentModel;
using Dallavel.Core.Storage;

namespace Dallavel.Application;

/// <summary>
/// 音频库的一段录音。<see cref="ChatSelected"/> 由界面的选择器绑定；
/// 其余成员大多是构造时读取的元数据。
/// </summary>
public sealed record LibraryItem(string AudioPath, string Folder, string DisplayName,
                                 DateTimeOffset StartedAt, long AudioBytes,
                                 SidecarState SidecarState) : INotifyPropertyChanged
{
    /// <summary>用户自起的显示名，空时回落到自动生成的 <see cref="AutoTitle"/>。</summary>
    public string UserName { get; init; }

    /// <summary>自动生成的显示名。</summary>
    public string AutoTitle { get; init; }

    /// <summary>Whether the transcript holds notes; the library sidebar marks such rows.</summary>
    public bool HasNotes { get; init; }

    /// <summary>When the recording was made, the library's date for a row.</summary>
    public DateTimeOffset CreatedAt => StartedAt;

    /// <summary>
    /// 录音时长（秒），可随后在后台补上；设置时广播 <c>DurationText</c> 的变更。
    /// </summary>
    private double _durationSeconds;
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            _durationSeconds = value;
            // The event names DurationText, not DurationSeconds, and fires on every set, even when
            // the value is unchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationText)));
        }
    }

    /// <summary>界面上的选择状态，变化时广播。</summary>
    private bool _chatSelected;
    public bool ChatSelected
    {
        get => _chatSelected;
        set
        {
            // The equality guard stops repeated notifications when a binding writes back the same
            // value.
            if (_chatSelected == value) return;
            _chatSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChatSelected)));
        }
    }

    /// <summary>库里显示的标题：有用户自起名时用它，否则用自动生成的，都没有时用文件名。</summary>
    public static string TitleOf(string userName, string autoTitle, string audioPath)
        => string.IsNullOrWhiteSpace(userName)
            ? (string.IsNullOrWhiteSpace(autoTitle)
                ? Path.GetFileNameWithoutExtension(audioPath)
                : autoTitle.Trim())
            : userName.Trim();

    /// <summary>时长显示文本：00:03、1:42:05这样的格式。</summary>
    public string DurationText
    {
        get
        {
            // The negated comparison makes zero, negative values and NaN all return an empty
            // string.
            if (!(DurationSeconds > 0)) return "";
            var span = TimeSpan.FromSeconds(DurationSeconds);
            // Example: 102 seconds gives 01:42, while 6125 seconds reaches the hour format and
            // gives 1:42:05.
            return span.ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
