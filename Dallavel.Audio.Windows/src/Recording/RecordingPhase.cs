namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Recording lifecycle phase. Reported through to the UI so the user can see
/// "stalled but auto-recovering" vs "completely dead" without reading log files.
/// </summary>
public enum RecordingPhase
{
    /// <summary>No recording active. UI is back to ready/permission state.</summary>
    Idle,
    /// <summary>Start() called; coordinator is opening devices.</summary>
    Starting,
    /// <summary>Both captures open and writing. The "happy path" state.</summary>
    Recording,
    /// <summary>A capture device was lost and the recording is waiting for it to
    /// come back.</summary>
    Reconnecting,
    /// <summary>Stop() called; finalising the recording.</summary>
    Stopping,
    /// <summary>Terminal failure. UI shows error, user must press again.</summary>
    Failed,
    /// <summary>User has paused recording via the UI. Resuming transitions back to
    /// <see cref="Recording"/>; stopping from this phase finalises normally.</summary>
    Paused,
    /// <summary>Recording while transcription runs alongside it (tray state).</summary>
    TranscribeWhileRecording,

    // Names the application layer uses for the phases above.
    WaitingForSource = Starting,
    Finalizing = Stopping,
    Finalized = Idle,
    Completed = Idle,
    Faulted = Failed,
}

/// <summary>
/// Why the death watchdog declared a capture leg dead. Raised by RecorderWatchdog, once per
/// watchdog. MicStopped covers any capture source that stops running.
/// </summary>
public enum RecordingDeathReason
{
    /// <summary>The dual-track writer left its writing state without a finalize
    /// request.</summary>
    WriterNotWriting = 0,

    /// <summary>The microphone capture no longer reports running.</summary>
    MicStopped = 1,

    /// <summary>The recording file on disk stopped growing.</summary>
    FileStagnant = 2,
}
