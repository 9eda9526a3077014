using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dallavel.Core.Logic;

/// What the LLM gets to read for AI summary: the transcript rendered the way it's shown, plus everything
/// the user wrote down. Pure and side-effect free — no files, no network.
public static class AnalysisPrompt
{
    /// One line of the transcript as the user sees it: time, who, text. `Speaker` is the resolved display
    /// name ("我", "Lin", "对方").
    public readonly record struct Line(string Time, string Speaker, string Text);

    /// The fixed instruction, in the full or the brief layout.
    public static string Minutes(string language, Detail detail = Detail.Full) =>
        detail switch
        {
            Detail.Full => FullMinutes(language),
            _ => BriefMinutes(language),
        };

    /// <summary>
    /// Joined with "\n" rather than the platform newline, so the prompt text is the same on every
    /// OS, and it has no trailing newline.
    /// </summary>
    private static string Text(params string[] lines) => string.Join("\n", lines);

    /// <summary>
    /// Only the exact string "en" picks English; any other value, including "EN" or null, gets the
    /// Chinese text.
    /// </summary>
    private static string FullMinutes(string language) => language == "en"
        ? Text(
            "Based on the meeting transcript, write detailed meeting minutes in English. Someone who was not in the meeting should be able to tell from them what was discussed, what was decided and why.",
            "The first line must be \"Title: \" followed by a title for the meeting of at most 8 words (the subject, no date, no quotes), then an empty line.",
            "Then these four sections, in this order:",
            "",
            "## Overview",
            "One paragraph of two or three sentences: who met, about what, what was done and what came out of it.",
            "",
            "## Action Items",
            "A Markdown table with the columns Item | Owner | Timestamp. Item is written as \"short action: what exactly has to be done (raised by NAME)\". Owner is a person's name as it appears in the transcript; use — when the owner can't be identified. Timestamp is the HH:mm:ss at the start of the transcript line where the item was raised (leave blank if unsure). If there are no action items, write the table with no rows.",
            "",
            "## Chapters",
            "A Markdown table with the columns Time | Chapter | Key point. Divide the meeting into 3 to 8 chapters in the order it went (fewer for a very short meeting). Time is the HH:mm:ss at the start of the transcript line where the chapter begins; Chapter is a heading of at most 8 words; Key point is one or two sentences on what this part covered and where it ended up.",
            "",
            "## Meeting Notes",
            "A nested Markdown list, three levels deep, each level indented by two spaces:",
            "- **Topic** — 2 to 5 of them, in the order of the meeting",
            "  - **Sub-topic** — 1 to 3 under each topic",
            "    - **Point label**: one full sentence with the substance. 2 or 3 under each sub-topic.",
            "Keep the numbers, names, conditions, steps and conclusions that were actually said — \"the endpoint starts at 10 Gbps and scales to 100 Gbps on its own\", not \"performance was discussed\". Write only what is in the transcript; do not add anything.",
            "Length: 150 to 450 words for the notes, nearer the top only for a long meeting. Fewer, exact points are better than many; never repeat a point to fill a list, and leave out chatter that led nowhere.",
            "",
            "No pleasantries, no closing remarks.")
        : Text(
            "请基于会议转写写一份详尽的中文会议纪要，让没参会的人只看纪要就知道讨论了什么、怎么定的、为什么这么定。",
            "第一行只写「标题：」加一个不超过 20 个字的会议标题（概括主题，不要日期，不要引号），然后空一行。",
            "接着依次输出下面四节：",
            "",
            "## 概述",
            "一段话，两到三句：谁、围绕什么事、做了什么、得出什么结论。",
            "",
            "## 待办事项",
            "Markdown 表格，列为：待办 | 负责人 | 时间戳。待办写成「动作短语：具体要做什么（来自 提出人）」；负责人写转写里出现的人名，无法识别则填 —；时间戳取该事项在转写中被提及时所在行开头的 HH:mm:ss（无法确定则留空）。没有待办就只写表头。",
            "",
            "## 章节",
            "Markdown 表格，列为：时间 | 章节 | 要点。按会议进程分成 3 到 8 个章节（很短的会议可以更少）；时间取该章节开始那一行开头的 HH:mm:ss；章节是不超过 15 个字的小标题；要点用一到两句话说明这一段谈了什么、谈到什么结果。",
            "",
            "## 会议纪要",
            "用 Markdown 嵌套列表写三层，每层缩进两个空格：",
            "- **议题**——2 到 5 个，按会议进程排列",
            "  - **子议题**——每个议题下 1 到 3 个",
            "    - **要点小标题**：用一句完整的话写清具体内容。每个子议题下 2 到 3 条。",
            "保留转写里实际说到的数字、名称、条件、步骤和结论——写「端点初始带宽 10 Gbps，可自动扩到 100 Gbps」，不要写「讨论了性能问题」。只写转写里有的内容，不要补充、不要编造。",
            "篇幅：会议纪要这一节 300 到 800 字，会议越长越接近上限。宁可少而准，不要为了凑条数重复，也不要记没有结果的闲聊。",
            "",
            "不要寒暄，不要总结语。");

