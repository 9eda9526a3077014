using System.Globalization;
using System.Text.RegularExpressions;

namespace Dallavel.Core.Logic;

/// <summary>
/// Recording files are named "&lt;prefix&gt;_yyyyMMdd_HHmmss[-N].ext" ("veldalio", the older
/// "dallavel", or "import").
/// </summary>
public static class RecordingName
{
    static readonly Regex Stamp = new(@"^[^_]+_(\d{8}_\d{6})(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>The local time in the name, or null when the name carries none.</summary>
    public static DateTime? Date(string fileName)
    {
        var match = Stamp.Match(fileName ?? "");
        if (!match.Success) return null;
        return DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var date) ? date : null;
    }
}
