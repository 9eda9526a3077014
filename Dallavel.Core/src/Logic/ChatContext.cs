using System.Collections.Generic;
using System.Text;

namespace Dallavel.Core.Logic;

/// What Ask AI can be given to talk about, one recording's worth.
public sealed record ChatMaterial(string Heading)
{
    /// The note that was kept beside it.
    public string Notes { get; init; } = "";

    /// A hosted service's summary, the text itself rather than where it happens to be saved.
    public string CloudSummary { get; init; } = "";

    /// The locally produced summary.
    public string LocalSummary { get; init; } = "";

    /// The transcript, one finished line per element.
    public IReadOnlyList<string> Lines { get; init; } = [];

    /// <summary>
    /// Heading is not counted, so a material that carries only a heading is skipped entirely.
    /// </summary>
    public bool IsEmpty =>
        Notes.Length == 0
        && CloudSummary.Length == 0
        && LocalSummary.Length == 0
        && Lines.Count == 0;
}

/// The material text of question answering: what gets written and the order of it.
///
/// JSON and file IO belong to the caller; what comes out here is
/// what gets sent, and what the tests look at.
public static class ChatContext
{
    /// What the model is told when there is no material at all.
    ///
    /// It tells the model not to invent meeting content when asked to answer without any.
    public const string NoMaterialPrompt =
        "你是会议助手。当前所选范围内还没有转写、纪要或笔记，所以没有会议资料可以引用。"
        + "请直接回答用户的问题。如果问题需要会议内容才能回答，说明需要先转写录音，不要编造会议内容。";

    /// Flattens the material into one string, checking the budget before every line.
    ///
    /// The flag says whether the text was cut short.
    public static (string Text, bool Truncated) Render(IEnumerable<ChatMaterial> materials, int limit)
    {
        // Every block, the first included, starts with a newline before its heading.
        var output = new StringBuilder();
        foreach (var material in materials)
        {
            if (material.IsEmpty)
            {
                continue;
            }

            // The budget is checked only after text is appended, so the result can overrun `limit`
            // by the last piece. For example, with a limit of 100 and 90 written, a 30-character
            // line returns 120 characters, flagged truncated.
            output.Append("\n【录音 ").Append(material.Heading).Append("】\n");
            if (material.Notes.Length > 0)
            {
                output.Append("笔记：").Append(material.Notes).Append('\n');
            }

            if (material.CloudSummary.Length > 0)
            {
                output.Append("纪要：").Append(material.CloudSummary).Append('\n');
            }

            if (material.LocalSummary.Length > 0)
            {
                output.Append("本地纪要：").Append(material.LocalSummary).Append('\n');
            }

            // The header block goes in whole before this check. If the summaries alone exceed the
            // limit, no transcript lines of this material are written.
            if (output.Length > limit)
            {
                // A cut also drops every material after this one.
                return (output.ToString(), true);
            }

            foreach (var line in material.Lines)
            {
                output.Append(line).Append('\n');
                if (output.Length > limit)
                {
                    return (output.ToString(), true);
                }
            }
        }

        // Lengths are UTF-16 units. When every material is empty the text is empty and not
        // truncated.
        return (output.ToString(), false);
    }
}
