using System.Net.Http;
using System.Security.Cryptography;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>Who said what in the system-audio track, and, above that, who the people are.
///
/// The first half writes per-segment speaker labels into the newest transcript file. Whisper's
/// own text is never touched: only Channel=System entries, only SpeakerLabel. The second half
/// remembers voices between recordings and names the ones it recognises — or, with
/// "记住说话人" on, the ones nobody named at all — and that part is decided entirely in
/// <see cref="SpeakerMemory.Apply"/>, which says what to change and is tested; this class
/// supplies the voices and the names and performs the change.</summary>
public sealed class SpeakerRecognitionService
{
    /// <summary>Diarisation replaces the transcript the live roster is still writing; one at a
    /// time, since concurrent writers would each move labels under the other's feet. Static
    /// for the same reason Whisper's model gate is: Settings and the post-recording
    /// auto-recognise can hold different instances.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// SeparateAsync reads these by index, so the segmentation model must stay first and the
    /// embedding model second.
    /// </summary>
    private static readonly (string Repo, string File, long Bytes, string Sha256)[] Models =
    [
        ("csukuangfj/sherpa-onnx-pyannote-segmentation-3-0", "model.onnx", 5_992_913,
            "220ad67ca923bef2fa91f2390c786097bf305bceb5e261d4af67b38e938e1079"),
        ("csukuangfj/speaker-embedding-models", "3dspeaker_speech_eres2net_base_sv_zh-cn_3dspeaker_16k.onnx",
            39_593_761, "1a331345f04805badbb495c775a6ddffcdd1a732567d5ec8b3d5749e3c7a5e4b"),
    ];

    private readonly string _models;
    private readonly PrivacyPolicy _privacy;
    private readonly Func<bool> _mirrorFirst;
    private readonly HttpClient? _http;
    private readonly Func<string, SpeakerMemoryService?> _memory;

    public SpeakerRecognitionService(PrivacyPolicy privacy, string? modelDirectory = null,
        Func<string, SpeakerMemoryService?>? memory = null, Func<bool>? mirrorFirst = null,
        HttpClient? http = null)
    {
        _privacy = privacy;
        _models = modelDirectory ??
                  Path.Combine(AppPaths.ProfileRoot, "models", "speakers");
        _memory = memory ?? (path =>
            SpeakerMemoryService.ForRecording(path, () => new SettingsStore().Load().RememberSpeakers));
        _mirrorFirst = mirrorFirst ?? (() => new SettingsStore().Load().MirrorFirst);
        // Let the caller keep a real client for good; by default every call has its own.
        _http = http;
    }

    /// <summary>Every host the model file can be fetched from, in the order to try them.</summary>
    public static IReadOnlyList<string> SourcesOf(string repository, string file, bool mirrorFirst) =>
        DownloadSources.Hosts(mirrorFirst)
            .Select(host => $"{host}/{repository}/resolve/main/{file}?download=true")
            .ToArray();

    /// <summary>Writes speaker labels into the newest transcript for audioPath. Returns how
    /// many distinct speakers the recording had (0 when the system track is silent or there
    /// was nothing to label). Different from <see cref="SeparateAsync"/> only in what it
    /// returns — kept for callers that never had a speaker library.</summary>
    public async Task<int> RecognizeAsync(string audioPath, IProgress<string>? progress = null,
        CancellationToken ct = default) =>
        (await SeparateAsync(audioPath, progress, ct)).Speakers;

