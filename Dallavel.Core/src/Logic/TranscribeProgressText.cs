namespace Dallavel.Core.Logic;

public static class TranscribeProgressText
{
    /// Seconds as a mm:ss / h:mm:ss clock.
    public static string Clock(double seconds)
    {
        // NaN and infinities become 0; the cap keeps the conversion to long in range.
        var s = double.IsFinite(seconds) ? (long)Math.Max(0, Math.Min(seconds, 4.611686018427388E18)) : 0;
        // Under an hour, minutes are padded to two digits: 75 gives "01:15". Hours are not padded:
        // 3725 gives "1:02:05".
        if (s < 3600)
        {
            return $"{s / 60:00}:{s % 60:00}";
        }
        return $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}";
    }

    public static string Position(double position, double total)
    {
        // The position is clamped to 0...total, so the left clock never shows more than the total.
        return $"{Clock(Math.Min(Math.Max(0, position), Math.Max(0, total)))} / {Clock(total)}";
    }

    /// The same position as a unit fraction — the Start screen's progress bar. Null when
    /// the total is not positive or the position is not finite.
    public static double? Fraction(double position, double total)
    {
        // Written negated so that a NaN total also yields null.
        if (!(total > 0) || !double.IsFinite(position))
        {
            return null;
        }
        return Math.Min(1, Math.Max(0, position / total));
    }
}
