using System.Diagnostics;

namespace Dallavel.App.Platform;

/// <summary>
/// Watches the running processes for a known meeting app starting and reports it once per start.
/// Apps already running when watching begins, or that start while reporting is off, are taken as
/// seen and not reported.
/// </summary>
public sealed class MeetingDetector : IDisposable
{
    // Process names (lower case, as /proc reports them, at most 15 characters) to the app's name.
    static readonly Dictionary<string, string> KnownApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zoom"] = "Zoom",
        ["zoom.us"] = "Zoom",
        ["ms-teams"] = "Teams",
        ["teams"] = "Teams",
        ["teams-for-linux"] = "Teams",
        ["webex"] = "Webex",
        ["ciscocollabhost"] = "Webex",
        ["skype"] = "Skype",
        ["skypeforlinux"] = "Skype",
        ["wemeetapp"] = "Tencent Meeting",
        ["feishu"] = "Feishu",
        ["lark"] = "Lark",
        ["dingtalk"] = "DingTalk",
        ["slack"] = "Slack",
        ["discord"] = "Discord",
    };

    readonly Func<bool> _shouldReport;
    readonly Timer _timer;
    HashSet<string>? _running;

    /// <summary>The process id and the app's name of a meeting app that has just started.</summary>
    public event Action<int, string>? MeetingStarted;

    public MeetingDetector(Func<bool> shouldReport)
    {
        _shouldReport = shouldReport;
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, TimeSpan.FromSeconds(3));
    }

    void Poll()
    {
        var list = new List<(int, string)>();
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                try { list.Add((process.Id, process.ProcessName)); }
                catch (InvalidOperationException) { } // exited meanwhile
            }
        lock (_timer) Observe(list);
    }

    /// <summary>Compares a snapshot of (pid, process name) with the last one and reports each app that appeared.</summary>
    internal void Observe(IEnumerable<(int Pid, string Name)> processes)
    {
        var now = new Dictionary<string, int>();
        foreach (var (pid, name) in processes)
            if (KnownApps.TryGetValue(name, out var app))
                now.TryAdd(app, pid);
        bool first = _running is null;
        bool report = !first && _shouldReport();
        foreach (var (app, pid) in now)
            if (report && !_running!.Contains(app))
                MeetingStarted?.Invoke(pid, app);
        _running = now.Keys.ToHashSet();
    }

    public void Dispose() => _timer.Dispose();
}
