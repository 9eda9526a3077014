/*
 * Plain JSON-serializable models for a conversation and its messages. Both get a new GUID on
 * construction and collect unknown JSON properties in Extra, so fields written by other code
 * survive a load and save round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dallavel.Core.Logic;

namespace Dallavel.Application;

// 全局 AI 会话：保存消息和对话绑定的录音范围。
public sealed class MeetingMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Role { get; set; } = "user";
    public string Text { get; set; } = "";
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class MeetingConversation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    /// <summary>
    /// Computed and skipped by serialization; an empty Title shows a localized default instead.
    /// </summary>
    [JsonIgnore] public string DisplayTitle => Title.Length > 0 ? Title : Bilingual.Pick("新对话", "New conversation");
    public string Scope { get; set; } = "当前";
    // 绑定在对话上的已选录音名
    public List<string> SelectedRecordingNames { get; set; } = [];
    public string? CurrentRecordingName { get; set; }
    public string? FolderName { get; set; }
    public List<MeetingMessage> Messages { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Both timestamps start at construction time in UTC; deserialization overwrites them with
    /// stored values when those are present.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
