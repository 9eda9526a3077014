/*
 * Builds the vendor's product, changelog and feedback page addresses for a UI language.
 */
namespace Dallavel.Core.Logic;

public static class SiteLinks
{
    private const string Site = "https://vendor-site.example";

    /// <summary>
    /// Only "zh" adds a /zh segment before the path; every other value gets the unprefixed page.
    /// </summary>
    private static string Page(string path, string language) => Site + (language == "zh" ? "/zh" : "") + path;

    public static string Product(string language) => Page("/software/veldalio/", language);
    public static string Changelog(string language) => Page("/software/veldalio/changelog/windows/", language);
    public static string Feedback(string language) => Page("/software/veldalio/feedback/", language);
}
