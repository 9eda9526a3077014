/*
 * Records real takes through Recorder, using WAV-file capture sources and the ffmpeg writer, then
 * reads each track's length through TestMedia. The theory switches IncludeSystem and expects one
 * track per captured source. The schedule is about 1 s recording, 1 s paused and 1 s recording, so
 * each track should hold about 2 s. The second test makes the writer factory throw and checks that
 * Recorder goes back to idle and keeps the exception message.
 */
using Dallavel.Audio.Windows.Recording;
using Dallavel.Audio.Windows.Writer;
using Dallavel.Stubs.AudioDevices;

namespace Dallavel.Tests.Audio;

// A take through Recorder with the WAV stand-in devices and the ffmpeg writer (needs ffmpeg/ffprobe).
public class RecorderTakeTests
{
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void TakeWritesOneTrackPerSourceAndLeavesPausesOut(bool includeSystem, int tracks)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A 440 Hz sine at amplitude 0.3 for the given sample rate, so each source file has steady
        // audible content.
        static float Tone(int i, int rate) => 0.3f * MathF.Sin(i * 2 * MathF.PI * 440 / rate);
        var system = TestMedia.Wav(Path.Combine(dir, "sys.wav"), 3, i => Tone(i, 22050), 22050);
        // The microphone file uses a different rate and passes a channel argument of 2, so the two
        // sources arrive in different formats.
        var mic = TestMedia.Wav(Path.Combine(dir, "mic.wav"), 3, i => Tone(i, 44100), 44100, 2);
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

        var seconds = TestMedia.TrackSeconds(output);
        Assert.Equal(tracks, seconds.Length);
        // About 2 s of unpaused time, with slack for start-up and stop. If the paused second were
        // recorded, it would push a track towards 3 s.
        Assert.All(seconds, s => Assert.InRange(s, 1.7, 2.8));
    }

    [Fact]
    public void WriterThatFailsToStartLeavesTheRecorderIdle()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var system = TestMedia.Wav(Path.Combine(dir, "sys.wav"), 1, _ => 0f, 22050);
        using var recorder = new Recorder(Path.Combine(dir, "take.m4a"), _ => throw new IOException("folder is read-only"))
        {
            SystemFactory = () => new WavFileCaptureSource(system, "system"),
            MicrophoneFactory = _ => new WavFileCaptureSource(system, "mic"),
            WatchDevices = false,
        };

        // Start rethrows the IOException raised by the writer factory.
        Assert.Throws<IOException>(recorder.Start);

        // After the failed start, the snapshot is back to Idle and holds the exception's message.
        Assert.Equal(RecordingPhase.Idle, recorder.Snapshot.Phase);
        Assert.Equal("folder is read-only", recorder.Snapshot.ErrorMessage);
    }
}
