namespace Dallavel.Transcription;

/// <summary>16 kHz mono float samples pulled from a decoder; 0 read means the end.</summary>
public interface IPcmSampleSource : IDisposable
{
    ValueTask<int> ReadSamplesAsync(Memory<float> buffer, CancellationToken ct = default);
}

/// <summary>Extra decode settings for Whisper; none are set yet.</summary>
public sealed record WhisperDecodeOptions;
