using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// WASAPI shared-mode loopback capture against a user-chosen render endpoint
/// (or the default speaker if no device is given).
///
/// Opening the loopback (not capture) bit against a render endpoint is what turns
/// a normal recorder into a feed for "what the user is hearing right now".
///
/// The owner supplies the target render device rather than letting NAudio's
/// default-by-OS-default behaviour decide — that keeps recording stable when the
/// user plugs in headphones mid-meeting.
/// </summary>
public sealed class DeviceLoopbackCapture : IAudioCaptureSource
{
    private readonly WasapiLoopbackCapture _capture;
    private volatile bool _running;

    public WaveFormat Format => _capture.WaveFormat;
    public bool IsRunning => _running;
    public string SourceName { get; }

    public event Action<AudioChunk>? DataAvailable;
    public event Action<Exception?>? Stopped;

    /// <summary>
    /// Construct against the render endpoint <paramref name="renderDevice"/>,
    /// or the OS default render endpoint when the device is null. The caller owns
    /// the device; we don't dispose it.
    /// </summary>
    public DeviceLoopbackCapture(MMDevice? renderDevice = null)
    {
        _capture = renderDevice == null
            ? new WasapiLoopbackCapture()
            : new WasapiLoopbackCapture(renderDevice);

        SourceName = "device-loopback (" + (renderDevice?.FriendlyName ?? "default render endpoint") + ")";

        // e.Buffer is passed through without a copy, so consumers follow the copy rule on
        // AudioChunk.Buffer. This source always reports qpcPosition 0 and never flags a
        // discontinuity.
        _capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded > 0)
                DataAvailable?.Invoke(new AudioChunk(
                    buffer: e.Buffer,
                    bytes: e.BytesRecorded,
                    qpcPosition: 0,
                    discontinuity: false));
        };
        // _running is cleared only here, so IsRunning stays true until the capture has actually
        // ended.
        _capture.RecordingStopped += (_, e) =>
        {
            _running = false;
            Stopped?.Invoke(e.Exception);
        };
    }

    /// <summary>
    /// _running is set only after StartRecording returns, so a start that throws leaves IsRunning
    /// false.
    /// </summary>
    public void Start()
    {
        if (_running) return;
        _capture.StartRecording();
        _running = true;
    }

    public void Stop()
    {
        // Only requests the stop; the RecordingStopped handler clears _running.
        if (!_running) return;
        _capture.StopRecording();
    }

    /// <summary>
    /// Stops without checking _running, so a source that is still running is stopped before
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        try { _capture.StopRecording(); }
        catch { /* idempotent in NAudio */ }
        _capture.Dispose();
    }
}
