namespace Dallavel.Audio.Windows.Writer;

/// <summary>
/// Shape of the dual-track writer other modules need: fan system + mic samples in
/// independently and eventually finalise into a 2-channel file.
/// </summary>
public interface IDualTrackWriter : IDisposable
{
    /// <summary>Bring up the writer. Call once before any WriteSystem/WriteMic.</summary>
    void Start();
    /// <summary>Push a raw system-lane PCM block. Must not block on the file write.</summary>
    void WriteSystem(byte[] pcm, int bytes);
    /// <summary>Push a raw mic-lane PCM block. Same shape as <see cref="WriteSystem"/>.</summary>
    void WriteMic(byte[] pcm, int bytes);
    /// <summary>Synchronously finalise the file. Call once, after every capture
    /// source has been Stop()'d.</summary>
    void FinalizeFile();
    /// <summary>(System, Mic) seconds committed to the writer so far.</summary>
    (double SystemSeconds, double MicSeconds) WrittenSeconds { get; }
}
