namespace Dallavel.Transcription;

/// <summary>An engine that recognizes one short utterance at a time, for rolling live captions.</summary>
public interface IUtteranceRecognizer
{
    UtteranceText RecognizeUtterance(float[] samples16kMono, string? prompt);
}
