using System.Diagnostics;
using System.Globalization;
using Dallavel.Audio.Windows.Playback;
using Dallavel.Transcription;
using NAudio.Wave;

namespace Dallavel.App.Platform;

/// <summary>
/// The library's player: ffmpeg decodes the recording (track 0 system audio, track 1 the
/// microphone) from the playhead at the chosen rate and mix into 16-bit PCM, which an audio
/// output plays. The playhead is a clock started with the output, so seeking and the play state
/// hold even where the output plays nothing.
/// </summary>
public sealed class FfmpegPlayerService : IDisposable
{
    /// <summary>The speeds the rate picker offers, in its order.</summary>
    public static double[] PlaybackRates { get; } = [0.75, 1, 1.25, 1.5, 2];

    private static readonly WaveFormat Format = new(48000, 16, 2);

    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();
    private string? _path;
    private int _tracks;
    private TimeSpan _from;
    private double _rate = 1;
    private PlayerMix _mix = PlayerMix.Both;
    private Process? _decoder;
    private IWavePlayer? _output;

    public TimeSpan Duration { get; private set; }

    public bool IsPlaying
    {
        get
        {
            lock (_gate)
            {
                // Reaching the end stops playback, which the view model's tick notices.
                if (_clock.IsRunning && Elapsed() >= Duration) Halt(Duration);
                return _clock.IsRunning;
            }
        }
    }

    public TimeSpan Position
    {
        get
        {
            lock (_gate)
            {
                if (!_clock.IsRunning) return _from;
                var at = Elapsed();
                return at < Duration ? at : Duration;
            }
        }
    }

    public async Task LoadAsync(string path, CancellationToken ct)
    {
        lock (_gate) { Halt(TimeSpan.Zero); _path = null; Duration = TimeSpan.Zero; _tracks = 0; }
        var probe = await AudioMedia.ProbeAsync(path, ct);
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _path = path;
            _tracks = probe.TrackCount;
            Duration = TimeSpan.FromSeconds(Math.Max(0, probe.DurationSeconds));
            _from = TimeSpan.Zero;
        }
    }

    /// <summary>Both tracks always play together; one track alone needs a two-track file.</summary>
    public bool SupportsMix(PlayerMix mix) => mix == PlayerMix.Both || _tracks >= 2;

    public void SetMix(PlayerMix mix) => Restart(() => _mix = mix);

    public void SetRate(double rate) => Restart(() => _rate = rate);

    public void Play()
    {
        lock (_gate)
        {
            if (_path is null || _clock.IsRunning) return;
            // Play at the end starts over.
            if (_from >= Duration) _from = TimeSpan.Zero;
            Start();
        }
    }

    public void Pause()
    {
        lock (_gate) Halt(Position);
    }

    public void Seek(TimeSpan time, bool play)
    {
        lock (_gate)
        {
            var to = time < TimeSpan.Zero ? TimeSpan.Zero : time > Duration ? Duration : time;
            Halt(to);
            if (play && _path is not null && to < Duration) Start();
        }
    }

    public void Dispose()
    {
        lock (_gate) Halt(_from);
    }

    private TimeSpan Elapsed() => _from + TimeSpan.FromTicks((long)(_clock.Elapsed.Ticks * _rate));

    private void Restart(Action change)
    {
        lock (_gate)
        {
            var playing = _clock.IsRunning;
            Halt(Position);
            change();
            if (playing) Start();
        }
    }

    private void Start()
    {
        var info = new ProcessStartInfo(AudioDecoder.FindFfmpeg() ?? "ffmpeg")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in new[] { "-v", "error", "-nostdin", "-ss", _from.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", _path! })
            info.ArgumentList.Add(arg);
        var tempo = "atempo=" + _rate.ToString("0.##", CultureInfo.InvariantCulture);
        if (_mix == PlayerMix.Both && _tracks >= 2)
        {
            info.ArgumentList.Add("-filter_complex");
            info.ArgumentList.Add($"[0:a:0][0:a:1]amix=inputs=2:normalize=0,{tempo}[out]");
            info.ArgumentList.Add("-map");
            info.ArgumentList.Add("[out]");
        }
        else
        {
            info.ArgumentList.Add("-map");
            info.ArgumentList.Add(_mix == PlayerMix.MicOnly ? "0:a:1" : "0:a:0");
            info.ArgumentList.Add("-af");
            info.ArgumentList.Add(tempo);
        }
        foreach (var arg in new[] { "-f", "s16le", "-ac", "2", "-ar", "48000", "pipe:1" })
            info.ArgumentList.Add(arg);
        var decoder = Process.Start(info) ?? throw new InvalidOperationException("ffmpeg did not start");
        decoder.ErrorDataReceived += (_, _) => { };
        decoder.BeginErrorReadLine();
        IWavePlayer output = OperatingSystem.IsWindows()
            ? new NAudio.Wave.WasapiOut()
            : new Dallavel.Stubs.AudioOutput.PacedWaveSink();
        output.Init(new PcmPipeWaveProvider(decoder.StandardOutput.BaseStream, Format));
        output.Play();
        _decoder = decoder;
        _output = output;
        _clock.Restart();
    }

    private void Halt(TimeSpan at)
    {
        _clock.Reset();
        _from = at;
        var output = _output;
        var decoder = _decoder;
        _output = null;
        _decoder = null;
        try { output?.Stop(); output?.Dispose(); } catch (Exception) { }
        try { if (decoder is { HasExited: false }) decoder.Kill(); decoder?.Dispose(); } catch (Exception) { }
    }
}
