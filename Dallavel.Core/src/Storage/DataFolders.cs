namespace Dallavel.Core.Storage;

/// <summary>
/// Where Veldalio keeps its working folder.
///
/// The folder used to carry the product's older name. Both names are still resolved, and
/// <see cref="Migrate"/> renames the old one to the new one.
///
/// Resolution is per-folder by design: if <c>Veldalio</c> already exists, that is where you are and
/// <c>Dallavel</c> is ignored.
/// </summary>
public static class DataFolders
{
    public const string Name = "Veldalio";

    public const string LegacyName = "Dallavel";

    /// <summary>
    /// Test hook — set this to keep a sandbox off the real library.
    /// </summary>
    public const string ProfileVariable = "VELDALIO_PROFILE_ROOT";

    static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);

    static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The folder named by <see cref="ProfileVariable"/>, or null when it is not set.</summary>
    public static string? ProfileOverride
    {
        get
        {
            var sandbox = Environment.GetEnvironmentVariable(ProfileVariable);
            // An empty value counts as unset. A set value is used as the profile root exactly as
            // given, without Name appended.
            return string.IsNullOrEmpty(sandbox) ? null : sandbox;
        }
    }

    /// <summary>The folder transcripts, model cache, settings and the log live in.</summary>
    public static string ProfileRoot => ProfileOverride ?? Resolve(LocalData);

    /// <summary>
    /// The working folder inside the Documents library, resolved the same way as
    /// <see cref="ProfileRoot"/>, and inside the sandbox when <see cref="ProfileVariable"/> is set.
    /// See <see cref="IsLegacyDocumentsRoot"/>.
    /// </summary>
    public static string DocumentsRoot => Resolve(ProfileOverride ?? Documents);

    /// <summary>
    /// Returns parent\Name when it exists, else parent\LegacyName when that exists, else
    /// parent\Name anyway. Nothing is created. A parent holding both folders always yields Name,
    /// even when only LegacyName has data.
    /// </summary>
    public static string Resolve(string parent)
    {
        var current = Path.Combine(parent, Name);
        if (Directory.Exists(current)) return current;

        var legacy = Path.Combine(parent, LegacyName);
        return Directory.Exists(legacy) ? legacy : current;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is the LEGACY NAME inside the Documents library.
    ///
    /// Matching on the LEAF would condemn a legitimate folder of that name living elsewhere, so this
    /// compares whole resolved paths.
    /// </summary>
    public static bool IsLegacyDocumentsRoot(string? path)
    {
        // GetFolderPath returns an empty string when Documents is unavailable. Comparing anyway
        // would resolve LegacyName against the current directory and could match an unrelated
        // folder.
        if (string.IsNullOrWhiteSpace(path) || Documents.Length == 0) return false;
        try
        {
            // Trimming the trailing separator makes "...\LegacyName\" equal "...\LegacyName". Case
            // is ignored, so a differently cased spelling still matches.
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(Documents, LegacyName))),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath rejects cannot be the Documents folder, so it is simply not a
            // match.
            return false;
        }
    }

    /// <summary>
    /// Moves one folder's Dallavel home to its Veldalio home, once.
    ///
    /// <see cref="Directory.Move"/> is the whole trick: on one volume it is a rename, so nothing is copied.
    ///
    /// Never touches a Veldalio folder that already exists: when the old folder still holds files
    /// too, that case is reported instead of resolved.
    /// </summary>
    public static Move? Migrate(string parent)
    {
        // Documents can come back as an empty string. With no parent there is nothing to move.
        if (string.IsNullOrEmpty(parent)) return null;

        var legacy = Path.Combine(parent, LegacyName);
        var current = Path.Combine(parent, Name);

        try
        {
            if (!Directory.Exists(legacy)) return null;

            if (!Directory.Exists(current))
            {
                // Throws IOException across volumes, or if the target appeared since the check.
                // Both cases end below as a reported, not-done Move.
                Directory.Move(legacy, current);
                return new Move(legacy, current, true, null);
            }

            // When the old folder is non-empty beside an existing new one, neither is touched and
            // the caller gets Done false.
            if (Directory.EnumerateFileSystemEntries(legacy).Any())
                return new Move(legacy, current, false, "both folders exist; the old one still holds files");

            // The new one is already there and the old one is empty.
            Directory.Delete(legacy);
            // Returns null, as when there was no old folder, because an empty leftover needs no
            // report. The delete is not recursive, so anything written into the folder meanwhile
            // makes it throw and be reported instead.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Move(legacy, current, false, ex.Message);
        }
    }

    /// <summary>
    /// Migrates the Local parent — transcripts, models, settings, the log — and the Documents parent
    /// together.
    ///
    /// Skipped outright while <see cref="ProfileOverride"/> is set, so a sandbox never renames the
    /// real library.
    /// </summary>
    public static IReadOnlyList<Move> MigrateUserFolders()
    {
        if (ProfileOverride is not null) return Array.Empty<Move>();

        // Local runs first, then Documents. OfType drops the nulls, so the list holds only moves
        // done or refused. It is empty when there was nothing to do.
        return new[] { Migrate(LocalData), Migrate(Documents) }.OfType<Move>().ToList();
    }

    /// <param name="Done">
    /// False when the move did not happen; <paramref name="Problem"/> says why.
    /// </param>
    public sealed record Move(string From, string To, bool Done, string? Problem);
}
