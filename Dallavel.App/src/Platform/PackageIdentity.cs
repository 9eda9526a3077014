using System.Runtime.InteropServices;

namespace Dallavel.App.Platform;

/// <summary>Whether the app runs with an MSIX package identity (Store install); never off Windows.</summary>
public static class PackageIdentity
{
    const int NoPackage = 15700; // APPMODEL_ERROR_NO_PACKAGE

    public static bool IsPackaged { get; } = OperatingSystem.IsWindows() && HasPackage();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, char[]? name);

    static bool HasPackage()
    {
        int length = 0;
        try { return GetCurrentPackageFullName(ref length, null) != NoPackage; }
        catch (EntryPointNotFoundException) { return false; }
    }
}
