/*
 * Immutable snapshot of a recording session's state; Idle is the value before any session starts,
 * and with-expressions derive updated copies.
 */
namespace Dallavel.Audio.Windows.Recording;

public sealed record RecordingSnapshot(
    RecordingPhase Phase,
    DateTimeOffset? StartedUtc,
    TimeSpan Elapsed,
    string? OutputPath,
    CaptureMode CaptureMode,
    int? TargetPid,
    string? RenderDeviceName,
    string? CaptureDeviceName,
    AecStatus AecStatus,
    string? StatusMessage,
    string? ErrorMessage,
    bool MicrophoneOn = false,
    bool MicrophoneLost = false,
    bool SystemAudioOn = true
)
{
    /// <summary>
    /// Idle leaves the three trailing flags at their defaults: microphone off, not lost, system
    /// audio on.
    /// </summary>
    public static readonly RecordingSnapshot Idle = new RecordingSnapshot(
        Phase: RecordingPhase.Idle,
        StartedUtc: null,
        Elapsed: TimeSpan.Zero,
        OutputPath: null,
        CaptureMode: CaptureMode.DeviceLoopback,
        TargetPid: null,
        RenderDeviceName: null,
        CaptureDeviceName: null,
        AecStatus: AecStatus.Disabled,
        StatusMessage: null,
        ErrorMessage: null
    );

    /// <summary>
    /// Redeclaring these replaces the generated positional properties; the initializer copies the
    /// constructor argument, so construction and deconstruction behave as before.
    /// </summary>
    public bool MicrophoneOn { get; init; } = MicrophoneOn;
    public bool MicrophoneLost { get; init; } = MicrophoneLost;
    public bool SystemAudioOn { get; init; } = SystemAudioOn;
}
