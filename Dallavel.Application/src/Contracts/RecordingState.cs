using Dallavel.Audio.Windows.Recording;

namespace Dallavel.Application.Contracts;

/// <summary>
/// Immutable recording state for display, field for field the recorder's snapshot. Change it with
/// a with-expression.
/// </summary>
public sealed record RecordingState(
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
    bool SystemAudioOn = true)
{
    /// <summary>No recording: microphone off and system audio on, from the parameter defaults.</summary>
    public static readonly RecordingState Idle = new(
        RecordingPhase.Idle, null, TimeSpan.Zero, null, CaptureMode.DeviceLoopback, null, null, null,
        AecStatus.Disabled, null, null);
}
