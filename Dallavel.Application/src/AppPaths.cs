namespace Dallavel.Application;

/// <summary>
/// Path constants that cross Core/Transcription/Cloud call sites. The data folder
/// itself lives in `Dallavel.Core.Storage.DataFolders` so Core can own it; this
/// class re-exposes <see cref="ProfileRoot"/> / <see cref="DefaultLibraryRoot"/>
/// because every existing Dallavel.Application caller already reads them from here.
/// </summary>
public static class AppPaths
{
    /// <summary>The app's data folder root — the user profile, matching Dallavel's
    /// `FileManager.ProjectDirectoryURL`. Recordings/project files, settings
    /// (`LaunchPrefs.plist`, `WorkingPaths.json`, HF ledger), and legacy `Application
    /// Support/Dallavel/` content all live under this path. Forwards to the canonical
    /// source in <c>Dallavel.Core.Storage.DataFolders</c> — see that file for the
    /// migration contract.</summary>
    public static string ProfileRoot => Dallavel.Core.Storage.DataFolders.ProfileRoot;

    /// <summary>`<ProfileRoot>/Documents` — the macOS native Documents location, and
    /// where a fresh install's library lives (without this, new installs
    /// scattered library folders at the profile root). Forwards
    /// to <c>Dallavel.Core.Storage.DataFolders</c>.</summary>
    public static string DefaultLibraryRoot => Dallavel.Core.Storage.DataFolders.DocumentsRoot;
}
