namespace Dallavel.Transcription;

/// <summary>The GPU setting: Automatic takes only a discrete card, On any hardware adapter.</summary>
public enum GpuMode
{
    Automatic,
    On,
    Off,
    /// <summary>The settings file's name for Automatic.</summary>
    Auto = Automatic,
}

/// <summary>
/// Whether local transcription may use the graphics card, for the whole process. A failed start
/// turns the GPU off until Retry or a restart; a crash while starting it is caught at the next
/// Configure through a marker file left in the profile.
/// </summary>
public static class GpuAcceleration
{
    static readonly object Gate = new();
    /// <summary>A card with at least 1.5 GiB of its own memory counts as discrete.</summary>
    const long DiscreteBytes = 1610612736;
    static GpuMode _mode = GpuMode.Automatic;
    static string? _failure;
    static string? _marker;
    static int _starting;
    static Action<string> _log = _ => { };

    public static event Action? Changed;

    public static GpuMode Mode { get { lock (Gate) return _mode; } }

    /// <summary>Why the GPU was given up on in this run, null while it is usable.</summary>
    public static string? Failure { get { lock (Gate) return _failure; } }

    /// <summary>True when the last run ended while the GPU was starting.</summary>
    public static bool FailedLastRun { get; private set; }

    /// <summary>The adapter the mode allows, null when Off or when none qualifies.</summary>
    public static GpuAdapter? Adapter
    {
        get
        {
            var mode = Mode;
            if (mode == GpuMode.Off) return null;
            return GpuAdapters.List()
                .Where(a => !a.Software && (mode == GpuMode.On || a.DedicatedBytes >= DiscreteBytes))
                .OrderByDescending(a => a.DedicatedBytes).FirstOrDefault();
        }
    }

    public static bool Enabled => Failure == null && Adapter != null;

    /// <summary>
    /// True when the GPU is enabled and a model of this many bytes fits in the adapter's memory;
    /// an integrated adapter is measured by the system memory it shares.
    /// </summary>
    public static bool CanRun(long modelBytes)
    {
        if (Failure != null || Adapter is not { } adapter) return false;
        var memory = adapter.DedicatedBytes >= DiscreteBytes ? adapter.DedicatedBytes : adapter.SharedBytes;
        return modelBytes > 0 && modelBytes < memory;
    }

    public static void Configure(GpuMode mode, string? profileRoot = null, Action<string>? log = null)
    {
        lock (Gate)
        {
            _mode = mode;
            if (log != null) _log = log;
            if (profileRoot != null)
            {
                _marker = Path.Combine(profileRoot, "gpu-starting");
                // The marker outlives only a run that died while starting the GPU.
                if (File.Exists(_marker))
                {
                    FailedLastRun = true;
                    _failure = "Veldalio closed unexpectedly while starting the GPU last time";
                    _log(_failure);
                    try { File.Delete(_marker); } catch (IOException) { }
                }
            }
            _log($"GPU mode {mode}");
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Marks the GPU as starting until disposed. Nested starts share one marker.
    /// </summary>
    public static IDisposable BeginStart()
    {
        lock (Gate)
        {
            if (_starting++ == 0 && _marker != null)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(_marker)!); File.WriteAllText(_marker, DateTimeOffset.Now.ToString("O")); }
                catch (IOException ex) { _log("GPU start marker not written: " + ex.Message); }
            }
        }
        return new StartScope();
    }

    public static void Fail(string reason)
    {
        lock (Gate)
        {
            _failure = reason;
            _log("GPU turned off for this run: " + reason);
        }
        Changed?.Invoke();
    }

    public static void Retry()
    {
        lock (Gate)
        {
            _failure = null;
            FailedLastRun = false;
        }
        Changed?.Invoke();
    }

    sealed class StartScope : IDisposable
    {
        int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            lock (Gate)
            {
                if (--_starting == 0 && _marker != null)
                    try { File.Delete(_marker); } catch (IOException) { }
            }
        }
    }
}
