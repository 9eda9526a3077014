using Dallavel.Application.Contracts;

namespace Dallavel.Application;

/// <summary>
/// Owns a recording session end-to-end on the Application plane: picks a
/// collision-safe path, hands it to the injected backend, relays its events,
/// and guarantees the file is finalized (metadata flushed, moov written) when
/// the source dies mid-session or the window goes away.
/// </summary>
public sealed class RecordingSessionService : IDisposable
{
    /// <summary>
    /// File names are built from this prefix as "&lt;prefix&gt;_yyyyMMdd_HHmmss.m4a", with "-2",
    /// "-3" and so on added when a name is already taken.
    /// </summary>
    public const string RecordingPrefix = "veldalio";
    /// <summary>Former recording-file prefix, still globbed when reconciling old recordings.</summary>
    public const string LegacyRecordingPrefix = "dallavel";

    public event Action<RecordingState>? StateChanged;
    public event Action<float>? AudioLevel;
    /// <summary>Fired once when the session ended on its own (device lost) and was finalized.</summary>
    public event Action<string, string, string>? SessionDied;

    /// <summary>
    /// Read straight from the backend on every call, so it is never a stale cached copy.
    /// </summary>
    public RecordingState State => _backend.State;

    /// <summary>
    /// Starting, Reconnecting, Finalizing and Paused count as recording, so Start refuses while the
    /// backend is still spinning up, waiting for a lost device or writing out the file.
    /// </summary>
    public bool IsRecording => _backend.State.Phase is RecordingPhase.Recording
        or RecordingPhase.Starting or RecordingPhase.Reconnecting or RecordingPhase.Finalizing
        or RecordingPhase.Paused;

    private readonly IRecordingBackend _backend;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private bool _finalizing;

    /// <summary>
    /// The clock defaults to local time, so the stamp in the file name is local wall-clock time.
    /// </summary>
    public RecordingSessionService(IRecordingBackend backend, Func<DateTimeOffset>? clock = null)
    {
        _backend = backend;
        _clock = clock ?? (() => DateTimeOffset.Now);
        // These lambdas read the events only when the backend fires, so subscribers added after
        // construction are still reached.
        _backend.StateChanged += s => StateChanged?.Invoke(s);
        _backend.AudioLevel += l => AudioLevel?.Invoke(l);
        _backend.RecordingDied += OnDied;
    }

    /// <summary>Begins a session into a collision-safe .m4a in <paramref name="recordingsDir"/>; returns the path.</summary>
    public string Start(
        string recordingsDir,
        int? targetPid = null,
        bool includeMic = true,
        bool useAec = true)
    {
        lock (_gate)
        {
            // The check and the backend start share one lock, so two concurrent calls cannot both
            // pass the check.
            if (IsRecording) throw new InvalidOperationException("A recording is already in progress.");
            Directory.CreateDirectory(recordingsDir);
            // The name comes from a single clock read and is then probed against the disk, so two
            // starts in the same second get distinct files.
            var path = UniquePath(recordingsDir, _clock());
            _backend.Start(path, targetPid, includeMic, useAec);
            return path;
        }
    }

    public void Stop()
    {
        // Serialized with Start and OnDied through the same gate.
        lock (_gate) _backend.Stop();
    }

    public void TogglePause()
    {
        lock (_gate) _backend.TogglePause();
    }

    public void SetMicrophone(bool on)
    {
        lock (_gate) _backend.SetMicrophone(on);
    }

    private void OnDied(string reason, string detail)
    {
        string? path;
        lock (_gate)
        {
            // The lock is reentrant, so if _backend.Stop raises RecordingDied again on this
            // thread, this flag ends that nested call. Because the flag is cleared before the lock
            // is released, other threads never see it set.
            if (_finalizing) return;
            _finalizing = true;
            // The path is captured before Stop, while State still names the file being finalized.
            path = _backend.State.OutputPath;
            try { _backend.Stop(); } catch { /* already gone */ }
            _finalizing = false;
        }
        // Raised after the lock is released, so subscriber code never runs while holding the gate.
        SessionDied?.Invoke(reason, detail, path);
    }

    /// <summary>"veldalio_20260514_013100.m4a", then "-2", "-3"… so clock re-reads can't collide.</summary>
    private static string UniquePath(string dir, DateTimeOffset now)
    {
        var stem = $"{RecordingPrefix}_{now:yyyyMMdd_HHmmss}";
        var path = Path.Combine(dir, stem + ".m4a");
        var n = 2;
        // If the .m4a and "-2" files both exist, the loop returns the "-3" name.
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{stem}-{n}.m4a");
            n++;
        }
        return path;
    }

    /// <summary>When a recording actually started — from its file name, else the file's creation time.</summary>
    public static DateTimeOffset StartTimeOf(string audioPath)
    {
        if (Core.Logic.RecordingName.Date(Path.GetFileName(audioPath)) is { } d) return new DateTimeOffset(d);
        // Falls back to the file's creation time, and to the current time if even that can't be
        // read.
        try { return File.GetCreationTime(audioPath); } catch { return DateTimeOffset.Now; }
    }

    public void Dispose() => _backend.Dispose();
}
