using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dallavel.Core.Logic
{
    /// <summary>The meeting title: its source (日历/AI) and its shown name (用户名/AI标题).
    /// A calendar title may replace an AI one, never the reverse. Pure and testable.</summary>
    public static class MeetingTitle
    {
        /// <summary>Title length cap (grapheme clusters) for the AI title.</summary>
        public const int MaxLength = 40;

        /// <summary>Where a title came from (日历/AI).</summary>
        public enum Source
        {
            Calendar,
            Ai,
            Cloud = Ai,
        }

        /// <summary>The stable wire value of a source.</summary>
        public static string RawValue(Source source) => source switch
        {
            Source.Calendar => "calendar",
            _ => "ai",
        };

        /// <summary>Parses a wire value back to its source, or <c>null</c> for anything unknown.</summary>
        public static Source? ParseSource(string raw) => raw switch
        {
            "calendar" => Source.Calendar,
            "ai" => Source.Ai,
            _ => null,
        };

        /// <summary>May an incoming title of source <paramref name="source"/> replace an <paramref name="existing"/> source?
        /// Always for a calendar title and when there is none; an AI title never overwrites a calendar one.</summary>
        public static bool MayReplace(Source source, Source? existing)
        {
            // An AI title is refused only over an existing calendar title. A calendar title
            // replaces a calendar title too.
            return existing == null || source == Source.Calendar || existing == Source.Ai;
        }

        /// <summary>The shown title: the user's name when present, otherwise the AI title;
        /// <c>null</c> when neither exists. A blank (whitespace) name counts as unset.</summary>
        public static string Shown(string userName, string autoTitle)
        {
            string trimmedUser = userName?.Trim();
            if (trimmedUser != null && trimmedUser.Length > 0) return trimmedUser;
            string trimmedAuto = autoTitle?.Trim();
            return trimmedAuto != null && trimmedAuto.Length > 0 ? trimmedAuto : null;
        }

        static readonly string[] Labels = { "会议标题", "标题", "meeting title", "title" };
        /// <summary>
        /// The space is included, so trimming wrappers also strips spaces.
        /// </summary>
        static readonly char[] Wrappers = "\"'“”‘’「」『』《》〈〉`*_ ".ToCharArray();
        /// <summary>
        /// Splitting on all of these means any Unicode line separator ends the first line.
        /// </summary>
        static readonly char[] LineBreaks = { '\n', '\r', '\u0085', '\u2028', '\u2029', '\u000B', '\u000C' };
        const string Stops = "。.，,；;：:、";

        /// <summary>Pulls a title off the first non-blank line of the minutes.
        /// The title is <c>null</c>, and the minutes come back unchanged, if that line does not announce one.</summary>
        public static (string Title, string Remainder) Split(string output)
        {
            if (output == null) output = "";
            var lines = MinutesText.Lines(output).ToList();
            int first = lines.FindIndex(line => !MinutesText.IsBlank(line));
            if (first < 0) return (null, output);
            // Heading marks and bold are stripped first, so "## **Title:** X" is recognised.
            string head = MinutesText.TrimSpaces(lines[first]).TrimStart('#', ' ').Replace("**", "");
            string lower = head.ToLowerInvariant();
            var label = Labels.FirstOrDefault(w => lower.StartsWith(w, StringComparison.Ordinal));
            if (label == null) return (null, output);
            string rest = MinutesText.TrimSpaces(head[label.Length..]);
            // The label must be followed, after optional spaces, by an ASCII or full-width colon.
            // "Title of the meeting" is rejected.
            if (rest.Length == 0 || (rest[0] != ':' && rest[0] != '：')) return (null, output);
            string candidate = Clean(rest[1..]);
            // If nothing is left after cleaning, the minutes come back unchanged.
            if (candidate == null) return (null, output);
            lines.RemoveAt(first);
            while (first < lines.Count && MinutesText.IsBlank(lines[first])) lines.RemoveAt(first);
            return (candidate, string.Join("\n", lines));
        }

        public static string Clean(string raw)
        {
            // A title, not a paragraph: the first non-empty line, unquoted and unlabelled.
            string result = (raw ?? "").Split(LineBreaks).Select(MinutesText.TrimSpaces).FirstOrDefault(line => line.Length > 0) ?? "";
            result = result.Replace("**", "").TrimStart('#', ' ');
            string lower = result.ToLowerInvariant();
            // Here a label is stripped only when a colon follows it directly.
            var label = Labels.FirstOrDefault(word => lower.StartsWith(word + ":", StringComparison.Ordinal) || lower.StartsWith(word + "：", StringComparison.Ordinal));
            if (label != null) result = result[(label.Length + 1)..];
            result = result.Trim(Wrappers);
            while (result.Length > 0 && Stops.Contains(result[^1])) result = result[..^1];
            result = result.Trim(Wrappers);
            if (result.Length == 0) return null;

            // Length is counted in text elements, so an emoji or a combined character counts as
            // one.
            var element = new StringInfo(result);
            if (element.LengthInTextElements <= MaxLength) return result;
            // 39 elements plus the ellipsis make 40.
            string cut = element.SubstringByTextElements(0, MaxLength - 1);
            int space = cut.LastIndexOf(' ');
            // If the cut splits a word and a space sits at char index 20 or later, it backs up to
            // that space. cut is a prefix of result, so cut.Length indexes result.
            if (!char.IsWhiteSpace(result[cut.Length]) && space >= 20)
                cut = cut[..space].TrimEnd(Wrappers).TrimEnd(Stops.ToCharArray());
            return cut + "…";
        }

        /// <summary>The text to title from: all of it when short, otherwise its start, a middle part and its end;
        /// <c>null</c> when there is too little.</summary>
        public static string Sample(IEnumerable<string> lines, int limit = 2400)
        {
            string text = string.Join("\n", lines.Select(MinutesText.TrimSpaces).Where(line => line.Length > 0));
            var element = new StringInfo(text);
            int count = element.LengthInTextElements;
            // Fewer than 20 text elements is too little to title from.
            if (count < 20) return null;
            if (count <= limit) return text;
            // For example, limit 2400 and count 5000: elements 0–1200, the centred 2200–2800, and
            // 4400–5000.
            int head = limit / 2, tail = limit / 4, from = (count - tail) / 2;
            return element.SubstringByTextElements(0, head) + "\n…\n" + element.SubstringByTextElements(from, System.Math.Min(tail, count - from)) + "\n…\n" + element.SubstringByTextElements(count - tail, tail);
        }
    }
}
