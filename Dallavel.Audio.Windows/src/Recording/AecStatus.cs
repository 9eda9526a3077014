namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Why an echo-cancellation reference was (or wasn't) in force for a recording side
/// at Start(). Values are stable; do not re-order.
/// </summary>
public enum AecStatus
{
    /// <summary>A reference was wired AND the native AEC core initialised.</summary>
    Active = 0,

    /// <summary>No reference in force on this side.</summary>
    Disabled = 1,

    /// <summary>A reference was wired but the native AEC core could not be created
    /// (e.g. native DLL missing).</summary>
    NativeUnavailable = 2,

    Requested = 3,
    UnsupportedDevice = 4,
    Failed = 5,
    Engaged = Active,
}
