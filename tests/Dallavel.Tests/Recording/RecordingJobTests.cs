using System.Diagnostics;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Tests.Recording;

// One take through RecordingSessionService and the real backend with the WAV stand-in devices,
// live captions and the queued transcription through the transcribe.cpp stand-in (needs ffmpeg).
public class RecordingJobTests
{
    /// <summary>10 s of 16 kHz mono: a tone of <paramref name="hz"/> from <paramref name="from"/> for 2.3 s.</summary>
    static string Wav(string dir, string name, double from, double hz) => TestMedia.Wav(Path.Combine(dir, name), 10,
        i => i / 16000.0 is var t && t >= from && t < from + 2.3 ? 0.3f * MathF.Sin(i * 2 * MathF.PI * (float)hz / 16000) : 0);

    [Fact]
    public async Task TakeGetsTwoTracksLiveCaptionsAndAQueuedTranscript()
    {
        var dir = Directory.CreateTempSubdirectory("rec-job-").FullName;
        using var system = new EnvironmentScope("VELDALIO_SYSTEM_WAV");
        Environment.SetEnvironmentVariable("VELDALIO_SYSTEM_WAV", Wav(dir, "sys.wav", 0.2, 150));
        var settings = new AppSettings
        {
            RealtimeEngine = "whisper", EchoDedup = false, AutoTranscribe = true, AutoTranscribeChosen = true,
            MicrophoneDeviceId = Wav(dir, "mic.wav", 4.2, 250), // played from wall 4.2 s, after the pause: file 3.2 s
        };
        var gguf = TestMedia.QwenGguf();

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

        var seconds = TestMedia.TrackSeconds(path);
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
            using var engine = await SpeechEngines.CreateAsync("qwen3-asr-0.6b", gguf);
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
