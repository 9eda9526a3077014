/*
 * Holds a process-wide term list parsed from text and swaps in a new list only when the terms
 * differ.
 */
using Dallavel.Core.Logic;

namespace Dallavel.Transcription;

public static class LocalVocabulary
{
    static volatile IReadOnlyList<string> _terms = Array.Empty<string>();
    public static IReadOnlyList<string> Terms => _terms;
    public static void Set(string? text)
    {
        var next = VocabularyList.Parse(text);
        if (!next.SequenceEqual(_terms)) _terms = next;
    }
}
