using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dallavel.Application;

/// <summary>
/// What gets shown in the diagnostics window — the app layer's mirror of Dallavel's
/// <c>DiagnosticLog</c>. A bounded ring buffer (newest 2,000) plus a rolling file on
/// disk, with secrets scrubbed from disk lines.
/// </summary>
public sealed record LogEntry(DateTimeOffset At, LogLevel Level, string Category, string Message);

/// <summary>
/// Writers may call from any thread. The ring is a concurrent queue, and file writes are serialized
/// on _fileGate.
/// </summary>
public sealed class AppLog : System.IDisposable
{
    public const int RingCapacity = 2000;
    /// <summary>
    /// The size counted against this cap is characters plus two for the line break. It is checked
    /// after each write, so a file can pass the cap by one line.
    /// </summary>
    private const long MaxFileBytes = 5 * 1024 * 1024;
    private const int MaxFiles = 3;

    private readonly ConcurrentQueue<LogEntry> _ring = new();
    private readonly string? _dir;
    private readonly object _fileGate = new();
    private System.IO.StreamWriter? _writer;
    private long _writtenBytes;

    /// <summary>The file prefix. Changing it would orphan every existing field
    /// report.</summary>
    public const string FileStem = "veldalio";
    /// <summary>The pre-rename prefix. Files under it are carried forward the first
    /// time the log opens, since their line format is unchanged.</summary>
    private const string LegacyFileStem = "dallavel";
    private bool _legacyAdopted;

    /// <summary>New entries, on the thread that wrote them.</summary>
    public event System.Action<LogEntry>? EntryAdded;

    /// <param name="dir">Where rolling log files go; null keeps the app in memory only.</param>
    public AppLog(string? dir = null)
    {
        _dir = dir;
        // The directory is created up front, but the log file itself only opens with the first
        // entry.
        if (dir is not null) System.IO.Directory.CreateDirectory(dir);
    }

    public void Log(LogLevel level, string category, string message)
    {
        var entry = new LogEntry(System.DateTimeOffset.Now, level, category, message);
        _ring.Enqueue(entry);
        while (_ring.Count > RingCapacity) _ring.TryDequeue(out _);
        WriteToFile(entry);
        // This is raised after the file write, on the thread that logged.
        EntryAdded?.Invoke(entry);
    }

    /// <summary>Adapter for `DiagnosticsSink` delegate slots — this class is the one
    /// that owns sink wiring across the app layer.</summary>
    public System.Action<string> Adapter(string category, LogLevel level = LogLevel.Information)
        => msg => Log(level, category, msg);

    /// <summary>Copy of the in-memory buffer, optionally filtered to entries ≥ `min` level
    /// and exactly `category`.</summary>
    public IReadOnlyList<LogEntry> Snapshot(LogLevel min = LogLevel.Trace, string? category = null)
        => _ring.Where(e => (int)e.Level >= (int)min
                            && (category is null || e.Category.Equals(category, StringComparison.OrdinalIgnoreCase)))
                .ToList();

