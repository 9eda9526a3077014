/*
 * Tests licensing against a stub license server started for each test instance. A refused
 * activation leaves the device unlicensed and stores nothing, and a stored token whose signature
 * does not verify is not honoured on an offline boot.
 */
using Dallavel.Application.Licensing;
using Dallavel.Stubs.Servers;

namespace Dallavel.Tests.Application;

public sealed class LicenseServiceTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("appl-license-").FullName;
    readonly StubServer _server = StubServer.Start("license");

    /// <summary>
    /// Each call builds a fresh service over the same temp root and stub server, with fixed device
    /// details.
    /// </summary>
    LicenseService Service() => new(_root, "device-1", "Test PC", "1.0.0.0", "Linux",
        new HttpClient { BaseAddress = new Uri(_server.BaseUrl) });

    [Fact]
    public async Task RefusingServerLeavesTheDeviceUnlicensedAndActivationFailsWithItsCode()
    {
        var license = Service();

        await license.BootAsync();
        // The server's refusal code comes back as the result's Message.
        var result = await license.ActivateAsync("ab12 – cd34");

        Assert.Equal(LicenseStatus.NotLicensed, license.State.Status);
        Assert.False(license.IsUsable);
        Assert.False(result.Activated);
        Assert.Equal("license_not_found", result.Message);
        // A failed activation writes no license file.
        Assert.False(File.Exists(Path.Combine(_root, "license.json")));
    }

    [Fact]
    public async Task StoredTokenWithoutAValidSignatureIsNotHonoured()
    {
        File.WriteAllText(Path.Combine(_root, "license.json"), """
            {"payload":{"v":1,"productId":"dallavel","deviceId":"device-1","licenseKey":"AB12-CD34","email":"a@b.c",
             "purchaseDate":"2026-01-01","updatesUntil":"2099-01-01","issuedAt":"2026-01-01","validUntil":"2099-01-01"},
             "signature":"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=="}
            """);
        var license = Service();

        // With no network and no usable stored token, the status becomes TrialCheckRequired.
        await license.BootAsync(allowNetwork: false);

        Assert.Equal(LicenseStatus.TrialCheckRequired, license.State.Status);
        Assert.False(license.IsUsable);
    }

    public void Dispose()
    {
        // The server is stopped before the temp folder is removed.
        _server.Dispose();
        Directory.Delete(_root, true);
    }
}
