namespace Dallavel.Audio.Windows.Recording;

/// <summary>The loopback-source mode a recording started in: per-process loopback
/// or device loopback. Enum order is stable (0/1).</summary>
public enum CaptureMode
{
    /// <summary>
    /// Same declaration order as LoopbackSourceFactory.Mode; new members go after these two.
    /// </summary>
    ProcessLoopback = 0,
    DeviceLoopback = 1,
}
