using Dallavel.Audio.Windows.Capture;
using Dallavel.Audio.Windows.Writer;

namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Converts captured PCM to the writer format (48 kHz s16 stereo) and pads the active
/// tracks with silence up to the elapsed session time so the tracks stay aligned.
/// Thread-safe: capture callbacks arrive on WASAPI threads.
/// </summary>
public sealed class WriterCoordinator : IDisposable
{
    private readonly IDualTrackWriter _writer;
    private readonly object _lock = new();
    private bool _stopped;
    // While paused, incoming audio and silence padding are dropped.
    private bool _paused;
    // Optional echo canceller: system audio is fed to it as reference, mic audio is
    // cleaned by it. Calls into it are serialized by their own lock so they stay off
    // the capture lock.
    private readonly object _aecLock = new();
    public IAec3Engine? Aec3 { get; set; }

    private long _sessionStartTicks = -1;
    private long _systemFrames;
    private long _micFrames;

    private PcmConverter _systemConverter;
    private PcmConverter _micConverter;

    public WriterCoordinator(IDualTrackWriter writer, NAudio.Wave.WaveFormat systemSourceFormat, NAudio.Wave.WaveFormat micSourceFormat)
    {
        _writer = writer;
        _systemConverter = new PcmConverter(systemSourceFormat);
        _micConverter = new PcmConverter(micSourceFormat);
    }

    // Seconds written per track, silence padding included.
    public (double SystemSeconds, double MicSeconds) WrittenSeconds
    {
        // Frames per track divided by the fixed 48 kHz rate. For example, 96000 frames give 2.0 s.
        get { lock (_lock) return (_systemFrames / 48000.0, _micFrames / 48000.0); }
    }

    public void SetPaused(bool paused)
    {
        lock (_lock) _paused = paused;
    }

    public void ResetSystemSource(NAudio.Wave.WaveFormat format)
    {
        lock (_lock) _systemConverter = new PcmConverter(format);
    }

    public void ResetMicSource(NAudio.Wave.WaveFormat format)
    {
        lock (_lock) _micConverter = new PcmConverter(format);
    }

    public void AppendSystem(AudioChunk chunk)
    {
        lock (_lock)
        {
            if (_stopped || _paused) return;
        }
        // Conversion runs outside _lock, so one track's conversion does not hold up the other
        // track's writes.
        var pcm = _systemConverter.To48kS16Stereo(chunk.Buffer, chunk.Bytes, out var bytes);
        if (bytes <= 0) return;
        if (Aec3 is { } aec)
        {
            // System audio goes to the canceller as reference before it is written. Mic blocks are
            // cleaned against the reference received so far.
            lock (_aecLock) aec.AnalyzeReference(pcm, bytes);
        }
        lock (_lock)
        {
            // Stop or Pause may have happened while the capture lock was released.
            if (_stopped || _paused) return;
            EnsureSessionStarted();
            _writer.WriteSystem(pcm, bytes);
            // One s16 stereo frame is 4 bytes. For example, 1920 bytes are 480 frames, or 10 ms.
            _systemFrames += bytes / 4;
        }
        SystemTranscriber?.Invoke(pcm, bytes);
        UpdateLevel(pcm, bytes);
    }

    /// <summary>Receives each mic block after it was written to the writer, outside
    /// the capture lock.</summary>
    public Action<byte[], int>? MicTranscriber { get; set; }

    public void AppendMic(AudioChunk chunk)
    {
        lock (_lock)
        {
            if (_stopped || _paused) return;
        }
        var pcm = _micConverter.To48kS16Stereo(chunk.Buffer, chunk.Bytes, out var bytes);
        if (bytes <= 0) return;
        // The level is taken before echo cancellation. Both tracks feed the same meter and
        // throttle.
        UpdateLevel(pcm, bytes);
        if (Aec3 is { } aec)
        {
            byte[]? cleaned;
            int cleanedBytes;
            lock (_aecLock) cleaned = aec.ProcessCapture(pcm, bytes, out cleanedBytes);
            // A null result drops the block. Nothing is written, counted or transcribed, and later
            // padding fills the gap once it reaches the threshold.
            if (cleaned is null) return;
            pcm = cleaned;
            bytes = cleanedBytes;
        }
        lock (_lock)
        {
            // Stop or Pause may have happened while the capture lock was released.
            if (_stopped || _paused) return;
            EnsureSessionStarted();
            _writer.WriteMic(pcm, bytes);
            _micFrames += bytes / 4;
        }
        if (MicTranscriber is { } mt) mt(pcm, bytes);
    }

