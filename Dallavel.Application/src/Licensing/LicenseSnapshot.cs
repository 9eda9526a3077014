/*
 * Immutable license state with optional expiry, email and message.
 */
namespace Dallavel.Application.Licensing;

public sealed record LicenseSnapshot(
    LicenseStatus Status, DateTimeOffset? ExpiresAt = null,
    string? Email = null, string? Message = null)
{
    /// <summary>
    /// True only for Licensed; every other status counts as unlicensed.
    /// </summary>
    public bool IsLicensed => Status == LicenseStatus.Licensed;
}
