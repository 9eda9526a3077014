using System.Collections;

namespace Dallavel.Transcription;

/// <summary>Measured values, kept in the order they were taken.</summary>
public sealed class Distribution<T>(T[] values) : IReadOnlyList<T>
{
    public T this[int index] => values[index];
    public int Count => values.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)values).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
}
