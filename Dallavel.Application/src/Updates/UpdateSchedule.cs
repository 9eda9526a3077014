/*
 * Throttles update checks through a file holding the last attempt time. IsDue is true when that
 * file is missing, over 128 bytes, unparseable, at least 24 hours old or dated in the future;
 * MarkAttempt writes the current UTC time in round-trip format.
 */
using System.Globalization;
using System.IO;

namespace Dallavel.Application.Updates;

public sealed class UpdateSchedule(string path, TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    public bool IsDue() => !File.Exists(path) || new FileInfo(path).Length > 128 || !DateTimeOffset.TryParse(File.ReadAllText(path), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
        || ((_clock.GetUtcNow() - last) is var elapsed && (elapsed >= TimeSpan.FromHours(24) || elapsed < TimeSpan.Zero));
    public void MarkAttempt() { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); File.WriteAllText(path, _clock.GetUtcNow().ToString("O", CultureInfo.InvariantCulture)); }
}
