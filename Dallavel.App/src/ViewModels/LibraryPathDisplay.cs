using System;

namespace Dallavel.App.ViewModels;

/// <summary>
/// How a library path is written when it is shown: the data directory as one short word instead of
/// its full path.
/// </summary>
public static class LibraryPathDisplay
{
    /// <summary>
    /// Stored in saved paths, so changing this text stops Expand recognising values saved under the
    /// old one.
    /// </summary>
    public const string DataDirectoryAlias = "%VELDALIO_DATA%";

    /// <summary>
    /// <paramref name="path"/> with the data directory written as <see cref="DataDirectoryAlias"/>,
    /// or unchanged when it is not under the data directory at all.
    /// Works on the text, by whole path components.
    /// </summary>
    public static string Shorten(string path, string profileRoot)
    {
        // The root's trailing separator is dropped, so the rest keeps its leading one. For
        // example, C:\data\ and C:\data\a.wav give %VELDALIO_DATA%\a.wav.
        var root = profileRoot.TrimEnd('\\', '/');
        if (!HasRoot(path, root)) return path;
        return DataDirectoryAlias + path[root.Length..];
    }

    /// <summary>The inverse of <see cref="Shorten"/>: the saved value back to a real path. Anything
    /// that is not an alias is already one and passes through.</summary>
    public static string Expand(string path, string profileRoot)
    {
        if (!HasRoot(path, DataDirectoryAlias)) return path;
        var root = profileRoot.TrimEnd('\\', '/');
        // The alias resolves against the root passed now, not the one it was shortened with.
        return root + path[DataDirectoryAlias.Length..];
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> itself or lies under it,
    /// by whole components — <c>%VELDALIO_DATA%x</c> is not under <c>%VELDALIO_DATA%</c>.</summary>
    private static bool HasRoot(string path, string root) =>
        root.Length > 0
        && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
        && (path.Length == root.Length || path[root.Length] is '/' or '\\');
}
