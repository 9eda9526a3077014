/*
 * Runs the application's server-facing jobs against loopback StubServer instances started inside
 * each test: meeting summary, connection test, meeting chat, update check, model download and
 * model deletion. Each test gets a fresh temporary profile folder, which the constructor puts in
 * VELDALIO_PROFILE_ROOT before any SettingsStore is built. Meeting saves settings that point the
 * chat provider at a given server and writes an eight-line transcript sidecar beside an empty
 * recording. ModelHost serves one file and points both model host variables at that server.
 * Dispose restores the variables and then deletes the profile.
 */
using System.Security.Cryptography;
using Dallavel.App.ViewModels;
using Dallavel.Application;
using Dallavel.Application.Updates;
using Dallavel.Core.Linguistic;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Stubs.Servers;

namespace Dallavel.Tests.Application;

/// <summary>
/// Parallel runs are turned off because these tests change process-wide environment variables, and
/// two classes running at once could see each other's profile or hosts.
/// </summary>
[CollectionDefinition("application stand-ins", DisableParallelization = true)]
public sealed class ApplicationStandInsCollection { }

/// <summary>The jobs that talk to servers, built as App.cs joins them, against the loopback stand-ins.
/// They set process-wide variables (profile, feed, model hosts), so they run alone.</summary>
[Collection("application stand-ins")]
public sealed class ServerJobTests : IDisposable
{
    /// <summary>
    /// Lists every environment variable the tests here set. It is disposed before the profile
    /// folder is deleted.
    /// </summary>
    readonly EnvironmentScope _variables = new("VELDALIO_PROFILE_ROOT", "VELDALIO_UPDATE_FEED", "VELDALIO_MODEL_HOST", "VELDALIO_MODEL_MIRROR");
    readonly string _profile = Directory.CreateTempSubdirectory("appl-servers-").FullName;
    readonly SettingsStore _store;
    readonly PrivacyPolicy _policy;

    public ServerJobTests()
    {
        // This is set before the store is built with a null path, so the store is created only
        // after the profile root already points at the temporary folder.
        Environment.SetEnvironmentVariable("VELDALIO_PROFILE_ROOT", _profile);
        _store = new SettingsStore(null);
        // The lambda calls Load on every check, so the policy sees whatever settings a test has
        // saved since.
        _policy = new PrivacyPolicy(() => _store.Load().LocalOnlyMode);
    }

    string Library => Path.Combine(_profile, "Library");

    /// <summary>One English meeting in the library; the Ollama endpoint set to the chat stand-in.</summary>
    string Meeting(StubServer chat)
    {
        var settings = _store.Load();
        settings.LibraryRoot = Library;
        settings.AnalysisLanguage = "en";
        settings.Cloud.Kind = ProviderKind.Ollama;
        settings.Cloud.OllamaEndpoint = chat.BaseUrl;
        _store.Save(settings);
        var audio = Path.Combine(Library, "recordings", "veldalio_20260514_093000.m4a");
        Directory.CreateDirectory(Path.GetDirectoryName(audio)!);
        File.WriteAllBytes(audio, new byte[64]);
        string[] lines =
        [
            "Welcome everyone, today we review the budget for the launch.", "The budget for marketing is too high this quarter.",
            "Ben will send the budget figures by Friday.", "We agreed to cut the travel budget by ten percent.",
            "The launch date stays in June.", "Anna should schedule the launch review next week.",
            "Any questions about the launch plan?", "Thanks, see you next week.",
        ];
        // Timestamps step 10 s per line and channels alternate, starting on System. Index 2
        // therefore sits 20 s after the start, which is the @00:00:20 the chat answer must cite.
        TranscriptStore.SaveDoc(audio, new TranscriptDocument
        {
            Entries = lines.Select((text, i) => new TranscriptEntry
            {
                Timestamp = new DateTimeOffset(new DateTime(2026, 5, 14, 9, 30, 0).AddSeconds(10 * i)),
                Channel = i % 2 == 0 ? Channel.System : Channel.Mic,
                Text = text,
            }).ToList(),
        });
        return audio;
    }

