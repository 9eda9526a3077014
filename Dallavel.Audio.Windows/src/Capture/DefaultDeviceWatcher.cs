using Dallavel.Core.Logic;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// Watches the OS default audio endpoints and raises <see cref="DefaultChanged"/> when
/// the default device changes (user switches mic in system settings, plugs a headset,
/// etc.).
///
/// Why we listen to two endpoints:
/// • Changes in BOTH the loopback device (what other apps are playing into) AND the
///   microphone device (what people talk into) need to be noticed. A user who switches
///   from internal speakers to a headset will invalidate the locked loopback device; a
///   user who switches the default mic will orphan the microphone capture.
///
/// Threading:
/// COM calls back on a system-managed thread, not the UI thread. The owner must marshal
/// if it wants to touch UI from the callback.
/// </summary>
public sealed class DefaultDeviceWatcher : IMMNotificationClient, IDisposable
{
    /// <summary>
    /// Unregistered and disposed only in Dispose, so the enumerator has to live as long as the
    /// callback registration.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();
    private string? _lastRenderId;
    private string? _lastCaptureId;
    /// <summary>
    /// Guards the compare-and-update of the last IDs. Two default-change callbacks arriving
    /// together then raise at most one event for the same new ID.
    /// </summary>
    private readonly object _idLock = new();
    /// <summary>
    /// Read on COM callback threads and written by Dispose.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>Raised when the default device for any data-flow direction has changed
    /// to a different ID. <c>flow</c> is the new default's <see cref="DataFlow"/>;
    /// <c>defaultDeviceId</c> is its new COM endpoint ID.</summary>
    public event Action<DataFlow, string>? DefaultChanged;

    /// <summary>
    /// Raised when ANY audio endpoint is added, removed, enabled, or disabled and the
    /// caller must refresh any cached device lists. Multiple rapid plug-ins can fire
    /// several events; callers should dedupe with a short timer.
    /// </summary>
    public event Action? CaptureDevicesChanged;

    /// <summary>
    /// Seeds the current defaults first, so a first notification that repeats the existing default
    /// counts as a no-op. If seeding throws, the field stays null and the first real notification
    /// sets it.
    /// </summary>
    public DefaultDeviceWatcher()
    {
        try
        {
            _lastRenderId = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console).ID;
        }
        catch
        {
            // Pre-seed failures are tolerated. The first real notification will overwrite.
        }
        try
        {
            _lastCaptureId = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID;
        }
        catch
        {
            // Pre-seed failures are tolerated. The first real notification will overwrite.
        }
        // Registering last means no callback can run before the seed fields are set.
        _enumerator.RegisterEndpointNotificationCallback(this);
    }

    // ── IMMNotificationClient ────────────────────────────────────────────────

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
    {
        // Disabled defaults, unplugged defaults, re-plugged defaults — anything that
        // could invalidate the current locked device should bubble up.
        NotifyDevicesChanged();
    }

    public void OnDeviceAdded(string pwstrDeviceId)
    {
        NotifyDevicesChanged();
    }

    public void OnDeviceRemoved(string deviceId)
    {
        NotifyDevicesChanged();
    }

    /// <summary>
    /// Handlers run on the thread pool. Two quick notifications can therefore invoke them
    /// concurrently and in any order.
    /// </summary>
    private void NotifyDevicesChanged()
    {
        if (_disposed) return;
        // Don't block the COM notification callback; the handler does the actual
        // work asynchronously.
        _ = System.Threading.Tasks.Task.Run(() => CaptureDevicesChanged?.Invoke());
    }

    /// <summary>
    /// Filters by role because one device switch can call this once per role. Without the filter,
    /// each call would compare against the same stored ID.
    /// </summary>
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Loopback uses Render/Multimedia (the "what other apps are playing" feed).
        // Microphone uses Capture/Communications (the role Windows' own comms stack
        // treats as primary). Filter on those both to ignore "back-up" endpoints.
        if (flow == DataFlow.Render && role != Role.Multimedia) return;
        if (flow == DataFlow.Capture && role != Role.Communications) return;

        // The stored ID is updated even when the new default is null (no device), but no event is
        // raised for null.
        lock (_idLock)
        {
            string? prev = flow == DataFlow.Render ? _lastRenderId : _lastCaptureId;
            // Ordinal, case-insensitive comparison. Null against null also counts as unchanged.
            if (string.Equals(prev, defaultDeviceId, StringComparison.OrdinalIgnoreCase))
                return;        // no-op
            if (flow == DataFlow.Render) _lastRenderId = defaultDeviceId;
            else _lastCaptureId = defaultDeviceId;
        }
        // Don't block the COM notification callback; the handler does the actual
        // capture swap asynchronously.
        if (defaultDeviceId != null)
            _ = System.Threading.Tasks.Task.Run(() => DefaultChanged?.Invoke(flow, defaultDeviceId));
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        // Friendly-name change, etc. — not interesting for capture lifecycle.
    }

    /// <summary>
    /// Idempotent. The callback is unregistered before the enumerator it was registered on is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _enumerator.UnregisterEndpointNotificationCallback(this); }
        catch { /* already unregistered */ }
        _enumerator.Dispose();
    }
}
