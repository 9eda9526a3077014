namespace Dallavel.Transcription;

/// <summary>A stretch of samples: where it starts and how many it covers.</summary>
public readonly record struct AudioSpan(int Start, int Length)
{
    public int End => Start + Length;
}
