using System.Collections.Concurrent;
using System.Diagnostics;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;
using Dallavel.Application;
using Dallavel.Cloud;
using Dallavel.Core.Storage;
using Dallavel.Stubs.Servers;

namespace Dallavel.Tests.Cloud;

/// <summary>The AWS and DashScope stand-ins, with the code's address variables and the profile pointed
/// at them. The variables are process-wide, so this collection runs alone.</summary>
public sealed class CloudStandIns : IDisposable
{
    public readonly string Profile = Directory.CreateTempSubdirectory("cloud-speech-").FullName;
    readonly StubServer _aws = StubServer.Start("aws");
    readonly StubServer _dashscope = StubServer.Start("dashscope", 0, new StubOptions { FailTask = "Access denied to the model." });
    static readonly string[] Variables = ["VELDALIO_PROFILE_ROOT", "VELDALIO_TRANSCRIBE_STREAMING", "VELDALIO_AWS_ENDPOINT", "VELDALIO_DASHSCOPE_WS"];
    readonly string?[] _before = Variables.Select(Environment.GetEnvironmentVariable).ToArray();

    public CloudStandIns()
    {
        Environment.SetEnvironmentVariable(Variables[0], Profile);
        Environment.SetEnvironmentVariable(Variables[1], _aws.BaseUrl.Replace("http:", "ws:"));
        Environment.SetEnvironmentVariable(Variables[2], _aws.BaseUrl);
        Environment.SetEnvironmentVariable(Variables[3], _dashscope.BaseUrl.Replace("http:", "ws:") + "/api-ws/v1/inference");
    }

    /// <summary>Writes tone bursts with ffmpeg, one track per expression of t (seconds).</summary>
    public static void Tones(string path, string format, params string[] tracks)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-v", "error", "-y" }) info.ArgumentList.Add(a);
        foreach (var t in tracks) foreach (var a in new[] { "-f", "lavfi", "-i", $"aevalsrc='{t}':s=48000:d=4" }) info.ArgumentList.Add(a);
        for (var i = 0; i < tracks.Length; i++) { info.ArgumentList.Add("-map"); info.ArgumentList.Add($"{i}:a"); }
        foreach (var a in format.Split(' ').Append(path)) info.ArgumentList.Add(a);
        using var ffmpeg = Process.Start(info)!;
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, ffmpeg.StandardError.ReadToEnd());
    }

    public void Dispose()
    {
        try { CredentialStore.Delete("awsAccessKey"); CredentialStore.Delete("awsSecretKey"); } catch { }
        for (var i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _before[i]);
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
    const string Low = "0.3*sin(2*PI*300*t)*between(t,0.5,1.5)", High = "0.3*sin(2*PI*2500*t)*between(t,2.5,3.5)";

    [Fact]
    public async Task StreamedWavGetsCaptionsFromItsAudio()
    {
        var wav = Path.Combine(standIns.Profile, "live.wav");
        CloudStandIns.Tones(wav, "-ac 2 -c:a pcm_s16le -f wav", Low + "+" + High);
        var bytes = File.ReadAllBytes(wav);
        var captions = new ConcurrentQueue<SpeechCaption>();
        var client = new StreamingSpeechClient("aws", "en", "AKIDTEST", "us-east-1", "secret");
        client.Caption += captions.Enqueue;
        client.Start();
        // 48 kHz stereo s16 in 100 ms pieces, as the recorder hands them over.
        for (var at = bytes.AsSpan().IndexOf("data"u8) + 8; at < bytes.Length; at += 19200)
            client.Append(bytes[at..Math.Min(at + 19200, bytes.Length)], Math.Min(19200, bytes.Length - at));
        for (var wait = 0; wait < 100 && captions.Count(c => c.Final) < 2; wait++) await Task.Delay(100);
        await client.DisposeAsync();

        var finals = captions.Where(c => c.Final).ToList();
        Assert.Equal(2, finals.Count);
        Assert.InRange(finals[0].StartSeconds, 0.45, 0.55);
        Assert.InRange(finals[1].StartSeconds, 2.45, 2.55);
        Assert.NotEqual(finals[0].Text, finals[1].Text);   // 300 Hz and 2.5 kHz read as different words
    }

    [Fact]
    public async Task FailedDashScopeTaskRaisesItsError()
    {
        var error = new TaskCompletionSource<string>();
        var client = new StreamingSpeechClient("dashscope", "zh", "sk-test");
        client.Status += text => { if (text.Contains("Access denied")) error.TrySetResult(text); };
        client.Start();
        var first = await Task.WhenAny(error.Task, Task.Delay(10000));
        await client.DisposeAsync();

        Assert.Same(error.Task, first);
        Assert.EndsWith("Access denied to the model.", error.Task.Result);
    }

    [Fact]
    public async Task CloudTranscriptionWritesSpeakerLabelledEntries()
    {
        CredentialStore.Set("awsAccessKey", "AKIDTEST");
        CredentialStore.Set("awsSecretKey", "secret");
        var settings = new SettingsStore(Path.Combine(standIns.Profile, "settings.json"));
        var saved = settings.Load();
        saved.AwsTranscribeBucket = "meetings";
        saved.LibraryRoot = Path.Combine(standIns.Profile, "library");
        settings.Save(saved);
        // A two-track recording: the other side speaks low, then the microphone speaks high.
        var audio = Path.Combine(Directory.CreateDirectory(Path.Combine(saved.LibraryRoot, "recordings")).FullName, "veldalio_20260514_013100.m4a");
        CloudStandIns.Tones(audio, "-c:a aac", Low, High);
        File.SetLastWriteTimeUtc(audio, DateTime.UtcNow.AddMinutes(-1));
        using var vm = new HistoryViewModel(new LibraryService(saved.LibraryRoot), PostProcessQueue.ForJobs((_, _, _) => Task.FromResult<string?>(null)),
            new FfmpegPlayerService(), settings, requireLicense: () => true, profileRoot: standIns.Profile);
        vm.Selected = vm.Items.Single();

        await vm.TranscribeCloudCommand.ExecuteAsync(null);

        var doc = TranscriptStore.LoadDoc(audio)!;
        Assert.Equal("aws", doc.TranscriptSource);
        Assert.Equal(["说话人1", "说话人2"], doc.Entries.Select(e => e.Speaker));
        // The sidecar keeps whole seconds: the second voice at 2.5 s is stamped start + 2 s.
        Assert.Equal(RecordingSessionService.StartTimeOf(audio).AddSeconds(2), doc.Entries[1].Timestamp);
    }
}
