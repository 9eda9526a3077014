// Stand-in for the WASAPI microphone and system-audio loopback devices (COM and WASAPI exist only on
// Windows). It plays a WAV file at real-time pace as a capture source, then silence once the file
// ends, until Stop. The recorder gets it through its SystemFactory/MicrophoneFactory off Windows.
// Files: VELDALIO_SYSTEM_WAV (unset = a silent system output) and VELDALIO_MIC_WAV (unset = no microphone).
using System.Diagnostics;
using Dallavel.Audio.Windows.Capture;
using NAudio.Wave;

namespace Dallavel.Stubs.AudioDevices;

public sealed class WavFileCaptureSource : IAudioCaptureSource
{
    private readonly byte[] _data;
    private readonly object _gate = new();
    private long _startTick;
    private long _framesSent;
    private volatile bool _running;

    public WaveFormat Format { get; }
    public bool IsRunning => _running;
    public string SourceName { get; }

    public event Action<AudioChunk>? DataAvailable;
    public event Action<Exception?>? Stopped;

    /// <summary>A null path gives silence in 48 kHz s16 stereo.</summary>
    public WavFileCaptureSource(string? path, string sourceName)
    {
        SourceName = sourceName;
        if (path is null)
        {
            Format = new WaveFormat(48000, 16, 2);
            _data = [];
            return;
        }
        using var reader = new WaveFileReader(path);
        Format = reader.WaveFormat;
        _data = new byte[reader.Length];
        reader.ReadExactly(_data);
    }

    public static WavFileCaptureSource ForSystem()
    {
        var path = Environment.GetEnvironmentVariable("VELDALIO_SYSTEM_WAV");
        return string.IsNullOrWhiteSpace(path)
            ? new WavFileCaptureSource(null, "system (silence)")
            : new WavFileCaptureSource(path, "system (" + Path.GetFileName(path) + ")");
    }

    /// <summary>An existing WAV path chosen as the device, else VELDALIO_MIC_WAV; with neither,
    /// throws as a machine without a microphone does.</summary>
    public static WavFileCaptureSource ForMicrophone(string? deviceId)
    {
        var path = File.Exists(deviceId) ? deviceId : Environment.GetEnvironmentVariable("VELDALIO_MIC_WAV");
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("No microphone (VELDALIO_MIC_WAV is not set)");
        return new WavFileCaptureSource(path, "mic (" + Path.GetFileName(path) + ")");
    }

    /// <summary>The microphones a device list shows: the VELDALIO_MIC_WAV file, if set.</summary>
    public static IEnumerable<(string Id, string Name)> Microphones()
    {
        var path = Environment.GetEnvironmentVariable("VELDALIO_MIC_WAV");
        if (!string.IsNullOrWhiteSpace(path))
            yield return (path, "mic (" + Path.GetFileName(path) + ")");
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_running) return;
            _startTick = Stopwatch.GetTimestamp();
            _framesSent = 0;
            _running = true;
            // Its own thread, as a device's capture thread: pool timers starved under load would
            // hand over late the frames due during a pause.
            new Thread(() => { while (_running) { Thread.Sleep(20); Tick(); } }) { IsBackground = true, Name = SourceName }.Start();
        }
    }

    /// <summary>Hands over the whole frames due since Start: file data first, then zeros.</summary>
    private void Tick()
    {
        byte[] chunk;
        lock (_gate)
        {
            if (!_running) return;
            var due = (long)(Stopwatch.GetElapsedTime(_startTick).TotalSeconds * Format.SampleRate) - _framesSent;
            if (due <= 0) return;
            chunk = new byte[due * Format.BlockAlign];
            var offset = _framesSent * Format.BlockAlign;
            if (offset < _data.Length)
                Array.Copy(_data, offset, chunk, 0, Math.Min(chunk.Length, _data.Length - offset));
            _framesSent += due;
        }
        DataAvailable?.Invoke(new AudioChunk(chunk, chunk.Length, 0, false));
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
        }
        Stopped?.Invoke(null);
    }

    public void Dispose() => Stop();
}
