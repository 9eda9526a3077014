using NAudio.Wave;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// Common shape for an audio capture source that hands the writer back a raw block
/// of interleaved samples. Designed for the dual-track recorder.
///
/// Implementations:
/// • <c>DeviceLoopbackCapture</c> — WASAPI shared-mode loopback (system audio).
/// • <c>ProcessLoopbackCapture</c> — WASAPI per-process loopback.
/// • <c>MicrophoneCapture</c> — WASAPI capture (mic).
/// • <c>DisabledCaptureSource</c> — idle placeholder for a channel turned off.
/// </summary>
public interface IAudioCaptureSource : IDisposable
{
    /// <summary>The format the source is producing. The writer downstream has to be
    /// prepared to receive this sample rate and channel count.</summary>
    WaveFormat Format { get; }

    /// <summary>True between a successful Start() and the matching Stop()/Dispose().</summary>
    bool IsRunning { get; }

    /// <summary>Short label for logs and trace.</summary>
    string SourceName { get; }

    /// <summary>
    /// Raised on the capture thread each time the OS hands back a non-empty
    /// block. Subscribers must NOT block; copy and enqueue if you need to do real work.
    /// </summary>
    event Action<AudioChunk>? DataAvailable;

    /// <summary>Raised when the capture session ends, either because we asked it to
    /// (Stop / Dispose) or because the OS revoked the endpoint (device unplugged,
    /// permission revoked). Subscribers can use this to detect mid-meeting device-loss.
    /// The Exception is null on a clean stop, non-null when something went wrong.</summary>
    event Action<Exception?>? Stopped;

    /// <summary>Begin capturing. No-op if already running.</summary>
    void Start();

    /// <summary>Request that capture stop. The Stopped event may fire asynchronously
    /// once the capture session releases its buffers; do NOT assume it has stopped
    /// the moment this returns.</summary>
    void Stop();
}

/// <summary>One block of audio delivered from a capture source.</summary>
public readonly struct AudioChunk(byte[] buffer, int bytes, long qpcPosition, bool discontinuity)
{
    /// <summary>Backing buffer. Sample-format bytes; valid only for the first
    /// <see cref="Bytes"/> bytes. The source may re-use this buffer on the next
    /// callback, so the consumer must copy if it needs to retain it.</summary>
    public byte[] Buffer { get; } = buffer;

    /// <summary>Number of valid bytes in <see cref="Buffer"/>.</summary>
    public int Bytes { get; } = bytes;

    /// <summary>Driver-supplied QPC timestamp at the time the block was captured.
    /// Useful for logs and trace alignment; zero on sources that don't
    /// expose a position.</summary>
    public long QpcPosition { get; } = qpcPosition;

    /// <summary>True if the OS flagged this block as a discontinuity (the driver
    /// lost some samples).</summary>
    public bool Discontinuity { get; } = discontinuity;
}
