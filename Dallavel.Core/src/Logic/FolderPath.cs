namespace Dallavel.Core.Logic;

using System.Globalization;

/// <summary>
/// Folder paths, joined by "/" from the root. New folders nest at most
/// <see cref="MaxDepth"/> levels deep, but deeper paths are still accepted.
/// </summary>
public static class FolderPath
{
    /// <summary>The depth new folders may reach; deeper paths still work.</summary>
    public const int MaxDepth = 3;

    /// <summary>
    /// Characters common file systems reject in names, plus "/", which separates components here.
    /// </summary>
    private static readonly char[] BadNameCharacters = ['/', ':', '\\', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Empty entries are dropped, so "A//B" has two components and "/A/" has one.
    /// </summary>
    public static IReadOnlyList<string> Components(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    public static string Join(IEnumerable<string> parts) =>
        string.Join("/", parts);

    public static string Child(string name, string parent) =>
        string.IsNullOrEmpty(parent) ? name : parent + "/" + name;

    /// <summary>The containing folder, or null at the root.</summary>
    public static string? Parent(string path)
    {
        var parts = Components(path);
        // A one-component path has no parent, the same answer as the root.
        return parts.Count > 1 ? Join(parts.Take(parts.Count - 1)) : null;
    }

    public static string Name(string path)
    {
        var parts = Components(path);
        // A path with no components, such as "" or "/", comes back unchanged.
        return parts.Count > 0 ? parts[^1] : path;
    }

    /// <summary>
    /// Never below 1, so a root-level name and an empty path are both depth 1. With MaxDepth 3,
    /// only depths 1 and 2 can take children.
    /// </summary>
    public static int Depth(string path) => Math.Max(1, Components(path).Count);

    public static bool CanHaveChildren(string path) => Depth(path) < MaxDepth;

    /// <summary>Breadcrumb form, unambiguous unlike "A/B".</summary>
    public static string Display(string path) =>
        string.Join(" / ", Components(path));

    /// <summary>True if <paramref name="path"/> is the ancestor or inside it.</summary>
    public static bool IsSameOrInside(string path, string ancestor) =>
        path == ancestor || path.StartsWith(ancestor + "/", StringComparison.Ordinal);

    /// <summary>
    /// The library-wide filter's match: null shows everything, "" only
    /// root-level content, otherwise the folder and everything inside it.
    /// </summary>
    public static bool Matches(string? folder, string? selection)
    {
        if (selection == null)
            return true;
        // An empty selection matches only content with no folder at all.
        if (selection.Length == 0)
            return folder == null;
        return folder != null && IsSameOrInside(folder, selection);
    }

    /// <summary>
    /// Cleans a folder name. It trims the name and strips control characters
    /// and characters that file systems reject. It drops leading dots and
    /// truncates at a text element boundary, so a composed character
    /// survives. It prefixes a reserved Windows device name with "_". This
    /// last step runs last, so a truncation can never re-create a reserved
    /// name. It may return "", and callers decide what blank means.
    /// </summary>
    public static string CleanName(string raw)
    {
        // Trimmed before and after stripping, so "  ..a b " becomes "a b".
        string value = new string([.. raw.Trim().Where(c => !char.IsControl(c) &&
            Array.IndexOf(BadNameCharacters, c) < 0)]).TrimStart('.').Trim();
        var info = new StringInfo(value);
        // The limit counts text elements, not UTF-16 code units.
        if (info.LengthInTextElements > 80)
            value = info.SubstringByTextElements(0, 80);
        // Truncation can strand a trailing dot or space. A reserved name
        // ("CON") names a device on Windows instead of a file.
        value = value.TrimEnd('.', ' ');
        return IsWindowsDeviceName(value) ? "_" + value : value;
    }

    private static bool IsWindowsDeviceName(string name)
    {
        // Only the part before the first dot is checked, so "con.txt" and "CON .x" are both
        // reserved.
        int dot = name.IndexOf('.');
        string reserved = (dot < 0 ? name : name[..dot]).TrimEnd(' ').ToUpperInvariant();
        if (reserved is "CON" or "PRN" or "AUX" or "NUL")
            return true;
        // Only COM1 to COM9 and LPT1 to LPT9 match here; COM0 and COM10 do not.
        if (reserved.Length == 4 && (reserved.StartsWith("COM", StringComparison.Ordinal) ||
            reserved.StartsWith("LPT", StringComparison.Ordinal)))
        {
            char d = reserved[3];
            return d >= '1' && d <= '9';
        }
        return false;
    }

    /// <summary>
    /// <paramref name="key"/> with <paramref name="old"/> replaced by
    /// <paramref name="renamed"/>, where <paramref name="old"/> is the key
    /// itself or one of its ancestors. Otherwise it returns null.
    /// </summary>
    public static string? Rekeyed(string key, string old, string renamed)
    {
        if (key == old)
            return renamed;
        // The "/" keeps "AB/c" from matching old "A". For example, key "A/B/C" with old "A/B"
        // renamed to "X" gives "X/C".
        return key.StartsWith(old + "/", StringComparison.Ordinal)
            ? renamed + key[old.Length..]
            : null;
    }

    /// <summary>
    /// The paths depth-first from the root, each folder before its children.
    /// A path whose parent is not listed counts as root-level. Within a
    /// group of siblings, the paths listed in <paramref name="order"/> come
    /// first, in that order. The rest are sorted by
    /// <paramref name="alphabetical"/>, which by default is the current
    /// culture, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> Ordered(IEnumerable<string> all,
        IEnumerable<string> order, IComparer<string>? alphabetical = null)
    {
        alphabetical ??= StringComparer.CurrentCultureIgnoreCase;
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        int n = 0;
        // When a path is listed twice in order, its first position wins.
        foreach (string path in order)
            rank.TryAdd(path, n++);
        var paths = all.ToList();
        var set = new HashSet<string>(paths, StringComparer.Ordinal);
        // Each path under its parent, or under "" when the parent is not listed.
        var children = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (string path in paths)
        {
            // A path whose parent is missing from all is filed under "" and shown at root level.
            string parent = Parent(path) is { } p && set.Contains(p) ? p : "";
            if (!children.TryGetValue(parent, out var group))
                children[parent] = group = [];
            group.Add(path);
        }

        // Depth-first: the ranked siblings first, in rank order, then the
        // rest alphabetically.
        var result = new List<string>(paths.Count);
        void Descend(string folder)
        {
            if (!children.TryGetValue(folder, out var group))
                return;
            // Every unranked path gets 0 for the rank key, so the alphabetical comparer alone
            // orders them.
            foreach (string path in group.OrderBy(p => rank.ContainsKey(p) ? 0 : 1)
                .ThenBy(p => rank.TryGetValue(p, out int r) ? r : 0)
                .ThenBy(p => p, alphabetical))
            {
                result.Add(path);
                Descend(path);
            }
        }
        Descend("");
        return result;
    }

    /// <summary>The stem, or the first of stem-2, stem-3, … that is not
    /// taken.</summary>
    public static string FreeStem(string stem, Func<string, bool> taken)
    {
        if (!taken(stem))
            return stem;
        // Tries stem-2 through stem-999, then falls back to an 8-character upper-case random
        // suffix.
        for (int n = 2; n < 1000; n++)
        {
            string candidate = $"{stem}-{n}";
            if (!taken(candidate))
                return candidate;
        }
        return stem + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    }

    /// <summary>The calendar-month folder name, <c>yyyy-MM</c>, in the
    /// given time zone (local by default).</summary>
    public static string MonthName(DateTimeOffset date, TimeZoneInfo? timeZone = null)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(date, timeZone ?? TimeZoneInfo.Local);
        // Invariant culture keeps the digits ASCII, and D4 pads the year to four digits.
        return string.Create(CultureInfo.InvariantCulture, $"{local.Year:D4}-{local.Month:D2}");
    }

    /// <summary>The items grouped by their month's folder name, newest
    /// first.</summary>
    public static IReadOnlyList<(string Month, IReadOnlyList<T> Items)> ByMonth<T>(
        IEnumerable<T> items, Func<T, DateTimeOffset> date, TimeZoneInfo? timeZone = null) =>
        items.GroupBy(item => MonthName(date(item), timeZone), StringComparer.Ordinal)
            .OrderByDescending(group => group.Key, StringComparer.Ordinal)
            .Select(group => (group.Key, (IReadOnlyList<T>)group.ToList()))
            .ToList();
}