    /// <summary>A files stand-in serving one file, with both model hosts pointed at it (under its two names).</summary>
    StubServer ModelHost(string name, Action<FileStream> write, long? cutAfter = null)
    {
        var root = Directory.CreateDirectory(Path.Combine(_profile, "hosted")).FullName;
        // The file is written and closed before the server starts, so the server has the whole
        // file to serve. cutAfter goes into the server options, and the resume test uses it to end
        // a transfer partway through.
        using (var file = File.Create(Path.Combine(root, name))) write(file);
        var host = StubServer.Start("files", 0, new StubOptions { Root = root, CutAfter = cutAfter });
        Environment.SetEnvironmentVariable("VELDALIO_MODEL_HOST", host.BaseUrl);
        Environment.SetEnvironmentVariable("VELDALIO_MODEL_MIRROR", host.BaseUrl.Replace("127.0.0.1", "localhost"));
        return host;
    }

    [Fact]
    public async Task MinutesFromTheOllamaEndpointAreWrittenToTheSidecar()
    {
        using var chat = StubServer.Start("chat");
        var audio = Meeting(chat);
        var summary = new SummaryService(new CloudConfigService(_policy, () => _store.Load().Cloud), null,
            () => _store.Load().EffectiveAnalysisLanguage);

        var result = await summary.SummarizeStreamingAsync(audio, new Progress<string>());   // streamed, as the library asks

        var doc = TranscriptStore.LoadDoc(audio)!;
        // The returned summary must equal the one stored in the sidecar, which shows that the
        // service wrote its result back to disk.
        Assert.Equal(result.Summary, doc.CloudSummary);
        var kinds = MinutesLayout.Sections(doc.CloudSummary!).Sections.Select(s => s.Kind).ToList();
        Assert.Contains(MinutesLayout.SectionKind.Overview, kinds);
        Assert.Contains(MinutesLayout.SectionKind.Actions, kinds);
        Assert.True(result.TitleSaved);
        Assert.Contains("Budget", doc.AutoTitle);
        // The first chapter carries the clock time of the first transcript entry, not an offset
        // from zero.
        Assert.Equal("09:30:00", SummaryChapters.Parse(doc.CloudSummary!)[0].Time);
    }

    [Fact]
    public async Task ConnectionTestReachesTheOllamaEndpoint()
    {
        using var chat = StubServer.Start("chat");
        // Meeting is called here only for the settings it saves; the returned audio path is not
        // needed.
        Meeting(chat);

        var (ok, message) = await new CloudConfigService(_policy, () => _store.Load().Cloud).TestConnectionAsync();

        Assert.True(ok, message);
    }

    [Fact]
    public async Task ChatAnswerCitesTheTranscript()
    {
        using var chat = StubServer.Start("chat");
        Meeting(chat);
        var service = new MeetingChatService(new CloudConfigService(_policy, () => _store.Load().Cloud),
            _store.Load().EffectiveLibraryRoot);

        // The items come from scanning the library folder that Meeting filled, so the answer can
        // cite that recording by file name and time.
        var answer = await service.AskAsync(new MeetingConversation(), "Who sends the budget figures?",
            new LibraryService(Library).Scan().Items);

        Assert.Contains("Ben will send the budget figures by Friday. 〔veldalio_20260514_093000 @00:00:20〕", answer);
        // Exactly one conversation is saved, holding two messages: the question and the answer.
        Assert.Equal(2, Assert.Single(service.LoadAll()).Messages.Count);
    }

