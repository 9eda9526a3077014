/*
 * Runs the cloud speech features against loopback AWS and DashScope servers, which the
 * CloudStandIns fixture starts once for the collection. The fixture sets the profile, streaming,
 * AWS and DashScope address variables and stores AWS keys through CredentialStore. Dispose removes
 * the keys, restores the variables, stops the servers and deletes the profile. The tests stream a
 * two-tone WAV and expect one final caption per tone, and expect a failed DashScope task to
 * surface through Status. They also run cloud transcription from HistoryViewModel and expect
 * speaker-labelled entries in the sidecar.
 */
using System.Collections.Concurrent;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;
using Dallavel.Application;
using Dallavel.Cloud;
using Dallavel.Core.Logic;
using Dallavel.Core.Storage;
using Dallavel.Stubs.Servers;

namespace Dallavel.Tests.Cloud;

/// <summary>The AWS and DashScope stand-ins, with the code's address variables and the profile pointed
/// at them, and stand-in AWS keys. The variables are process-wide, so this collection runs alone.</summary>
public sealed class CloudStandIns : IDisposable
{
    public readonly string Profile = Directory.CreateTempSubdirectory("cloud-speech-").FullName;
    /// <summary>
    /// Each access makes a new store, and every one of them reads and writes the same settings.json
    /// in the profile.
    /// </summary>
    public SettingsStore Settings => new(Path.Combine(Profile, "settings.json"));
    /// <summary>
    /// This server is set up so that its task fails with this message, which the failure test waits
    /// for.
    /// </summary>
    readonly StubServer _aws, _dashscope = StubServer.Start("dashscope", 0, new StubOptions { FailTask = "Access denied to the model." });
    readonly EnvironmentScope _variables = new("VELDALIO_PROFILE_ROOT", "VELDALIO_TRANSCRIBE_STREAMING", "VELDALIO_AWS_ENDPOINT", "VELDALIO_DASHSCOPE_WS");

    public CloudStandIns()
    {
        _aws = StubServer.Start("aws", 0, new StubOptions { Root = Profile }); // uploads go to Profile/s3
        Environment.SetEnvironmentVariable("VELDALIO_PROFILE_ROOT", Profile);
        // Streaming connects over WebSocket, so the same server's http scheme is swapped for ws.
        Environment.SetEnvironmentVariable("VELDALIO_TRANSCRIBE_STREAMING", _aws.BaseUrl.Replace("http:", "ws:"));
        Environment.SetEnvironmentVariable("VELDALIO_AWS_ENDPOINT", _aws.BaseUrl);
        Environment.SetEnvironmentVariable("VELDALIO_DASHSCOPE_WS", _dashscope.BaseUrl.Replace("http:", "ws:") + "/api-ws/v1/inference");
        // Written through CredentialStore before any test runs; Dispose deletes both.
        CredentialStore.Set("awsAccessKey", "AKIDTEST");
        CredentialStore.Set("awsSecretKey", "secret");
    }

    public void Dispose()
    {
        // Failures while removing the keys are swallowed, so the variables, servers and folder are
        // still cleaned up.
        try { CredentialStore.Delete("awsAccessKey"); CredentialStore.Delete("awsSecretKey"); } catch { }
        _variables.Dispose();
        _aws.Dispose();
        _dashscope.Dispose();
        Directory.Delete(Profile, true);
    }
}

[CollectionDefinition("cloud stand-ins", DisableParallelization = true)]
public sealed class CloudStandInsCollection : ICollectionFixture<CloudStandIns> { }

[Collection("cloud stand-ins")]
public sealed class CloudSpeechTests(CloudStandIns standIns)
{
    /// <summary>
    /// Tone expressions over t in seconds: 300 Hz from 0.5 s to 1.5 s, and 2.5 kHz from 2.5 s to
    /// 3.5 s.
    /// </summary>
    const string Low = "0.3*sin(2*PI*300*t)*between(t,0.5,1.5)", High = "0.3*sin(2*PI*2500*t)*between(t,2.5,3.5)";

