/*
 * Classifies a failure as worth one retry after a fixed three-second wait, judging from an error
 * message, an HTTP status, or an exception and its inner exceptions; the message and exception
 * checks share one status list.
 */
using System.Net;

namespace Dallavel.Core.Logic;

/// <summary>
/// What we are willing to wait three seconds for, once.
/// </summary>
public static class RetryPolicy
{
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(3);
    public const int Retries = 1;

    public static bool IsTransient(string message)
    {
        var text = MinutesText.TrimSpaces(message ?? "").ToLowerInvariant();
        foreach (var code in StatusCodes)
        {
            var digits = code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A code counts only at the very start of the normalized message, so "503: busy" and
            // "http 503" match while "error 503" falls through to the word check.
            if (text.StartsWith(digits + ":", StringComparison.Ordinal)
                || text.StartsWith(digits + " ", StringComparison.Ordinal)
                || text == digits
                || text.StartsWith("http " + digits, StringComparison.Ordinal)) return true;
        }
        // Matching is by lowercase substring, so "throttl" covers both "throttled" and
        // "throttling".
        return Words.Any(word => text.Contains(word, StringComparison.Ordinal));
    }

    public static bool IsTransient(HttpStatusCode status) => IsTransientStatus((int)status);

    public static bool IsTransientStatus(int status) => Array.IndexOf(StatusCodes, status) >= 0;

    public static bool IsTransient(Exception error)
    {
        // The first exception in the chain that matches decides; an HttpRequestException carrying
        // 404 returns false even if an inner exception is a timeout.
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            switch (e)
            {
                case HttpRequestException http when http.StatusCode is { } status:
                    return IsTransient(status);
                case HttpRequestException:
                case TimeoutException:
                case OperationCanceledException:
                case System.Net.Sockets.SocketException:
                case IOException when e is not (FileNotFoundException or DirectoryNotFoundException or PathTooLongException):
                    return true;
            }
        }
        return false;
    }

    private static readonly int[] StatusCodes = [408, 425, 429, 500, 502, 503, 504, 529];

    private static readonly string[] Words =
    [
        "throttl", "too many requests", "overloaded", "serviceunavailable", "service unavailable",
        "modelnotready", "try again", "timed out", "timeout", "connection was lost", "network connection"
    ];
}
