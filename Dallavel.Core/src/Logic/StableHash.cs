using System.Text;

namespace Dallavel.Core.Logic;

/// <summary>Hashes that have to agree with macOS, where the same helpers live.</summary>
public static class StableHash
{
    public static string Hex(string text)
    {
        // 64-bit FNV-1a over UTF-8 bytes. The multiply must wrap modulo 2^64; in a checked context
        // it would throw instead.
        const ulong basis = 14695981039346656037;
        const ulong prime = 1099511628211;
        var hash = basis;
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            hash *= prime;
        }
        // Always 16 lowercase hex digits, zero-padded, so keys have a fixed width.
        return hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The key is the file name, "::", then the hash of the normalized content.
    /// </summary>
    public static string MacActionKey(string fileName, string content) => $"{fileName}::{Hex(NormalizedContent(content))}";

    /// <summary>
    /// Runs of whitespace to one space, lowercased the Unicode way (Turkish capital İ to i plus a dot
    /// rather than the invariant i, which is what Swift does).
    /// </summary>
    public static string NormalizedContent(string content)
    {
        var lowered = LowercasedLikeSwift(content);
        var builder = new StringBuilder(lowered.Length);
        var pendingSpace = false;
        foreach (var c in lowered)
        {
            // Leading whitespace is dropped because the builder is still empty, and trailing
            // whitespace is never written. So "  A\t\tB " becomes "a b".
            if (IsMacWhitespace(c)) pendingSpace = builder.Length > 0;
            else
            {
                if (pendingSpace) builder.Append(' ');
                pendingSpace = false;
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    public static bool IsMacWhitespace(char c) => c switch
    {
        ' ' or '\n' or '\t' or '\r' or '\v' or '\f' or '\u0085' or '\u00A0' or '\u1680' or '\u2028' or '\u2029' or '\u202F' or '\u205F'
            or '\u3000' => true,
        >= '\u2000' and <= '\u200B' => true,
        _ => false
    };

    private static string LowercasedLikeSwift(string text)
    {
        // ToLowerInvariant maps İ (U+0130) to a single i; Unicode lowercasing gives “i” followed by a
        // combining dot, which is what Swift's String.lowercased() produces.
        return text.Replace("İ", "i̇", StringComparison.Ordinal).ToLowerInvariant();
    }
}
