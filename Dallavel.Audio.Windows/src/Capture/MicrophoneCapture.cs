using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// WASAPI capture against a chosen microphone endpoint.
///
/// Why WASAPI and not WaveIn:
/// • <c>WaveInEvent</c> uses the legacy <c>waveIn*</c> API, whose buffer queue the
///   host has to drain in real time; any brief stall can drop samples silently.
/// • WASAPI capture has a bounded buffer, is event-driven and picks up the
///   correct endpoint by ID instead of by index.
///
/// The capture format is whatever Windows hands back for the endpoint's mix
/// format.
/// </summary>
public sealed class MicrophoneCapture : IAudioCaptureSource
{
    private readonly WasapiCapture _capture;
    private volatile bool _running;

    public WaveFormat Format => _capture.WaveFormat;
    public bool IsRunning => _running;
    public string SourceName { get; }

    public event Action<AudioChunk>? DataAvailable;
    public event Action<Exception?>? Stopped;

    /// <summary>
    /// Bind to <paramref name="captureDevice"/>, or to the OS default communications
    /// microphone when it is null.
    /// </summary>
    public MicrophoneCapture(MMDevice? captureDevice = null)
    {
        // Default to the OS default capture endpoint if the caller didn't pick
        // a specific MMDevice.
        var device = captureDevice ?? new MMDeviceEnumerator().GetDefaultAudioEndpoint(
            DataFlow.Capture, Role.Communications);

        // The friendly name is captured once here. A later rename does not change SourceName.
        SourceName = "mic (" + device.FriendlyName + ")";
        _capture = new WasapiCapture(device);

        // As with device loopback, the NAudio buffer is passed through uncopied, with QPC 0 and no
        // discontinuity flag.
        _capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded > 0)
                DataAvailable?.Invoke(new AudioChunk(
                    buffer: e.Buffer,
                    bytes: e.BytesRecorded,
                    qpcPosition: 0,
                    discontinuity: false));
        };

        _capture.RecordingStopped += (_, e) =>
        {
            _running = false;
            Stopped?.Invoke(e.Exception);
        };
    }

    /// <summary>
    /// Bind to the capture endpoint whose WASAPI ID matches <paramref name="deviceId"/>
    /// when it is present and active. When the ID is empty, or the endpoint can't be
    /// found or isn't active, returns a capture on the OS default communications endpoint.
    /// </summary>
    public static MicrophoneCapture ForDevice(string deviceId)
    {
        // A blank or whitespace ID, a lookup that throws, or an endpoint that is not Active all
        // fall back to the default communications microphone. If there is no default microphone,
        // that call throws to the caller.
        using var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                using var device = enumerator.GetDevice(deviceId);
                if (device.State == DeviceState.Active)
                    return new MicrophoneCapture(device);
            }
            catch
            {
                // fall through to default
            }
        }

        // No usable requested endpoint: use the default communications endpoint.
        using var fallback = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        return new MicrophoneCapture(fallback);
    }

    /// <summary>
    /// _running is set after StartRecording succeeds, so a failed start leaves IsRunning false.
    /// </summary>
    public void Start()
    {
        if (_running) return;
        _capture.StartRecording();
        _running = true;
    }

    public void Stop()
    {
        if (!_running) return;
        _capture.StopRecording();
        // _running gets cleared in the RecordingStopped handler (which fires once the
        // capture thread has actually released its buffers) rather than here.
    }

    /// <summary>
    /// Stops without checking _running. The catch tolerates stopping a capture that never started
    /// or has already stopped.
    /// </summary>
    public void Dispose()
    {
        try { _capture.StopRecording(); }
        catch { /* already stopped — that's fine */ }
        _capture.Dispose();
    }
}