    private static string BriefMinutes(string language) => language == "en"
        ? Text(
            "Based on the meeting transcript, write meeting minutes in concise English.",
            "The first line must be \"Title: \" followed by a title for the meeting of at most 8 words (the subject, no date, no quotes), then an empty line.",
            "Then four sections, in this order: ## Summary, ## Chapters, ## Key Decisions, ## Action Items.",
            "Summary: list each topic as its own numbered item (1. 2. 3. …), one line per topic — do NOT merge topics into one paragraph.",
            "Chapters: a Markdown table with the columns Time | Chapter | Key point. Divide the meeting into 3 to 8 chapters in the order it went (fewer for a very short meeting). Time is the HH:mm:ss at the start of the transcript line where the chapter begins; Chapter is a heading of at most 6 words; Key point is one sentence.",
            "Action Items: a Markdown table with the columns Item | Owner | Timestamp. Timestamp is the HH:mm:ss at the start of the transcript line where the item was raised (leave blank if unsure). Owner is a person's name as it appears in the transcript; use — when the owner can't be identified.",
            "No pleasantries.")
        : Text(
            "请基于会议转写用简洁中文输出会议纪要。",
            "第一行只写「标题：」加一个不超过 20 个字的会议标题（概括主题，不要日期，不要引号），然后空一行。",
            "接着依次输出四节：## 摘要、## 章节、## 关键决定、## 待办事项。",
            "摘要：把每个议题单独列为一条（用 1. 2. 3. 编号列表，一个议题一行），不要把多个议题合并成一大段。",
            "章节：用 Markdown 表格，列为：时间 | 章节 | 要点。按会议进程分成 3 到 8 个章节（很短的会议可以更少）；时间取该章节开始那一行开头的 HH:mm:ss；章节是不超过 12 个字的小标题；要点用一句话。",
            "待办事项：用 Markdown 表格，列为：待办 | 负责人 | 时间戳。时间戳取该事项在转写中被提及时所在行开头的 HH:mm:ss（无法确定则留空）；负责人写转写里出现的人名，无法识别则填 —。",
            "不要寒暄。");

    /// Summary's lengths: the full minutes or the shorter brief layout.
    public enum Detail { Full, Brief, Thorough = Full, Standard = Brief }

    /// Who said a transcript line: the microphone is the user, the other side is the remote parties,
    /// a numbered speaker on that side gets its number, and a side nobody named is just the bare label.
    /// `names` is keyed "mic", "system" and "system#N"; a blank one is a name nobody gave.
    public static string Speaker(bool isMic, string? speaker,
        IReadOnlyDictionary<string, string?> names, string language)
    {
        bool en = language == "en";
        if (isMic)
        {
            string? mine = Name("mic", names);
            // With "Lin" under "mic" this gives "Lin (me)" in English and "Lin（我）" with full-width
            // brackets otherwise; the speaker argument is never read for mic lines.
            return mine is null ? (en ? "Me" : "我") : (en ? $"{mine} (me)" : $"{mine}（我）");
        }
        string who = en ? "Remote" : "对方";
        // An unnumbered remote line uses the "system" name; a numbered one uses "system#N" and,
        // left unnamed, becomes e.g. "Remote·2". A named numbered speaker shows only the name,
        // without the number.
        return speaker is null
            ? Name("system", names) ?? who
            : Name($"system#{speaker}", names) ?? $"{who}·{speaker}";
    }

    /// The prompt plus the material: the user's notes first, then the transcript exactly as it reads on screen.
    public static string Material(IEnumerable<Line> lines, string notes, IEnumerable<string> attendees, string language)
    {
        bool en = language == "en";
        // Notes and attendees come before the transcript heading; a non-empty header ends in a
        // blank line, while an empty one leaves the heading first.
        StringBuilder material = new(Header(notes, attendees, language));
        // The labels named here match the ones Speaker produces, "Remote"/"Me" and 「对方」/「我」, so
        // change them together.
        material.Append(en
            ? "Meeting transcript (each line starts with [HH:mm:ss], then the speaker; \"Remote\" is the other side of the call, \"Me\" is the user):\n"
            : "会议转写（每行开头 [HH:mm:ss] 为时间戳，其后是说话人；「对方」是会议另一端的人，「我」是本人）：\n");
        // Lines are joined with "\n" and no trailing newline; with no lines the material ends
        // right after the heading.
        material.Append(string.Join("\n", lines.Select(line => Render(line, language))));
        return material.ToString();
    }

    /// One line of the material: a `[HH:mm:ss]` timestamp, then the speaker, then the line's own text.
    public static string Render(Line line, string language) =>
        $"[{line.Time}] {line.Speaker}{(language == "en" ? ": " : "：")}{line.Text}";

    /// What the user provided for this meeting, ahead of the transcript.
    public static string Header(string? notes, IEnumerable<string> attendees, string language)
    {
        bool en = language == "en";
        StringBuilder header = new();
        // Null notes count as empty; notes that are only whitespace add nothing to the header.
        string trimmedNotes = (notes ?? "").Trim();
        if (trimmedNotes.Length > 0)
            header.Append(en ? "My notes:\n" : "我的笔记：\n").Append(trimmedNotes).Append("\n\n");
        // Null attendees or null names count as empty; names blank after trimming are dropped,
        // while duplicates and order are kept.
        List<string> people = (attendees ?? Array.Empty<string>()).Select(name => MinutesText.TrimSpaces(name ?? "")).Where(name => name.Length > 0).ToList();
        if (people.Count > 0)
            header.Append(en
                ? "Attendees (from the calendar; use them to spell names, not as proof that someone spoke): " + string.Join(", ", people) + "\n\n"
                : "参会人（来自日历，用来写对人名，不代表每个人都发了言）：" + string.Join("、", people) + "\n\n");
        // Empty when there are neither notes nor attendees.
        return header.ToString();
    }

    /// The name behind one key, or null when there is none.
    private static string? Name(string key, IReadOnlyDictionary<string, string?> names)
    {
        // A null dictionary, a missing key and a null value all mean no name, so callers fall back
        // to the default label.
        if (names is null || !names.TryGetValue(key, out string? name) || name is null)
            return null;
        string trimmed = MinutesText.TrimSpaces(name);
        // A name that is blank after trimming is treated like one nobody gave.
        return trimmed.Length == 0 ? null : trimmed;
    }
}
