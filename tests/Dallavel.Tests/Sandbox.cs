using System.Runtime.CompilerServices;

namespace Dallavel.Tests;

// Every test run keeps its profile (settings, credentials, library) out of the user's own.
internal static class Sandbox
{
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELDALIO_PROFILE_ROOT")))
            Environment.SetEnvironmentVariable("VELDALIO_PROFILE_ROOT", Directory.CreateTempSubdirectory("veldalio-tests-").FullName);
    }
}
