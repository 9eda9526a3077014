using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dallavel.Core.Logic;

/// Suppresses a caption line that is just the other side's own speech arriving twice.
///
/// A line counts as an echo when it matches something the other side said near enough in time
/// to be the same sentence, or matches what they are saying right now.
public sealed class CaptionEchoFilter
{
    /// A line this short cannot be compared meaningfully:
    /// "嗯", "是的", `ok` would match most of what anyone ever says.
    public const int MinimumCharacters = 6;

    private readonly double _windowSeconds;
    /// <summary>
    /// Their finished lines, already normalised, each with its time.
    /// </summary>
    private readonly List<(double Seconds, string Text)> _theirs = [];
    private string _partial = "";

    /// <summary>
    /// A candidate matches one of their lines only within plus or minus this many seconds, whether
    /// before or after.
    /// </summary>
    public CaptionEchoFilter(double windowSeconds = 5.0)
    {
        _windowSeconds = windowSeconds;
    }

    /// <summary>
    /// The 60-second prune is measured from this final's time, so a final stamped earlier than
    /// older lines removes nothing.
    /// </summary>
    public void TheirFinal(string text, double seconds)
    {
        var normalized = Normalize(text);
        // Short lines are never stored, so they can never make another line an echo.
        if (Length(normalized) >= MinimumCharacters)
        {
            _theirs.Add((seconds, normalized));
        }

        // Old enough that nothing still on screen could echo it, and kept bounded on a call that
        // runs for ever.
        _theirs.RemoveAll(line => seconds - line.Seconds > 60);
    }

    public void TheirPartial(string text)
    {
        // Each partial replaces the last one. It carries no time, so the window never applies to
        // it.
        _partial = Normalize(text);
    }

    public bool IsLikelyEcho(string text, double seconds)
    {
        var candidate = Normalize(text);
        // Short candidates are never echoes, so "ok" always shows.
        if (Length(candidate) < MinimumCharacters)
        {
            return false;
        }

        foreach (var line in _theirs)
        {
            // Negated so a NaN time falls outside the window. A line at 10.0 matches a candidate
            // at 14.0 but not one at 15.5.
            if (!(Math.Abs(seconds - line.Seconds) <= _windowSeconds))
            {
                continue;
            }

            // In either direction: a partial is usually a prefix of the final that follows it,
            // and a final is the same sentence the partial that preceded it was cut short of.
            if (Contains(line.Text, candidate))
            {
                return true;
            }
        }

        // A stored partial shorter than the minimum is ignored.
        return Length(_partial) >= MinimumCharacters && Contains(_partial, candidate);
    }

    public void Reset()
    {
        _theirs.Clear();
        _partial = "";
    }

    /// <summary>
    /// Substring in either direction: `今天我们讨论` and `今天我们讨论预算` match each other.
    /// </summary>
    private static bool Contains(string a, string b) =>
        a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal);

    /// What is said, and only that: case, spacing and punctuation never decide who said it.
    ///
    /// Everything that is not whitespace, punctuation, a symbol or a control character is kept:
    /// a Chinese caption keeps all of its spaceless characters.
    public static string Normalize(string text)
    {
        var output = new StringBuilder(text.Length);
        // Invariant lower-casing, so the result does not depend on the machine's culture.
        foreach (var rune in text.ToLowerInvariant().EnumerateRunes())
        {
            // Punctuation, symbols and control characters go as well as spaces, so `Hello, World!`
            // becomes `helloworld`.
            var ignored = Rune.IsWhiteSpace(rune)
                || Rune.IsPunctuation(rune)
                || Rune.IsSymbol(rune)
                || Rune.IsControl(rune);
            if (!ignored)
            {
                output.Append(rune.ToString());
            }
        }

        return output.ToString();
    }

    /// Text elements, not UTF-16 units: an emoji counts once.
    private static int Length(string text) => new StringInfo(text).LengthInTextElements;
}
