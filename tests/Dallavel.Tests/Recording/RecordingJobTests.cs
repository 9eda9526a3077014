using System.Collections.Concurrent;
using System.Diagnostics;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;
using NAudio.Wave;

namespace Dallavel.Tests.Recording;

// One take through RecordingSessionService and the real backend with the WAV stand-in devices,
// live captions and the queued transcription through the transcribe.cpp stand-in (needs ffmpeg).
public class RecordingJobTests
{
    /// <summary>10 s of 16 kHz mono: a tone of <paramref name="hz"/> from <paramref name="from"/> for 2.3 s.</summary>
    static string Wav(string dir, string name, double from, double hz)
    {
        var path = Path.Combine(dir, name);
        using var w = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        for (var i = 0; i < 160000; i++)
            w.WriteSample(i / 16000.0 is var t && t >= from && t < from + 2.3 ? 0.3f * MathF.Sin(i * 2 * MathF.PI * (float)hz / 16000) : 0);
        return path;
    }

    [Fact]
    public async Task TakeGetsTwoTracksLiveCaptionsAndAQueuedTranscript()
    {
        var dir = Directory.CreateTempSubdirectory("rec-job-").FullName;
        Environment.SetEnvironmentVariable("VELDALIO_SYSTEM_WAV", Wav(dir, "sys.wav", 0.2, 150));
        var settings = new AppSettings
        {
            RealtimeEngine = "whisper", EchoDedup = false, AutoTranscribe = true, AutoTranscribeChosen = true,
            MicrophoneDeviceId = Wav(dir, "mic.wav", 4.2, 250), // played from wall 4.2 s, after the pause: file 3.2 s
        };
        // Installed as the catalogue sizes it; the stand-in engine loads any file.
        var gguf = Path.Combine(WhisperModelManager.DefaultDirectory, "qwen3-asr-0.6b", "Qwen3-ASR-0.6B-Q8_0.gguf");
        Directory.CreateDirectory(Path.GetDirectoryName(gguf)!);
        using (var f = File.Create(gguf)) f.SetLength(WhisperModelManager.BytesOf("qwen3-asr-0.6b-gguf"));

        var backend = new WindowsRecordingBackend(settings: () => settings, requireLicense: () => true);
        using var session = new RecordingSessionService(backend);
        var wall = Stopwatch.StartNew();
        var path = session.Start(dir);
        Thread.Sleep(3000);
        session.TogglePause();
        Thread.Sleep(1000);
        session.TogglePause();
        Thread.Sleep(3000);
        session.Stop();
        wall.Stop();
        Environment.SetEnvironmentVariable("VELDALIO_SYSTEM_WAV", null);

        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=duration -of csv=p=0 \"{path}\"") { RedirectStandardOutput = true })!;
        var seconds = probe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => double.Parse(l, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, seconds.Length);
        Assert.All(seconds, s => Assert.InRange(s, 5.6, wall.Elapsed.TotalSeconds - 0.8)); // the paused second is left out
        var live = TranscriptStore.LoadDoc(path)!;
        Assert.Equal(["system", "mic"], live.Sources);
        Assert.Contains(live.Entries, e => e.Channel == Channel.System && e.Text.Contains("about 15"));
        Assert.Contains(live.Entries, e => e.Channel == Channel.Mic && e.Text.Contains("about 25"));

        // The processor verifies the model's hash before loading it: the stand-in file is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new TranscribeProcessor(() => "qwen3-asr-0.6b", () => "auto").Process(path, (_, _) => { }, default));
        // Behind that check, the queued job runs the processor's pipeline over both tracks.
        var done = new TaskCompletionSource<PostProcessJob>();
        using var queue = PostProcessQueue.ForJobs(async (job, report, ct) =>
        {
            using var engine = (ISpeechTranscriber)await SpeechEngines.CreateAsync("qwen3-asr-0.6b", gguf);
            var pipeline = new TranscriptionPipeline(engine);
            var start = RecordingSessionService.StartTimeOf(job.AudioPath);
            TrackTranscript[] tracks = [await pipeline.TranscribeTrackAsync(job.AudioPath, 0, Channel.System, start, ct: ct),
                                        await pipeline.TranscribeTrackAsync(job.AudioPath, 1, Channel.Mic, start, ct: ct)];
            return TranscriptionPipeline.CommitKeepingLive(job.AudioPath, tracks, engine.Source).ToString();
        });
        queue.JobChanged += j => { if (j.Phase is JobPhase.Completed or JobPhase.Failed) done.TrySetResult(j); };
        var decision = await new AutoRetranscriber(() => settings, p => queue.Enqueue(p, automatic: true)).RecordingFinishedAsync(path);

        Assert.True(decision.Runs);
        Assert.Equal("Replaced", (await done.Task.WaitAsync(TimeSpan.FromSeconds(60))).Note);
        var doc = TranscriptStore.LoadDoc(path)!;
        Assert.Equal("qwen3-asr", doc.TranscriptSource);
        Assert.Contains(doc.Entries, e => e.Channel == Channel.Mic && e.Text.Contains("about 25") && (e.Timestamp - RecordingSessionService.StartTimeOf(path)).TotalSeconds is > 2.5 and < 4);
    }
}
