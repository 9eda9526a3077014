// Stand-in for an audio output device (WASAPI is Windows-only and Xvfb has no sound card).
// It plays nothing: it pulls the PCM it was given at the format's real-time pace and drops it,
// so the decoder upstream runs as it would feeding a device. The library player uses it off Windows.
using System.Diagnostics;
using NAudio.Wave;

namespace Dallavel.Stubs.AudioOutput;

public sealed class PacedWaveSink : IWavePlayer
{
    private IWaveProvider? _source;
    private CancellationTokenSource? _run;

    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
    public float Volume { get; set; } = 1;
    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? new WaveFormat();
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source is null || PlaybackState == PlaybackState.Playing) return;
        var run = _run = new CancellationTokenSource();
        PlaybackState = PlaybackState.Playing;
        var source = _source;
        Task.Run(async () =>
        {
            var format = source.WaveFormat;
            var buffer = new byte[format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign];
            var clock = Stopwatch.StartNew();
            long played = 0;
            Exception? error = null;
            try
            {
                while (!run.IsCancellationRequested)
                {
                    var read = source.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    played += read;
                    var due = TimeSpan.FromSeconds((double)played / format.AverageBytesPerSecond) - clock.Elapsed;
                    if (due > TimeSpan.Zero) await Task.Delay(due, run.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { error = e; }
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        });
    }

    public void Pause() => Stop();

    public void Stop()
    {
        _run?.Cancel();
        PlaybackState = PlaybackState.Stopped;
    }

    public void Dispose() => Stop();
}