    /// <summary>Labels the system track, then — with "记住说话人" on — tells every voice heard
    /// to the library and names the ones it recognises. A recording that cannot be labelled
    /// remembers nothing this time either, so one re-run cannot double-count it.</summary>
    public async Task<SpeakerSeparationResult> SeparateAsync(string audioPath,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Waiting sits outside the try, so a wait cancelled by ct never reaches the Release below.
        await Gate.WaitAsync(ct);
        try
        {
            var doc = TranscriptStore.LoadDoc(audioPath) ?? throw new IOException(
                Bilingual.Pick("请先转写录音。", "Transcribe the recording first."));
            // A document with no source list is read as track 0. A list without "system" gives -1,
            // which the next check rejects.
            var track = doc.Sources?.IndexOf("system") ?? 0;
            if (track < 0 || !doc.Entries.Any(e => e.Channel == Channel.System))
                throw new InvalidOperationException(Bilingual.Pick("此录音没有对方声道的转写。",
                    "This recording has no transcript of the remote side."));

            await EnsureModelsAsync(progress, ct);
            // Voices and labels in one pass over the same embeddings: asking twice would mean
            // embedding twice, and clustering is the expensive part of all of it.
            var result = await SpeakerDiarizer.IdentifyWithVoicesAsync(audioPath, track,
                Path.Combine(_models, Models[0].File), Path.Combine(_models, Models[1].File),
                new Progress<double>(p =>
                    progress?.Report(Bilingual.Pick($"说话人识别 {p:P0}", $"Identifying speakers {p:P0}"))),
                ct, true);
            var segments = result.Segments;
            // This is the last cancellation point before the transcript is rewritten, so a
            // cancelled run leaves the file as it was.
            ct.ThrowIfCancellationRequested();

            var count = 0;
            TranscriptStore.Mutate(audioPath, live =>
                count = SpeakerDiarizer.Apply(segments, live.Entries,
                    RecordingSessionService.StartTimeOf(audioPath)));

            var labels = SpeakerDiarizer.Labels(segments);
            // Voices are re-keyed from the diarizer's ids to the labels written into the
            // transcript, and a voice with no label is dropped.
            var voices = result.Voices
                .Where(pair => labels.ContainsKey(pair.Key))
                .ToDictionary(pair => labels[pair.Key], pair => pair.Value);
            // With no memory service this returns null, and the result reports no auto-named
            // speakers.
            var memory = _memory(audioPath)?.AfterSeparation(audioPath, voices);
            return new SpeakerSeparationResult(count, memory?.Auto.Count ?? 0,
                memory?.Auto ?? []);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task EnsureModelsAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // Model files run to tens of MB, well past HttpClient's 100-second default, so only ct
        // limits the download.
        var http = _http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            foreach (var model in Models)
            {
                var path = Path.Combine(_models, model.File);
                // A file that is already valid needs no network and never reaches the privacy
                // check.
                if (await Valid(path, model.Bytes, model.Sha256, ct)) continue;
                var sources = SourcesOf(model.Repo, model.File, _mirrorFirst());
                // The privacy check covers only the first source, before anything is fetched.
                _privacy.AssertCloudAllowed(sources[0]);
                // LocalOnly is passed as a function, so it is read whenever the downloader calls
                // it rather than fixed here.
                var downloader = new ModelDownloader(http, () => !_privacy.LocalOnly);
                // Progress is shown in whole MiB by integer division: the embedding model's
                // 39,593,761 bytes show as 37 MB.
                await downloader.DownloadAsync(new DownloadTarget(path, model.Bytes, model.Sha256, sources),
                    done => progress?.Report(Bilingual.Pick(
                        $"下载说话人模型 {done / 1048576} / {model.Bytes / 1048576} MB",
                        $"Downloading speaker models {done / 1048576} / {model.Bytes / 1048576} MB")), ct);
            }
        }
        finally
        {
            // Only a client created in this method is disposed; a caller's client stays open.
            if (_http == null) http.Dispose();
        }
    }

    /// <summary>A file of the wrong size or hash is one to re-download.</summary>
    private static async Task<bool> Valid(string path, long bytes, string hash, CancellationToken ct)
    {
        // The size check comes first, so a truncated file is rejected without hashing it.
        if (!File.Exists(path) || new FileInfo(path).Length != bytes) return false;
        await using var input = File.OpenRead(path);
        var actual = await SHA256.HashDataAsync(input, ct);
        // Convert.ToHexString returns uppercase while the stored hashes are lowercase, hence the
        // case-insensitive compare.
        return Convert.ToHexString(actual).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }
}
