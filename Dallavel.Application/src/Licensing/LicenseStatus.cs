namespace Dallavel.Application.Licensing;

/// <summary>
/// The authorization state of this device. The later names are the licence window's words for
/// the same states.
/// </summary>
public enum LicenseStatus
{
    Checking,
    TrialCheckRequired,
    Trial,
    TrialExpired,
    Licensed,
    LicenseExpired,
    Revoked,

    Unknown = Checking,
    NotLicensed = TrialCheckRequired,
    Trialing = Trial,
    TrialEnded = TrialExpired,
    Expired = LicenseExpired,
}
