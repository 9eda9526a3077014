namespace Dallavel.Core.Storage;

/// <summary>
/// What reading a sidecar found. Ok and Complete are other names for Valid, Corrupted for Invalid.
/// </summary>
public enum SidecarState
{
    Missing,
    Valid,
    Invalid,
    BusyOrUnstable,

    Ok = Valid,
    Complete = Valid,
    Corrupted = Invalid,
}
