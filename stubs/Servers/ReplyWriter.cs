// Stand-in of the language model behind the chat/minutes server: the reply is computed from the
// messages received, never a fixed text. Minutes: the title line and the "## " sections the
// instruction asks for, filled from the "[HH:mm:ss] Speaker: text" transcript lines (or from partial
// minutes when asked to merge): overview from the first/last lines, action items from lines with
// commitment words, chapters at the times present in the lines, title from the most frequent words.
// Chat: the context passages matching the question's words, each cited as 〔name @HH:mm:ss〕.
using System.Text;
using System.Text.RegularExpressions;

namespace Dallavel.Stubs.Servers;

public static class ReplyWriter
{
    public sealed record Message(string Role, string Content);

    private sealed record Line(string Time, string Speaker, string Text);

    private sealed record Chapter(string Time, string Title, string Gist);

    private sealed class Digest
    {
        public string Title = "";
        public string Overview = "";
        public List<string> ActionRows = [];
        public List<Chapter> Chapters = [];
        public List<string> Decisions = [];
        public List<string> Notes = [];
        public List<string> Summary = [];
    }

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","and","for","that","this","with","you","your","are","was","were","will","would","have","has","had","not",
        "but","all","any","can","could","should","shall","may","might","must","our","out","its","it's","let's","lets","i'll",
        "we'll","we're","i'm","they","them","their","there","then","than","what","when","where","which","who","whom","why",
        "how","into","from","about","over","under","also","just","very","some","more","most","such","only","own","same",
        "too","each","other","one","two","three","yes","yeah","okay","well","like","need","needs","get","got","going",
        "make","sure","been","being","did","does","doing","done","him","her","his","hers","she","he","we","us","me","my",
        "mine","ours","who's","that's","don't","can't","won't","isn't","aren't","these","those","both","because","again",
        "here","now","off","once","after","before","up","down","on","in","of","to","is","it","a","an","as","at","by","or",
        "so","if","no","do","be","am","i","ok","think","know","want","see","say","said","really","thing","things","let",
    };

    private const string CjkStops = "的了是在我你他她它们这那就也都和与及或而有要会着过吗呢吧啊个一不没很还把被给对说到去来上下中里后前";

    private static readonly Regex ActionWords = new(
        @"\b(will|need|needs|must|should|let's|going to|todo|to-do|follow up|follow-up|send|prepare|schedule|make sure|deadline|by (monday|tuesday|wednesday|thursday|friday|tomorrow|next week))\b|需要|负责|安排|跟进|准备|确认|完成|提交|下周|明天|记得|请",
        RegexOptions.IgnoreCase);

    private static readonly Regex DecisionWords = new(
        @"\b(agree|agreed|decide|decided|decision|approve|approved|settled|confirmed|go with|final)\b|决定|确定|同意|通过|定了|敲定|批准",
        RegexOptions.IgnoreCase);

    private static readonly Regex TranscriptLine = new(@"^\[(\d{1,2}:\d{2}:\d{2})\]\s*(.+?)(?:: |：)(.*)$");

    /// <summary>The assistant's answer to this conversation.</summary>
    public static string Reply(IReadOnlyList<Message> messages)
    {
        var system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content));
        // Only the system messages and the last user message are read. Earlier user turns and all
        // assistant replies are ignored, whereas a chat model answers from the whole conversation.
        var user = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        var single = Regex.Match(user, @"single word:\s*([\p{L}\p{N}]+)", RegexOptions.IgnoreCase);
        if (single.Success && system.Length == 0) return single.Groups[1].Value;
        // The kind of reply is picked by fixed substrings of the system text, so a prompt worded
        // another way falls through to a different branch. A language model follows its
        // instructions however they are phrased.
        if (system.Contains('〔') || system.Contains("会议助手")) return Chat(system, user);
        if (system.Contains("##")) return Minutes(system, user);
        if (system.Contains("\"Title: \"") || system.Contains("「标题：」")) return Headline(system, user);
        if (system.Contains("改写") || system.Contains("rewrite", StringComparison.OrdinalIgnoreCase)) return Rewrite(system, user);
        // A prompt that matches none of the branches gets back a word count and its most frequent
        // terms, not an answer to what it asks.
        return Plain(user);
    }

    // ── words ──

    private static bool HasCjk(string text) => text.Any(c => c is >= '\u4e00' and <= '\u9fff');

    private static string FirstLine(string text) => text.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? "";

    private static IEnumerable<string> Terms(string text)
    {
        foreach (Match match in Regex.Matches(text, @"[A-Za-z][A-Za-z'\-]+|[\u4e00-\u9fff]+"))
        {
            var word = match.Value;
            if (word[0] < 128)
            {
                var lower = word.ToLowerInvariant().Trim('\'', '-');
                if (lower.Length >= 3 && !StopWords.Contains(lower)) yield return lower;
                continue;
            }
            for (var i = 0; i + 1 < word.Length; i++)
            {
                var pair = word.Substring(i, 2);
                if (!pair.Any(c => CjkStops.Contains(c))) yield return pair;
            }
        }
    }

    /// <summary>Most frequent terms, ties broken by first appearance.</summary>
    private static List<string> Top(IEnumerable<string> texts, int count)
    {
        var chosen = new List<string>();
        foreach (var term in texts.SelectMany(Terms).Select((term, index) => (term, index)).GroupBy(x => x.term)
                     .OrderByDescending(g => g.Count()).ThenBy(g => g.First().index).Select(g => g.Key))
        {
            if (chosen.Count == count) break;
            // Overlapping CJK pairs ("发布", "布计") are one word read twice: keep the first.
            if (HasCjk(term) && chosen.Any(c => HasCjk(c) && c.Intersect(term).Any())) continue;
            chosen.Add(term);
        }
        return chosen;
    }

    private static string Capital(string word) => word.Length > 0 && word[0] < 128 ? char.ToUpperInvariant(word[0]) + word[1..] : word;

    private static string TitleOf(IEnumerable<string> texts, bool en, int count, string fallback)
    {
        var top = Top(texts, count);
        if (top.Count == 0) return Short(fallback, 4);
        return en ? string.Join(" ", top.Select(Capital)) : string.Join("、", top);
    }

    /// <summary>The first words (or CJK characters) of a text.</summary>
    private static string Short(string text, int words)
    {
        text = text.Trim();
        if (HasCjk(text)) return text.Length <= words * 2 ? text : text[..(words * 2)] + "…";
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= words ? text : string.Join(" ", parts.Take(words)) + "…";
    }

    private static string Quote(string text) => Short(text, 16).TrimEnd('.', '。', '!', '?', '！', '？');

    private static string Cell(string text) => text.Replace("|", "/").Replace("\n", " ").Trim();

    /// <summary>The non-empty cells of a table row, joined.</summary>
    private static string Joined(string[] cells, string separator = " — ") => string.Join(separator, cells.Where(x => x.Length > 0));

    private static void TableHeader(StringBuilder output, string[] columns) =>
        output.Append("| ").Append(string.Join(" | ", columns)).Append(" |\n|").Append(string.Concat(columns.Select(_ => "---|"))).Append('\n');

    private static List<string> SummaryOf(List<Chapter> chapters, bool en) =>
        chapters.Select(c => en ? $"{c.Title} ({c.Time}): {c.Gist}" : $"{c.Title}（{c.Time}）：{c.Gist}").ToList();

    private static string FirstSentence(string text)
    {
        var match = Regex.Match(text.Trim(), @"^.+?[.!?。！？](\s|$)");
        return match.Success ? match.Value.Trim() : text.Trim();
    }

    // ── minutes ──

    private enum Kind { Overview, Actions, Chapters, Decisions, Summary, Notes }

    private static Kind KindOf(string heading)
    {
        var h = heading.ToLowerInvariant();
        if (h.Contains("overview") || h.Contains("概述")) return Kind.Overview;
        if (h.Contains("action") || h.Contains("待办")) return Kind.Actions;
        if (h.Contains("chapter") || h.Contains("章节")) return Kind.Chapters;
        if (h.Contains("decision") || h.Contains("决定")) return Kind.Decisions;
        if (h.Contains("summary") || h.Contains("摘要")) return Kind.Summary;
        return Kind.Notes;
    }

    private static string Minutes(string system, string user)
    {
        var en = !HasCjk(FirstLine(system));
        var wantTitle = (system.Contains("\"Title: \"") || system.Contains("「标题：」"))
                        && !system.Contains("Leave out the title line") && !system.Contains("不要写标题行");
        var headings = Regex.Matches(system, @"##\s*([^,，、。.\n]+)").Select(m => m.Groups[1].Value.Trim())
            .Where(h => h.Length > 0).Distinct().ToList();
        var capMatch = Regex.Match(system, @"1 to (\d+) chapters|章节只分 1 到 (\d+) 个");
        int? cap = capMatch.Success ? int.Parse(capMatch.Groups[1].Success ? capMatch.Groups[1].Value : capMatch.Groups[2].Value) : null;
        var specs = Regex.Matches(system, @"(?:columns |列为：)([^\n.。；;]+?\|[^\n.。；;]+)").Select(m => m.Groups[1].Value.Split('|').Select(c => c.Trim()).ToArray()).ToList();
        var actionColumns = specs.FirstOrDefault(s => s.Any(c => c.Contains("Owner") || c.Contains("负责"))) ?? (en ? ["Item", "Owner", "Timestamp"] : ["待办", "负责人", "时间戳"]);
        var chapterColumns = specs.FirstOrDefault(s => s.Any(c => c.Contains("Chapter") || c.Contains("章节"))) ?? (en ? ["Time", "Chapter", "Key point"] : ["时间", "章节", "要点"]);

        var lines = user.Split('\n').Select(l => TranscriptLine.Match(l.Trim())).Where(m => m.Success)
            .Select(m => new Line(m.Groups[1].Value, m.Groups[2].Value.Trim(), m.Groups[3].Value.Trim())).ToList();
        var digest = lines.Count > 0 ? FromLines(lines, en, cap, actionColumns) : FromPartials(user, en);

        var output = new StringBuilder();
        if (wantTitle) output.Append(en ? "Title: " : "标题：").Append(digest.Title).Append("\n\n");
        foreach (var heading in headings)
        {
            output.Append("## ").Append(heading).Append('\n');
            switch (KindOf(heading))
            {
                case Kind.Overview:
                    output.Append(digest.Overview).Append('\n');
                    break;
                case Kind.Actions:
                    TableHeader(output, actionColumns);
                    foreach (var row in digest.ActionRows) output.Append(row).Append('\n');
                    break;
                case Kind.Chapters:
                    TableHeader(output, chapterColumns);
                    foreach (var chapter in digest.Chapters)
                        output.Append("| ").Append(string.Join(" | ", chapterColumns.Select((column, index) =>
                            column.Contains("Time", StringComparison.OrdinalIgnoreCase) || column.Contains("时间") ? chapter.Time
                            : column.Contains("point", StringComparison.OrdinalIgnoreCase) || column.Contains("要点") ? Cell(chapter.Gist)
                            : Cell(chapter.Title)))).Append(" |\n");
                    break;
                case Kind.Decisions:
                    foreach (var decision in digest.Decisions) output.Append("- ").Append(decision).Append('\n');
                    if (digest.Decisions.Count == 0)
                        output.Append(en ? "- No line of this stretch states a decision.\n" : "- 这一段转写里没有明确的决定。\n");
                    break;
                case Kind.Summary:
                    for (var i = 0; i < digest.Summary.Count; i++) output.Append(i + 1).Append(". ").Append(digest.Summary[i]).Append('\n');
                    break;
                default:
                    foreach (var note in digest.Notes) output.Append(note).Append('\n');
                    break;
            }
            output.Append('\n');
        }
        return output.ToString().TrimEnd() + "\n";
    }

    private static List<List<Line>> Split(List<Line> lines, int groups)
    {
        var result = new List<List<Line>>();
        for (var g = 0; g < groups; g++)
        {
            int from = g * lines.Count / groups, to = (g + 1) * lines.Count / groups;
            if (to > from) result.Add(lines.GetRange(from, to - from));
        }
        return result;
    }

    private static Digest FromLines(List<Line> lines, bool en, int? cap, string[] actionColumns)
    {
        var digest = new Digest();
        var speakers = lines.Select(l => l.Speaker).Distinct().ToList();
        var texts = lines.Select(l => l.Text).ToList();
        digest.Title = TitleOf(texts, en, 4, lines[0].Text);

        var count = Math.Clamp((lines.Count + 2) / 3, 1, 8);
        if (lines.Count >= 9) count = Math.Max(3, count);
        if (cap is { } most) count = Math.Min(count, Math.Max(1, most));
        foreach (var group in Split(lines, count))
        {
            var first = group[0];
            var last = group[^1];
            var gist = en ? $"{first.Speaker}: {Short(first.Text, 14)}" : $"{first.Speaker}：{Short(first.Text, 14)}";
            if (group.Count > 1) gist += en ? $" … then {last.Speaker}: {Short(last.Text, 10)}" : $"……随后 {last.Speaker}：{Short(last.Text, 10)}";
            digest.Chapters.Add(new(first.Time, TitleOf(group.Select(l => l.Text), en, 3, first.Text), gist));
        }
        digest.Summary = SummaryOf(digest.Chapters, en);

        foreach (var line in lines.Where(l => ActionWords.IsMatch(l.Text)).Take(12))
        {
            var named = speakers.FirstOrDefault(s => s != line.Speaker && s.Length > 1 && line.Text.Contains(s, StringComparison.OrdinalIgnoreCase));
            var person = Regex.Match(line.Text, @"\b(?!(?:I|We|You|They|It|Let|This|That)\b)([A-Z][a-z]+) (?:will|needs to|need to|should|must|is going to)\b");
            var owner = named ?? (person.Success ? person.Groups[1].Value
                : Regex.IsMatch(line.Text, @"^(I\b|I'll|I will|我)") ? line.Speaker : "—");
            var item = en ? $"{Short(line.Text, 4)}: {line.Text} (raised by {line.Speaker})" : $"{Short(line.Text, 4)}：{line.Text}（来自 {line.Speaker}）";
            digest.ActionRows.Add("| " + string.Join(" | ", actionColumns.Select(column =>
                column.Contains("Owner", StringComparison.OrdinalIgnoreCase) || column.Contains("负责") ? Cell(owner)
                : column.Contains("Time", StringComparison.OrdinalIgnoreCase) || column.Contains("时间") ? line.Time
                : Cell(item))) + " |");
        }
        digest.Decisions = lines.Where(l => DecisionWords.IsMatch(l.Text))
            .Select(l => en ? $"{l.Text} ({l.Speaker}, {l.Time})" : $"{l.Text}（{l.Speaker}，{l.Time}）").Take(8).ToList();

        var topics = string.Join(en ? ", " : "、", Top(texts, 3));
        digest.Overview = en
            ? $"{string.Join(", ", speakers)} met from {lines[0].Time} to {lines[^1].Time} ({lines.Count} transcript lines) about {(topics.Length > 0 ? topics : Short(lines[0].Text, 6))}. "
              + $"It opened with {lines[0].Speaker}: \"{Quote(lines[0].Text)}\" and ended with {lines[^1].Speaker}: \"{Quote(lines[^1].Text)}\"."
              + (digest.ActionRows.Count > 0 ? $" {digest.ActionRows.Count} action item(s) came out of it." : "")
            : $"{string.Join("、", speakers)} 在 {lines[0].Time} 到 {lines[^1].Time} 之间（共 {lines.Count} 行转写）讨论了{(topics.Length > 0 ? topics : Short(lines[0].Text, 6))}。"
              + $"开头 {lines[0].Speaker} 说：「{Quote(lines[0].Text)}」，结尾 {lines[^1].Speaker} 说：「{Quote(lines[^1].Text)}」。"
              + (digest.ActionRows.Count > 0 ? $"共得出 {digest.ActionRows.Count} 项待办。" : "");

        foreach (var group in Split(lines, Math.Clamp(count, 1, 5)))
        {
            digest.Notes.Add($"- **{TitleOf(group.Select(l => l.Text), en, 2, group[0].Text)}**");
            foreach (var who in group.Select(l => l.Speaker).Distinct().Take(3))
            {
                digest.Notes.Add($"  - **{who}**");
                foreach (var line in group.Where(l => l.Speaker == who).Take(3))
                {
                    var label = Top([line.Text], 1).FirstOrDefault() is { } term ? Capital(term) : Short(line.Text, 2);
                    digest.Notes.Add($"    - **{label}**{(en ? ": " : "：")}{line.Text}");
                }
            }
        }
        return digest;
    }

    /// <summary>Minutes of several parts read back into one digest (the merge request).</summary>
    private static Digest FromPartials(string material, bool en)
    {
        var digest = new Digest();
        var kind = (Kind?)null;
        var headerPending = false;
        var overviews = new List<string>();
        foreach (var raw in material.Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.Trim();
            if (trimmed.StartsWith('#'))
            {
                kind = KindOf(trimmed.TrimStart('#').Trim());
                headerPending = true;
                continue;
            }
            if (Regex.IsMatch(trimmed, @"^(Partial minutes \d+ of \d+|分段纪要 \d+/\d+)")) { kind = null; continue; }
            if (kind is null || trimmed.Length == 0) continue;
            if (trimmed.StartsWith('|'))
            {
                if (headerPending) { headerPending = false; continue; }
                if (trimmed.All(c => c is ' ' or '-' or ':' or '|')) continue;
                if (kind == Kind.Actions)
                {
                    if (trimmed.Trim('|', ' ', '—', '-').Length > 0 && !digest.ActionRows.Contains(trimmed)) digest.ActionRows.Add(trimmed);
                }
                else if (kind == Kind.Chapters)
                {
                    var cells = trimmed.Trim('|').Split('|').Select(c => c.Trim()).ToList();
                    var timeIndex = cells.FindIndex(c => Regex.IsMatch(c, @"^\d{1,2}:\d{1,2}(:\d{1,2})?$"));
                    if (timeIndex < 0) continue;
                    var rest = cells.Where((_, i) => i != timeIndex).ToList();
                    if (rest.Count > 0 && digest.Chapters.All(c => c.Time != cells[timeIndex]))
                        digest.Chapters.Add(new(cells[timeIndex], rest[0], rest.Count > 1 ? rest[1] : ""));
                }
                continue;
            }
            switch (kind)
            {
                case Kind.Overview: overviews.Add(trimmed); break;
                case Kind.Decisions: digest.Decisions.Add(trimmed.TrimStart('-', ' ')); break;
                case Kind.Summary: digest.Summary.Add(Regex.Replace(trimmed, @"^\d+\.\s*", "")); break;
                default: digest.Notes.Add(line); break;
            }
        }
        if (digest.Chapters.Count > 8)
            digest.Chapters = Enumerable.Range(0, 8).Select(i => digest.Chapters[i * digest.Chapters.Count / 8]).ToList();
        if (digest.Summary.Count == 0)
            digest.Summary = SummaryOf(digest.Chapters, en);
        digest.Overview = string.Join(" ", overviews.Select(FirstSentence));
        var corpus = overviews.Concat(digest.Chapters.Select(c => c.Title + " " + c.Gist)).ToList();
        digest.Title = TitleOf(corpus, en, 4, corpus.FirstOrDefault() ?? material);
        return digest;
    }

    /// <summary>Title and overview of minutes assembled from parts, from the parts' overviews.</summary>
    private static string Headline(string system, string user)
    {
        var en = !HasCjk(FirstLine(system));
        var items = user.Split('\n').Select(l => Regex.Match(l.Trim(), @"^\d+\.\s*(.+)$")).Where(m => m.Success)
            .Select(m => m.Groups[1].Value).ToList();
        if (items.Count == 0) items = user.Split('\n').Where(l => l.Trim().Length > 0).ToList();
        var title = TitleOf(items, en, 4, items.FirstOrDefault() ?? "");
        var paragraph = (en ? $"The meeting ran in {items.Count} parts. " : $"会议分 {items.Count} 段进行。")
                        + string.Join(" ", items.Select(FirstSentence));
        paragraph = paragraph.Replace("|", "/");
        if (paragraph.Length > 1400) paragraph = paragraph[..1400];
        return (en ? "Title: " : "标题：") + title + "\n\n" + paragraph + "\n";
    }

    // ── chat ──

    private static string Chat(string system, string question)
    {
        var en = !HasCjk(question);
        var passages = system.Split('\n').Select(l => Regex.Match(l, @"^〔([^〕]+)〕\s*(.*)$")).Where(m => m.Success)
            .Select(m => (Cite: m.Groups[1].Value, Text: m.Groups[2].Value.Trim())).ToList();
        if (passages.Count == 0)
            return en
                ? $"The selected scope has no transcript, minutes or notes yet, so \"{question.Trim()}\" can't be answered from a meeting. Transcribe the recording first."
                : $"所选范围内还没有转写、纪要或笔记，无法根据会议内容回答「{question.Trim()}」。请先转写录音。";
        var terms = Regex.Matches(question.ToLowerInvariant(), @"[a-z0-9]+|[\u4e00-\u9fff]+").Select(m => m.Value)
            .SelectMany(t => t.Length > 2 && t.Any(c => c > 127) ? Enumerable.Range(0, t.Length - 1).Select(i => t.Substring(i, 2)) : [t])
            .Where(t => t.Any(c => c > 127) ? !t.All(c => CjkStops.Contains(c)) : t.Length > 1 && !StopWords.Contains(t))
            .Distinct().ToArray();
        // At most three passages are chosen, by literal overlap of words with the question and
        // without paraphrase. A passage that answers the question in other words is therefore
        // missed.
        var hits = passages.Select((p, index) => (p, index, Score: terms.Count(t => p.Text.Contains(t, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.index).Take(3).OrderBy(x => x.index).ToList();
        if (hits.Count == 0)
            return en
                ? $"None of the {passages.Count} passages in the material mentions {string.Join(", ", terms.Select(t => "\"" + t + "\""))}; the material is not enough to answer this."
                : $"资料中的 {passages.Count} 段内容都没有提到{string.Join("、", terms.Select(t => "「" + t + "」"))}，资料不足以回答这个问题。";
        var matched = terms.Where(t => hits.Any(h => h.p.Text.Contains(t, StringComparison.OrdinalIgnoreCase))).ToList();
        var answer = new StringBuilder(en
            ? $"{hits.Count} passage(s) of the material speak to {string.Join(", ", matched)}:\n"
            : $"资料里有 {hits.Count} 处提到{string.Join("、", matched)}：\n");
        foreach (var hit in hits) answer.Append("- ").Append(hit.p.Text).Append(" 〔").Append(hit.p.Cite).Append("〕\n");
        return answer.ToString().TrimEnd();
    }

    // ── rewrite ──

    private static string Rewrite(string system, string content)
    {
        var instruction = string.Join("\n", system.Split('\n').Skip(1)).Trim();
        if (instruction.Length == 0) instruction = system;
        var en = !HasCjk(instruction);
        var overview = new List<string>();
        var actions = new List<string[]>();
        var chapters = new List<string[]>();
        var points = new List<string>();
        Kind? kind = null;
        var headerPending = false;
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('#')) { kind = KindOf(line.TrimStart('#').Trim()); headerPending = true; continue; }
            if (line.StartsWith('|'))
            {
                if (headerPending) { headerPending = false; continue; }
                if (line.All(c => c is ' ' or '-' or ':' or '|')) continue;
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                (kind == Kind.Chapters ? chapters : actions).Add(cells);
                continue;
            }
            if (line.StartsWith('-') || Regex.IsMatch(line, @"^\d+\.")) points.Add(Regex.Replace(line, @"^(-|\d+\.)\s*", "").Replace("**", ""));
            else overview.Add(line);
        }
        var title = TitleOf(overview.Concat(points).Concat(chapters.Select(c => string.Join(" ", c))), en, 4, content);
        var body = string.Join(" ", overview);
        var output = new StringBuilder();
        var lower = instruction.ToLowerInvariant();
        if (lower.Contains("mail") || instruction.Contains("邮件"))
        {
            var followUp = lower.Contains("follow") || instruction.Contains("跟进");
            output.Append(en ? $"Subject: {(followUp ? "Following up: " : "")}{title}\n\nHello,\n\n" : $"主题：{(followUp ? "跟进：" : "")}{title}\n\n各位好，\n\n");
            if (body.Length > 0) output.Append(body).Append("\n\n");
            if (chapters.Count > 0)
            {
                output.Append(en ? "What we covered:\n" : "讨论内容：\n");
                foreach (var c in chapters) output.Append("- ").Append(Joined(c)).Append('\n');
                output.Append('\n');
            }
            if (actions.Count > 0)
            {
                output.Append(en ? "Next steps:\n" : "后续事项：\n");
                foreach (var a in actions) output.Append("- ").Append(Joined(a)).Append('\n');
                output.Append('\n');
            }
            output.Append(en ? "Best regards" : "谢谢");
        }
        else if (lower.Contains("slack"))
        {
            output.Append('*').Append(title).Append("*\n");
            if (body.Length > 0) output.Append(FirstSentence(body)).Append('\n');
            foreach (var a in actions) output.Append("• ").Append(Joined(a, " · ")).Append('\n');
            foreach (var p in points.Take(actions.Count > 0 ? 3 : 6)) output.Append("• ").Append(p).Append('\n');
        }
        else if (lower.Contains("report") || instruction.Contains("报告"))
        {
            output.Append("# ").Append(title).Append(en ? " — status\n\n## Summary\n" : " — 状态报告\n\n## 概况\n").Append(body).Append("\n\n");
            output.Append(en ? "## Progress\n" : "## 进展\n");
            foreach (var c in chapters) output.Append("- ").Append(Joined(c)).Append('\n');
            foreach (var p in points.Take(5)) output.Append("- ").Append(p).Append('\n');
            output.Append(en ? "\n## Next\n" : "\n## 下一步\n");
            foreach (var a in actions) output.Append("- ").Append(Joined(a)).Append('\n');
        }
        else
        {
            output.Append(title).Append("\n\n");
            if (body.Length > 0) output.Append(body).Append("\n\n");
            foreach (var p in points.Concat(chapters.Concat(actions).Select(c => Joined(c))))
                output.Append("- ").Append(p).Append('\n');
        }
        return output.ToString().TrimEnd();
    }

    private static string Plain(string user)
    {
        var en = !HasCjk(user);
        var top = Top([user], 5);
        var words = Regex.Matches(user, @"[A-Za-z0-9']+|[\u4e00-\u9fff]").Count;
        return en
            ? $"Your message has {words} words{(top.Count > 0 ? "; its main terms are " + string.Join(", ", top) : "")}."
            : $"你的消息共 {words} 个词{(top.Count > 0 ? "，主要词语：" + string.Join("、", top) : "")}。";
    }
}