    public void BackfillSilence(TimeSpan elapsed, bool micActive, bool systemActive = true)
    {
        lock (_lock)
        {
            if (_stopped || _paused) return;
            // For example, 2.5 s elapsed gives 120000 target frames.
            var targetFrames = (long)(elapsed.TotalSeconds * 48000);
            // Gaps below the threshold are left alone: 9600 frames (200 ms) here and 7200 frames
            // (150 ms) for the mic. Small delivery jitter therefore adds no silence.
            if (systemActive) PadTrack(targetFrames, ref _systemFrames, 9600, _writer.WriteSystem, SystemTranscriber);
            if (micActive) PadTrack(targetFrames, ref _micFrames, 7200, _writer.WriteMic, MicTranscriber);
        }
    }

    /// <summary>Live-transcription tap: receives 48 kHz s16 stereo bytes exactly as
    /// fed to the writer, padding included.</summary>
    public Action<byte[], int>? SystemTranscriber { get; set; }

    private void PadTrack(long targetFrames, ref long trackFrames, long thresholdFrames, Action<byte[], int> write, Action<byte[], int>? transcribe)
    {
        var missing = targetFrames - trackFrames;
        if (missing < thresholdFrames) return;
        // The zero buffer holds at most one second (48000 frames, 192000 bytes) and is reused for
        // every chunk.
        var zeros = new byte[(int)Math.Min(missing, 48000) * 4];
        while (missing > 0 && !_stopped)
        {
            var chunk = (int)Math.Min(missing, 48000);
            write(zeros, chunk * 4);
            // Unlike the append paths, the transcription tap runs here while _lock is held.
            transcribe?.Invoke(zeros, chunk * 4);
            trackFrames += chunk;
            missing -= chunk;
        }
    }

    /// <summary>
    /// This cannot be undone. Afterwards, appends and padding are ignored.
    /// </summary>
    public void BeginFinishing()
    {
        lock (_lock) _stopped = true;
    }

    private void EnsureSessionStarted()
    {
        // Set once, on the first block written to either track.
        if (_sessionStartTicks < 0)
            _sessionStartTicks = Environment.TickCount64;
    }

    private long _lastLevelEmitMs;
    private const long LevelEmitIntervalMs = 50;

    public event Action<float>? AudioLevel;

    private void UpdateLevel(byte[] pcm, int bytes)
    {
        var emit = AudioLevel;
        if (emit is null) return;
        // Throttle level events to one per LevelEmitIntervalMs.
        var now = Environment.TickCount64;
        // The throttle is shared by both tracks, so at most about 20 level events per second are
        // emitted.
        if (now - Interlocked.Read(ref _lastLevelEmitMs) < LevelEmitIntervalMs) return;
        Interlocked.Exchange(ref _lastLevelEmitMs, now);

        float peak = 0;
        int sampleCount = bytes / 2;
        // With interleaved stereo, a stride of 8 samples always lands on even indexes, which are
        // the left-channel samples.
        for (int i = 0; i < sampleCount; i += 8) // stride-8 decimation
        {
            float sample = MathF.Abs(BitConverter.ToInt16(pcm, i * 2)) / 32768f;
            if (sample > peak) peak = sample;
        }
        // Example: a peak of 0.0625 gives sqrt 0.25, which is shown as 0.5. Any peak of 0.25 or
        // more is shown as 1.0.
        emit(MathF.Min(1f, MathF.Sqrt(peak) * 2f)); // sqrt boost so quiet speech stays visible
    }

    public void Dispose()
    {
        // The writer is not disposed here. This only stops further writes.
        BeginFinishing();
    }
}