    [Fact]
    public async Task StreamedWavGetsCaptionsFromItsAudio()
    {
        var wav = Path.Combine(standIns.Profile, "live.wav");
        TestMedia.Tones(wav, "-ac 2 -c:a pcm_s16le -f wav", Low + "+" + High);
        // bytes holds the whole WAV. The loop below skips the header by finding the "data" chunk
        // id and the 4-byte size after it, then sends 19,200-byte pieces (4800 stereo frames of 4
        // bytes), with a shorter last piece.
        var bytes = File.ReadAllBytes(wav);
        var captions = new ConcurrentQueue<SpeechCaption>();
        var statuses = new ConcurrentQueue<string>();
        var client = new StreamingSpeechClient("aws", "en", "AKIDTEST", "us-east-1", "secret");
        client.Caption += captions.Enqueue;
        client.Status += statuses.Enqueue;
        client.Start();
        // 48 kHz stereo s16 in 100 ms pieces, as the recorder hands them over.
        for (var at = bytes.AsSpan().IndexOf("data"u8) + 8; at < bytes.Length; at += 19200)
            client.Append(bytes[at..Math.Min(at + 19200, bytes.Length)], Math.Min(19200, bytes.Length - at));
        // Polls up to 100 times, 100 ms apart, until two final captions arrive, then closes the
        // client.
        for (var wait = 0; wait < 100 && captions.Count(c => c.Final) < 2; wait++) await Task.Delay(100);
        await client.DisposeAsync();

        var finals = captions.Where(c => c.Final).ToList();
        Assert.Equal(2, finals.Count);
        // Each final caption must start within 50 ms of its tone's onset.
        Assert.InRange(finals[0].StartSeconds, 0.45, 0.55);
        Assert.InRange(finals[1].StartSeconds, 2.45, 2.55);
        Assert.NotEqual(finals[0].Text, finals[1].Text);   // 300 Hz and 2.5 kHz read as different words
        // A normal stop leaves the live status as the last word, not an interrupted connection.
        Assert.Equal(Bilingual.Pick("AWS 实时字幕", "AWS live captions"), statuses.Last());
    }

    [Fact]
    public async Task FailedDashScopeTaskRaisesItsError()
    {
        var error = new TaskCompletionSource<string>();
        var client = new StreamingSpeechClient("dashscope", "zh", "sk-test");
        client.Status += text => { if (text.Contains("Access denied")) error.TrySetResult(text); };
        client.Start();
        // The 10 s delay bounds the wait; if the delay finishes first, the Assert.Same below
        // fails.
        var first = await Task.WhenAny(error.Task, Task.Delay(10000));
        await client.DisposeAsync();

        Assert.Same(error.Task, first);
        // Only the end of the status text is fixed: it must be the server's failure message.
        Assert.EndsWith("Access denied to the model.", error.Task.Result);
    }

    [Fact]
    public async Task CloudTranscriptionWritesSpeakerLabelledEntries()
    {
        var settings = standIns.Settings;
        var saved = settings.Load();
        saved.AwsTranscribeBucket = "meetings";
        saved.LibraryRoot = Path.Combine(standIns.Profile, "library");
        settings.Save(saved);
        // A two-track recording: the other side speaks low, then the microphone speaks high.
        var audio = Path.Combine(Directory.CreateDirectory(Path.Combine(saved.LibraryRoot, "recordings")).FullName, "veldalio_20260514_013100.m4a");
        // Two tracks: the low tone on the first and the high tone on the second.
        TestMedia.Tones(audio, "-c:a aac", Low, High);
        File.SetLastWriteTimeUtc(audio, DateTime.UtcNow.AddMinutes(-1));
        // The post-process queue returns null for every job and the license check always passes,
        // so the cloud transcription path is what runs.
        using var vm = new HistoryViewModel(new LibraryService(saved.LibraryRoot), PostProcessQueue.ForJobs((_, _, _) => Task.FromResult<string?>(null)),
            new FfmpegPlayerService(), settings, requireLicense: () => true, profileRoot: standIns.Profile);
        // The library holds exactly one recording, this one.
        vm.Selected = vm.Items.Single();

        await vm.TranscribeCloudCommand.ExecuteAsync(null);

        var doc = TranscriptStore.LoadDoc(audio)!;
        Assert.Equal("aws", doc.TranscriptSource);
        // Two entries, each with its own speaker label, in this order.
        Assert.Equal(["说话人1", "说话人2"], doc.Entries.Select(e => e.Speaker));
        // The sidecar keeps whole seconds: the second voice at 2.5 s is stamped start + 2 s.
        Assert.Equal(RecordingSessionService.StartTimeOf(audio).AddSeconds(2), doc.Entries[1].Timestamp);
    }
}