    [Fact]
    public async Task UpdateCheckRejectsAManifestNoKeySigned()
    {
        var feed = Directory.CreateDirectory(Path.Combine(_profile, "feed")).FullName;
        // The manifest is well-formed JSON with a 64-character digest and a base64 signature, so
        // the check passes parsing and reaches signature verification.
        File.WriteAllText(Path.Combine(feed, "latest.json"), "{\"payload\":{\"productId\":\"dallavel\",\"platform\":\"win-x64\","
            + "\"edition\":\"public\",\"version\":\"9.0.0.0\",\"displayVersion\":\"9.0\",\"url\":\"https://127.0.0.1/v.zip\","
            + $"\"sha256\":\"{new string('a', 64)}\",\"size\":1}},\"signature\":\"{Convert.ToBase64String(new byte[64])}\"}}");
        using var files = StubServer.Start("files", 0, new StubOptions { Root = feed });
        Environment.SetEnvironmentVariable("VELDALIO_UPDATE_FEED", files.BaseUrl + "/latest.json");
        var updates = new UpdateService(_policy, null, "UPDATE_VERIFICATION_KEY_PLACEHOLDER");

        // Going from 1.0 to a manifest of 9.0 would otherwise count as an update; the test
        // requires the check to throw instead.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updates.CheckAsync(new Version(1, 0, 0, 0), "en"));

        Assert.Equal("Update signature verification failed", error.Message);
    }

    [Fact]
    public async Task SpeakerModelDownloadGoesOnFromTheCutAtTheMirror()
    {
        // 3,000,000 bytes is larger than the 1,000,000-byte cut, so the first host ends the
        // transfer about a third of the way in.
        var bytes = RandomNumberGenerator.GetBytes(3_000_000);
        using var host = ModelHost("voice.onnx", f => f.Write(bytes), cutAfter: 1_000_000);
        var target = Path.Combine(_profile, "models", "speakers", "voice.onnx");
        var progress = new List<long>();

        // The download gate reads the policy's LocalOnly on each call and allows network access
        // only while it is false.
        await new ModelDownloader(new HttpClient(), () => !_policy.LocalOnly).DownloadAsync(
            new DownloadTarget(target, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)),
                SpeakerRecognitionService.SourcesOf("csukuangfj/speaker-embedding-models", "voice.onnx", false)),
            progress.Add);

        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.Single(progress, 0L);    // the mirror went on from the cut, not from the start
        // The second report must fall between 1 and 1,000,000, so the mirror resumed at or before
        // the cut rather than from zero.
        Assert.InRange(progress[1], 1, 1_000_000);
    }

    [Fact]
    public async Task WhisperModelWhoseHashFailsIsNotInstalled()
    {
        // SetLength makes a zero-filled file of that length; the test expects its hash not to
        // match, so verification fails.
        using var host = ModelHost("ggml-tiny.bin", f => f.SetLength(77_691_713));
        var models = Path.Combine(_profile, "models");
        // MirrorFirst and the network gate are read from freshly loaded settings on each call.
        var manager = new WhisperModelManager(models, () => _store.Load().MirrorFirst, null, null,
            () => !_store.Load().LocalOnlyMode);

        var row = new ModelRow(manager, manager.List().Single(m => m.Name == "tiny"));   // as Settings › Models lists it

        await row.DownloadCommand.ExecuteAsync(null);
        row.Apply(manager.List().Single(m => m.Name == "tiny"));   // the refresh the manager's Changed posts

        Assert.Contains("failed verification", row.StatusText);
        // EnumerateFiles looks only at the top of the models folder, and no file, partial or
        // complete, may remain there after the failed check.
        Assert.Empty(Directory.EnumerateFiles(models));
        Assert.Equal(ModelState.Missing, manager.List().Single(m => m.Name == "tiny").State);
    }

    [Fact]
    public void DeletingAQwenModelWithOnlyItsGpuFileRemovesIt()
    {
        var models = Path.Combine(_profile, "models");
        var gguf = Path.Combine(models, "qwen3-asr-0.6b", "Qwen3-ASR-0.6B-Q8_0.gguf");
        Directory.CreateDirectory(Path.GetDirectoryName(gguf)!);
        File.WriteAllBytes(gguf, new byte[16]);   // the tokenizer folder was never downloaded
        // Mirror-first is off and the network gate is open, but deletion only touches local
        // folders.
        var manager = new WhisperModelManager(models, () => false, null, null, () => true);

        manager.Delete("qwen3-asr-0.6b");

        // The whole model folder must go, even though it held only the .gguf file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(gguf)));
    }

    public void Dispose()
    {
        // The variables are restored before the profile folder is removed.
        _variables.Dispose();
        Directory.Delete(_profile, true);
    }
}
