using System.Security.Cryptography;
using System.Text;

namespace Dallavel.Application.Licensing;

/// <summary>
/// Where this device keeps its licence files, and how it names itself to the licence server.
/// </summary>
public static class LicenseIdentity
{
    /// <summary>license.json, trial.json, trial-firstseen.txt and last-seen.txt live here.</summary>
    public static string StoreRoot => Path.Combine(AppPaths.ProfileRoot, "license");

    /// <summary>
    /// Stable for this machine, since tokens are bound to it: the OS machine id where there is
    /// one, else the machine name, hashed so the raw id never leaves the device.
    /// </summary>
    public static string DeviceId()
    {
        string raw;
        try { raw = File.ReadAllText("/etc/machine-id").Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { raw = ""; }
        if (raw.Length == 0) raw = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LicenseService.ProductId + ":" + raw))).ToLowerInvariant();
    }

    /// <summary>The name shown for this device on the licence server.</summary>
    public static string DeviceLabel() => Environment.MachineName;
}
