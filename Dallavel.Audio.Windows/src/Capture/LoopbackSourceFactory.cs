using System.Diagnostics;
using Dallavel.Core.Logic;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// Picks the best available loopback strategy for this OS build + configuration,
/// returns a not-yet-started source. Caller decides the per-process target
/// based on the user's capture preference.
///
/// Decision tree:
/// 1. Process loopback (build ≥ 19041) when a target PID is supplied.
/// 2. WASAPI device loopback fallback when process activation fails or no target
///    is configured.
///
/// Logging here is intentionally produced via an Action so the caller's log file
/// (path is host-specific) can capture the decision without coupling the audio
/// library to a particular log directory.
/// </summary>
public static class LoopbackSourceFactory
{
    /// <summary>
    /// Declared in the same order as Recording.CaptureMode (0 = process, 1 = device).
    /// </summary>
    public enum Mode
    {
        /// <summary>Per-process WASAPI activation. Private to one process tree.</summary>
        ProcessLoopback,
        /// <summary>WASAPI shared-mode loopback on the OS default render endpoint.
        /// Captures everything routed to that endpoint.</summary>
        DeviceLoopback,
    }

    /// <summary>Build a loopback source for this OS + config. Caller starts/stops.</summary>
    /// <param name="targetPid">Process ID for per-process loopback, or null to skip
    /// straight to device loopback.</param>
    /// <param name="log">Optional log forwarder; called with a one-line summary
    /// of what was chosen and why.</param>
    public static (IAudioCaptureSource Source, Mode Used) Create(
        int? targetPid,
        Action<string>? log = null)
    {
        // The ProcessLoopbackCapture constructor only checks the OS build; activation runs in its
        // Start(). This catch therefore covers construction only, and Start() errors reach whoever
        // starts the source.
        if (targetPid is { } pid)
        {
            try
            {
                var procLb = new ProcessLoopbackCapture(pid);
                log?.Invoke($"Using process loopback: {procLb.SourceName}");
                return (procLb, Mode.ProcessLoopback);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Process loopback unavailable ({ex.GetType().Name}: {ex.Message}) — falling back to device loopback.");
            }
        }
        else
        {
            log?.Invoke("No target process — using device loopback.");
        }

        // No device argument, so the OS default render endpoint is used. Exceptions here are not
        // caught and reach the caller.
        var device = new DeviceLoopbackCapture();
        log?.Invoke("Using device loopback: " + device.SourceName);
        return (device, Mode.DeviceLoopback);
    }

    /// <summary>
    /// Finds the first running process with the given <paramref name="processName"/> (no
    /// extension). Returns its PID or null when none is running.
    /// </summary>
    public static int? FindProcessId(string processName)
    {
        // Every Process returned is disposed in the finally, including the one whose Id is
        // returned. The Id is read as an int before disposal.
        var procs = Process.GetProcessesByName(processName);
        try
        {
            // With several processes of that name, the first entry in the array wins. An empty
            // array yields null.
            return procs.Length == 0 ? null : procs[0].Id;
        }
        finally
        {
            foreach (var proc in procs)
                proc.Dispose();
        }
    }
}
