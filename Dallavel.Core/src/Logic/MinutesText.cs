namespace Dallavel.Core.Logic;

/// <summary>
/// Line and space handling shared by the minutes parsers.
/// </summary>
public static class MinutesText
{
    static readonly string[] LineBreaks = { "\r\n", "\n", "\r" };

    /// <summary>The lines of <paramref name="text"/>, empty ones kept.</summary>
    public static IEnumerable<string> Lines(string text) => text.Split(LineBreaks, StringSplitOptions.None);

    /// <summary>Trims white space at both ends, the ideographic space and no-break space included.</summary>
    public static string TrimSpaces(string s) => s.Trim();

    public static bool IsBlank(string s) => TrimSpaces(s).Length == 0;
}
