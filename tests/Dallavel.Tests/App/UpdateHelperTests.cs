/*
 * Checks the update helper's setup and first refusal. PrepareHelper copies the platform's
 * executable and its dll from the app folder into a "host" folder inside a work folder under the
 * profile's updates directory. RunAsync on that work folder's plan fails with code 1 and writes
 * the reason to result.txt.
 */
using Dallavel.Application;
using Dallavel.Application.Updates;

namespace Dallavel.Tests.App;

public class UpdateHelperTests
{
    [Fact]
    public async Task HelperCopiesThisSystemsExecutableAndItsRunRefusesAnUnsignedManifest()
    {
        var app = Directory.CreateTempSubdirectory().FullName;
        var exe = OperatingSystem.IsWindows() ? "Veldalio.exe" : "Veldalio";
        foreach (var name in new[] { exe, "Veldalio.dll", "notes.txt" }) File.WriteAllText(Path.Combine(app, name), "");
        // The work folder sits under the profile's updates directory, the only place where the
        // helper accepts a plan.
        var work = Directory.CreateDirectory(Path.Combine(AppPaths.ProfileRoot, "updates", Guid.NewGuid().ToString("N"))).FullName;

        // The plan carries a manifest with an empty payload and an empty signature, so only the
        // signature check can stop it.
        var helper = UpdateInstaller.PrepareHelper(new UpdatePlan(app, Path.Combine(work, "update.zip"),
            "{\"payload\":{},\"signature\":\"\"}", Environment.ProcessId, Path.Combine(app, exe)), work);

        Assert.Equal(Path.Combine(work, "host", exe), helper);
        // notes.txt is not copied, while the executable and Veldalio.dll are.
        Assert.Equal([exe, "Veldalio.dll"], Directory.GetFiles(Path.Combine(work, "host")).Select(Path.GetFileName).Order());
        // The test writes no plan.json itself, so the plan read here is the one PrepareHelper left
        // in the work folder.
        Assert.Equal(1, await UpdateInstaller.RunAsync(Path.Combine(work, "plan.json")));
        // Past the plan's location and target checks, the code's own signature check refuses it.
        Assert.Equal("Update signature verification failed", File.ReadAllText(Path.Combine(work, "result.txt")));
    }
}
