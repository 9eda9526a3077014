using System.Globalization;

namespace Dallavel.Core.Logic;

/// <summary>
/// Sheet-side helpers for the transcript: the time beside every line, and seeking from a
/// typed wall-clock time.
/// </summary>
public static class TranscriptLineTime
{
    /// A transcript line's audio offset as a clock, followed by its wall-clock in
    /// parentheses, shown as given.
    public static string Label(double offsetSeconds, string wallClock)
    {
        return TranscribeProgressText.Clock(Math.Max(0, offsetSeconds)) + " (" + wallClock + ")";
    }
}

public static class TranscriptSeek
{
    /// Seconds since midnight in a "hh:mm:ss" field — '03:04:05' and '3:4:5' mean the
    /// same wall-clock. Null for anything else.
    public static int? SecondsOfDay(string text)
    {
        // Parts are not range-checked: "0:90:0" gives 5400. NumberStyles.None rejects signs and
        // spaces.
        var parts = text.Split(':');
        if (parts.Length != 3)
        {
            return null;
        }
        var values = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]))
            {
                return null;
            }
        }
        return values[0] * 3_600 + values[1] * 60 + values[2];
    }

    /// A day's midnight in the zone, walking forwards past a DST spring-forward gap.
    private static DateTimeOffset StartOfDay(DateTime date, TimeZoneInfo zone)
    {
        var local = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
        // Only a spring-forward gap makes a local time invalid; 30-minute steps reach the first
        // valid time after it.
        while (zone.IsInvalidTime(local))
        {
            local = local.AddMinutes(30);
        }
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    /// The last index whose timestamp is at or before <paramref name="time"/>, by binary
    /// search over ascending timestamps.
    public static int? LastIndexAtOrBefore(DateTimeOffset time, IReadOnlyList<DateTimeOffset> timestamps)
    {
        var low = 0;
        // The search range is [low, high), so high starts one past the last index.
        var high = timestamps.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (timestamps[middle] <= time)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }
        // No timestamp is at or before the time, or the list is empty.
        if (low == 0)
        {
            return null;
        }
        return low - 1;
    }

    /// The line whose timestamp is nearest the given wall-clock second of day on any of
    /// the days the timestamps span (in the given zone, default local).
    public static int? Nearest(
        int secondsOfDay,
        IReadOnlyList<DateTimeOffset> timestamps,
        TimeZoneInfo? timeZone = null)
    {
        if (timestamps.Count == 0)
        {
            return null;
        }

        var zone = timeZone ?? TimeZoneInfo.Local;
        // The days come from the first and last timestamps, so these must be in ascending order.
        var firstDay = TimeZoneInfo.ConvertTime(timestamps[0], zone).Date;
        var lastDay = TimeZoneInfo.ConvertTime(timestamps[^1], zone).Date;
        int? bestIndex = null;
        var bestDistance = TimeSpan.MaxValue;
        // Every day in the span gets the same wall-clock target; the guard caps the walk at 400
        // days.
        for (var guard = 0; firstDay <= lastDay && guard < 400; guard++, firstDay = firstDay.AddDays(1))
        {
            var target = StartOfDay(firstDay, zone).AddSeconds(secondsOfDay);
            var hit = LastIndexAtOrBefore(target, timestamps);
            // Checks the entries on both sides of the target: hit and hit + 1. When nothing is at
            // or before it, only index 0 is checked.
            for (var i = hit ?? 0; i <= (hit ?? -1) + 1 && i < timestamps.Count; i++)
            {
                var distance = (timestamps[i] - target).Duration();
                // The comparison is strict, so on a tie the earlier index is kept.
                if (bestIndex is not int b || distance < bestDistance)
                {
                    bestIndex = i;
                    bestDistance = distance;
                }
            }
        }
        return bestIndex;
    }
}
