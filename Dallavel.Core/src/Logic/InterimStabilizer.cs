namespace Dallavel.Core.Logic;

using System.Globalization;
using System.Text;

/// <summary>
/// Steadies a stream of interim hypotheses. The text elements shared by the
/// last <c>agreement</c> hypotheses become settled. The last
/// <c>holdBack</c> of them are held back, and the cut falls back to the end
/// of a word. The settled text only grows, and the rest is taken from the
/// newest hypothesis. When the newest hypothesis no longer starts with the
/// settled text, its continuation is found after the last settled elements.
/// </summary>
public sealed class InterimStabilizer
{
    private readonly int _agreement;
    private readonly int _holdBack;
    private readonly List<string[]> _recent = new();
    private string[] _settled = Array.Empty<string>();

    public InterimStabilizer(int agreement = 3, int holdBack = 2)
    {
        // With agreement 1, each hypothesis agrees with itself and settles at once.
        _agreement = Math.Max(1, agreement);
        _holdBack = Math.Max(0, holdBack);
    }

    /// <summary>What has been settled so far.</summary>
    public string Settled => string.Concat(_settled);

    /// <summary>Forgets all hypotheses and the settled text.</summary>
    public void Reset()
    {
        _recent.Clear();
        _settled = Array.Empty<string>();
    }

    /// <summary>Feeds the next hypothesis. It returns the text to show and
    /// how many UTF-16 code units at its start are settled.</summary>
    public (string Text, int Settled) Add(string text)
    {
        string[] newest = Elements(text);
        _recent.Add(newest);
        if (_recent.Count > _agreement)
            _recent.RemoveRange(0, _recent.Count - _agreement);

        // Nothing settles until a full set of agreement hypotheses is held.
        if (_recent.Count == _agreement)
        {
            int shared = _recent[0].Length;
            foreach (string[] hypothesis in _recent.Skip(1))
            {
                int i = 0;
                // The shared prefix length, in text elements, across all the recent hypotheses.
                while (i < Math.Min(shared, hypothesis.Length) && _recent[0][i] == hypothesis[i])
                    i++;
                shared = i;
            }
            // Back to the end of a word, give back the held-back elements,
            // then back to the end of a word again.
            int end = shared;
            while (end > 0 && !IsWord(_recent[0][end - 1])) end--;
            // Only trailing non-letter, non-digit elements are trimmed. For example, a shared "hi
            // there, " of 10 elements drops ", " to "hi there" and then, with holdBack 2, settles
            // "hi the".
            end -= Math.Min(_holdBack, end);
            while (end > 0 && !IsWord(_recent[0][end - 1])) end--;
            // The settled text only grows, and only when the oldest hypothesis still extends it.
            if (end > _settled.Length && StartsWith(_recent[0], _settled))
                _settled = _recent[0][..end];
        }

        // UTF-16 code units, matching the returned Settled count.
        int count = _settled.Sum(e => e.Length);

        // The newest hypothesis as it is when it still starts with the
        // settled text, else the settled text followed by its continuation.
        if (StartsWith(newest, _settled))
            return (text, count);

        return (string.Concat(_settled) + string.Concat(Continuation(newest)), count);
    }

    private string[] Continuation(string[] newest)
    {
        if (newest.Length <= _settled.Length)
            return Array.Empty<string>(); // nothing beyond the settled text
        // The last (up to four) settled elements anchor the continuation.
        string[] anchor = _settled[Math.Max(0, _settled.Length - 4)..];
        // An anchor needs at least two elements; with fewer, the continuation starts at the
        // settled length.
        if (anchor.Length >= 2)
        {
            // The anchor is searched for near the end of the settled text.
            // The continuation follows the match that ends nearest to it.
            int floor = Math.Max(0, _settled.Length - anchor.Length - 6);
            // The anchor may start up to 6 elements either side of its settled position. For
            // example, with settled 20 and anchor 4, i runs from 10 to 22, capped at newest length
            // minus 4.
            int ceiling = Math.Min(newest.Length - anchor.Length, _settled.Length - anchor.Length + 6);
            int? after = null;
            for (int i = floor; i <= ceiling; i++)
            {
                if (!newest.AsSpan(i, anchor.Length).SequenceEqual(anchor))
                    continue;
                int end = i + anchor.Length;
                // Only a strictly nearer end replaces the match, so on a tie the earlier match is
                // kept.
                if (after == null || Math.Abs(end - _settled.Length) < Math.Abs(after.Value - _settled.Length))
                    after = end;
            }
            if (after != null)
                return newest[after.Value..];
        }
        // No anchor found: continue after the settled length.
        return newest[_settled.Length..];
    }

    private static bool StartsWith(string[] text, string[] prefix) =>
        text.Length >= prefix.Length && text.AsSpan(0, prefix.Length).SequenceEqual(prefix);

    private static bool IsWord(string element)
    {
        foreach (Rune rune in element.EnumerateRunes())
            if (Rune.IsLetterOrDigit(rune))
                return true;
        return false;
    }

    private static string[] Elements(string text)
    {
        var elements = new List<string>(text.Length);
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            elements.Add(enumerator.GetTextElement());
        return elements.ToArray();
    }
}
