using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallavel.Core.Logic;

/// The default interface locale for someone who has not chosen one.
public static class AutoLocaleDefaults
{
    private const string English = "en-US";
    private const string Chinese = "zh-CN";
    private const string Taiwan = "zh-TW";

    /// Finds the first supported locale that is the preferred language or sits under it, then decides
    /// which locale is the second choice.
    ///
    /// English is followed by Chinese, and any other match by English. When nothing matches at all,
    /// Chinese comes first and English second. Candidates that are not supported are dropped.
    public static IReadOnlyList<string> Candidates(
        IReadOnlyList<string> preferredLanguages,
        IReadOnlyList<string> supported)
    {
        // At most two locales come back: the first match, then one fallback.
        var result = new List<string>(2);
        foreach (var preferred in preferredLanguages)
        {
            var match = Match(preferred, supported);
            if (match is not null)
            {
                result.Add(match);
                // Only the first preferred language that matches counts; later preferences are
                // never consulted.
                break;
            }
        }

        // Empty preferences, or none that match, give Chinese then English.
        if (result.Count == 0)
        {
            result.Add(Chinese);
            result.Add(English);
        }
        else if (result[0] == English)
        {
            result.Add(Chinese);
        }
        else
        {
            result.Add(English);
        }

        // Runs last, so a fallback the list does not carry is dropped here. The result can then
        // hold one locale or none.
        result.RemoveAll(locale => !supported.Contains(locale));
        return result;
    }

    /// Matches `zh-Hans-CN`, `zh-CN` and `zh` to `zh-CN`; `zh-Hant-TW`, `zh-TW` and `zh-HK` to `zh-TW`.
    public static string? Match(string preferred, IReadOnlyList<string> supported)
    {
        // Lower-cased, so `ZH-Hant` and `zh-hant` resolve alike.
        var tag = preferred.ToLowerInvariant();
        if (tag.StartsWith("zh", StringComparison.Ordinal))
        {
            var locale = tag.Contains("hant", StringComparison.Ordinal)
                         || tag.EndsWith("-tw", StringComparison.Ordinal)
                         || tag.EndsWith("-hk", StringComparison.Ordinal)
                         || tag.EndsWith("-mo", StringComparison.Ordinal)
                ? Taiwan
                : Chinese;
            // When the chosen script is not supported, the first supported `zh` locale of either
            // script is used.
            return supported.Contains(locale) ? locale : FirstWithPrefix(supported, "zh");
        }

        // Only the first two characters count: `en-GB` becomes `en` and picks the first supported
        // locale starting with it, such as `en-US`.
        var language = tag.Length <= 2 ? tag : tag[..2];
        return FirstWithPrefix(supported, language);
    }

    private static string? FirstWithPrefix(IReadOnlyList<string> supported, string prefix)
    {
        foreach (var locale in supported)
        {
            if (locale.ToLowerInvariant().StartsWith(prefix, StringComparison.Ordinal))
            {
                return locale;
            }
        }

        return null;
    }
}
