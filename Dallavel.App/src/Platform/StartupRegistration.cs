namespace Dallavel.App.Platform;

/// <summary>
/// Launch at login. Windows: the user's Run key; a packaged app's startup task is the system's, so
/// the stored preference stands. Elsewhere: the XDG autostart entry.
/// </summary>
public static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "Veldalio";

    static string AutostartFile => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "veldalio.desktop");

    // The command that starts this app again; under the dotnet host, with the app's assembly.
    static string Command =>
        Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet"
            ? $"\"{Environment.ProcessPath}\" \"{typeof(StartupRegistration).Assembly.Location}\""
            : $"\"{Environment.ProcessPath}\"";

    public static bool GetEnabled(bool storedValue)
    {
        if (PackageIdentity.IsPackaged) return storedValue;
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name) is not null;
        return File.Exists(AutostartFile);
    }

    /// <summary>Throws when the entry cannot be written or removed.</summary>
    public static void SetEnabled(bool enabled)
    {
        if (PackageIdentity.IsPackaged) return;
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue(Name, Command);
            else key.DeleteValue(Name, false);
            return;
        }
        if (!enabled)
        {
            File.Delete(AutostartFile);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
        File.WriteAllText(AutostartFile,
            "[Desktop Entry]\nType=Application\nName=Veldalio\nExec=" + Command + "\nX-GNOME-Autostart-enabled=true\n");
    }
}
