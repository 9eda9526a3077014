using System.Diagnostics;
using Dallavel.Audio.Windows.Recording;
using Dallavel.Audio.Windows.Writer;
using Dallavel.Stubs.AudioDevices;
using NAudio.Wave;

namespace Dallavel.Tests.Audio;

// A take through Recorder with the WAV stand-in devices and the ffmpeg writer (needs ffmpeg/ffprobe).
public class RecorderTakeTests
{
    private static string Tone(string dir, string name, int rate, int channels)
    {
        var path = Path.Combine(dir, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        for (int i = 0; i < rate * 3; i++)
            for (int c = 0; c < channels; c++)
                writer.WriteSample(0.3f * MathF.Sin(i * 2 * MathF.PI * 440 / rate));
        return path;
    }

    private static double[] TrackSeconds(string file)
    {
        var psi = new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=duration -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        p.WaitForExit();
        return lines.Select(l => double.Parse(l, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void TakeWritesOneTrackPerSourceAndLeavesPausesOut(bool includeSystem, int tracks)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var system = Tone(dir, "sys.wav", 22050, 1);
        var mic = Tone(dir, "mic.wav", 44100, 2);
        var output = Path.Combine(dir, "take.m4a");
        using var recorder = new Recorder(output, p => new FfmpegDualTrackWriter(p, "ffmpeg"))
        {
            SystemFactory = () => new WavFileCaptureSource(system, "system"),
            MicrophoneFactory = _ => new WavFileCaptureSource(mic, "mic"),
            WatchDevices = false,
            IncludeSystem = includeSystem,
            SourceWriterFactory = (p, withMic, withSystem) => new FfmpegDualTrackWriter(p, "ffmpeg", withMic, withSystem),
        };

        recorder.Start();
        Thread.Sleep(1000);
        recorder.TogglePause();
        Thread.Sleep(1000);
        recorder.TogglePause();
        Thread.Sleep(1000);
        recorder.Stop();

        var seconds = TrackSeconds(output);
        Assert.Equal(tracks, seconds.Length);
        Assert.All(seconds, s => Assert.InRange(s, 1.7, 2.8));
    }
}