    /// <summary>Secret patterns scrubbed from every line before it is written to disk
    /// OR returned from <see cref="Export"/>. Mirrors Dallavel's
    /// <c>DiagnosticLog.SecretPatterns</c> plus one entry for aiAPIKey::Name lines.</summary>
    private static readonly Regex[] SecretPatterns =
    {
        new(@"(Authorization\s*[:=]\s*)\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new(@"(Bearer\s+)[A-Za-z0-9+/=_\-\.]{12,}", RegexOptions.Compiled),
        new(@"\b(AKIA|ABSK)[A-Za-z0-9+/=]{8,}\S*", RegexOptions.Compiled),
        new(@"\b(sk-|key-)[A-Za-z0-9]{16,}\b", RegexOptions.Compiled),
        new(@"(aiAPIKey::[^=:\r\n]+[:=]\s*)\S+", RegexOptions.Compiled),
    };

    /// <summary>
    /// Each match keeps its captured prefix and loses the rest. For example, "sk-" followed by 16
    /// or more letters and digits becomes "sk-" plus the marker. Secrets are scrubbed before the
    /// profile path is swapped for %USERPROFILE%.
    /// </summary>
    public static string Redact(string line)
    {
        foreach (var pattern in SecretPatterns)
            line = pattern.Replace(line, m =>
                m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value + "«已脱敏»" : "«已脱敏»");
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        // The length guard stops a root-like profile path, such as a bare drive, from being
        // replaced throughout every line.
        if (home.Length > 3) line = line.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        return line;
    }

    /// <summary>The whole ring buffer as redacted text, for the copy / export buttons.</summary>
    public string Export(LogLevel min = LogLevel.Trace)
    {
        var sb = new StringBuilder();
        foreach (var e in Snapshot(min))
            sb.AppendLine(Redact($"{e.At:HH:mm:ss.fff} [{e.Level}] [{e.Category}] {e.Message}"));
        return sb.ToString();
    }

    // ── Rolling file sink ───────────────────────────────────────────

    private void WriteToFile(LogEntry e)
    {
        if (_dir is null) return;
        lock (_fileGate)
        {
            try
            {
                // The writer is opened lazily and reopened after a roll.
                _writer ??= OpenCurrent();
                var line = Redact($"{e.At:yyyy-MM-dd HH:mm:ss.fff} [{e.Level}] [{e.Category}] {e.Message}");
                _writer.WriteLine(line);
                _writtenBytes += line.Length + 2;
                // Rolling after the write keeps the line that crossed the cap in the old file.
                if (_writtenBytes > MaxFileBytes) Roll();
            }
            catch { /* logging must never take the app down */ }
        }
    }

    private System.IO.StreamWriter OpenCurrent()
    {
        // Adoption runs before the path is opened, so a carried-forward legacy log becomes the
        // file appended to.
        AdoptLegacyFiles();
        var path = System.IO.Path.Combine(_dir!, $"{FileStem}.log");
        // The count is seeded from the existing length so the cap holds across restarts.
        _writtenBytes = System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0;
        // Append-mode so any two processes that land on the
        // same path — e.g. a packaged install and the build-output exe sharing one
        // appdir, or two simultaneous launches — accumulate into one file instead of
        // truncating each other's older content on every open.
        return new System.IO.StreamWriter(path, append: true) { AutoFlush = true };
    }

    /// <summary>Carries the pre-rename files forward the first time the log opens.
    /// Moves only, and never overwrites — a file already carrying the new stem wins,
    /// so a stray legacy file can't keep shadowing the current log afterwards.</summary>
    private void AdoptLegacyFiles()
    {
        if (_legacyAdopted) return;
        // The flag is set before the loop, so a failed move is not retried on every roll.
        _legacyAdopted = true;
        for (var i = 0; i < MaxFiles; i++)
        {
            var suffix = i == 0 ? ".log" : $".{i}.log";
            var from = System.IO.Path.Combine(_dir!, LegacyFileStem + suffix);
            var to = System.IO.Path.Combine(_dir!, FileStem + suffix);
            try
            {
                if (System.IO.File.Exists(from) && !System.IO.File.Exists(to))
                    System.IO.File.Move(from, to);
            }
            catch { /* adopting old logs is housekeeping, never a reason to lose new ones */ }
        }
    }

    private void Roll()
    {
        // The writer is closed first so the current file can be moved.
        _writer?.Dispose();
        _writer = null;
        var current = System.IO.Path.Combine(_dir!, $"{FileStem}.log");
        // Files are shifted oldest first. With MaxFiles at 3, .2 is deleted, .1 moves to .2, and
        // the current log moves to .1, leaving at most three files.
        for (var i = MaxFiles - 1; i >= 1; i--)
        {
            var from = System.IO.Path.Combine(_dir!, $"{FileStem}.{i}.log");
            var to = i == 1 ? current : System.IO.Path.Combine(_dir!, $"{FileStem}.{i - 1}.log");
            try { if (System.IO.File.Exists(from)) System.IO.File.Delete(from); } catch { /* ignore */ }
            try { if (System.IO.File.Exists(to)) System.IO.File.Move(to, from); } catch { /* ignore */ }
        }
        _writer = OpenCurrent();
    }

    public void Dispose()
    {
        // This runs under the lock, so a write in progress finishes first.
        lock (_fileGate) { _writer?.Dispose(); _writer = null; }
    }
}
