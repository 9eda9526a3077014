using System.IO;
using Dallavel.Audio.Windows.Capture;

namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Detects a recording that has silently died: a capture source that is no longer
/// running, or an output file that has stopped growing. A file that grew and then
/// stays the same size for too long is reported as stagnant; a file that is still
/// empty well after start means the writer never wrote anything.
/// Only the first death is reported.
/// </summary>
public sealed class RecorderWatchdog : IDisposable
{
    /// <summary>
    /// Checks run only on this tick, so both limits below are reached in 5 s steps.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FileStagnantAfter = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan ZeroByteGrace = TimeSpan.FromSeconds(30);

    private readonly string _outputPath;
    private IAudioCaptureSource[] _sources;
    private readonly Timer _timer;
    private int _reconnectsInFlight;
    private long _lastGrowthAtTicks;
    private volatile bool _stopped;
    private int _fired;
    private volatile bool _paused;

    // Called around intentional source swaps; while any swap is in flight the
    // per-source running check is skipped.
    public void BeginReconnect() => Interlocked.Increment(ref _reconnectsInFlight);
    /// <summary>
    /// Each call must match one BeginReconnect. The counter lets swaps overlap, and the running
    /// check stays off until it is back to zero.
    /// </summary>
    public void EndReconnect() => Interlocked.Decrement(ref _reconnectsInFlight);

    // Intentional writer stops are not recording deaths. Resetting the growth clock
    // keeps the pause from counting as stagnation.
    public void SetPaused(bool paused)
    {
        Volatile.Write(ref _lastGrowthAtTicks, Environment.TickCount64);
        _paused = paused;
    }

    public event Action<RecordingDeathReason, string>? RecordingDied;

    /// <summary>
    /// -1 makes the first tick count as growth even for an empty or unreadable file. The zero-byte
    /// grace then runs from that tick: about 35 s after construction with these values.
    /// </summary>
    private long _lastSize = -1;

    public RecorderWatchdog(string outputPath, params IAudioCaptureSource[] sources)
    {
        _outputPath = outputPath;
        _sources = sources;
        _lastGrowthAtTicks = Environment.TickCount64;
        _timer = new Timer(_ => TickHandler(), null, Tick, Tick);
    }

    public void Stop()
    {
        _stopped = true;
        // Dispose() does not wait for a callback that is already running; _stopped makes any later
        // callback return at once.
        _timer.Dispose();
    }

    public void ReplaceSources(params IAudioCaptureSource[] sources)
    {
        // The next tick picks up the new array through Volatile.Read, while a tick already
        // iterating finishes with the old one.
        Volatile.Write(ref _sources, sources);
    }

    private void TickHandler()
    {
        if (_stopped || _paused || Volatile.Read(ref _fired) != 0) return;

        if (Volatile.Read(in _reconnectsInFlight) == 0)
        {
            // Polling while a replacement is being built is a race, not a signal: the
            // old source reads false while the new one is being created. The file-growth
            // check below still runs during a swap.
            foreach (var source in Volatile.Read(ref _sources))
            {
                // A null slot is skipped. Any stopped source, not only a microphone, is reported
                // as MicStopped.
                if (source is not null && !source.IsRunning)
                {
                    Report(RecordingDeathReason.MicStopped, $"source stopped: {source.SourceName}");
                    return;
                }
            }
        }

        long size = 0;
        // A missing or locked file reads as 0 bytes, which never counts as growth once a size has
        // been recorded.
        try { size = new FileInfo(_outputPath).Length; } catch { /* transient share conflict */ }

        var now = Environment.TickCount64;
        if (size > _lastSize)
        {
            _lastSize = size;
            _lastGrowthAtTicks = now;
            return;
        }

        var stale = TimeSpan.FromMilliseconds(now - _lastGrowthAtTicks);
        // _lastSize > 0 means bytes were seen at least once, so a file that later reads as 0 is
        // still reported as stagnant.
        if (_lastSize > 0 && stale >= FileStagnantAfter)
        {
            Report(RecordingDeathReason.FileStagnant, $"stagnant={stale.TotalSeconds:F0}s size={size}");
        }
        else if (_lastSize <= 0 && stale >= ZeroByteGrace)
        {
            // Nothing was ever written: a different death than a stalled file.
            Report(RecordingDeathReason.WriterNotWriting, $"no bytes written {stale.TotalSeconds:F0}s after start");
        }
    }

    private void Report(RecordingDeathReason reason, string detail)
    {
        if (Interlocked.Exchange(ref _fired, 1) != 0) return; // one report wins
        RecordingDied?.Invoke(reason, detail);
    }

    public void Dispose() => Stop();
}
