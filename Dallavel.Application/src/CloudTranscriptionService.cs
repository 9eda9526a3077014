/*
 * Turns a recording into cloud transcript entries. It checks the license hook and the local-only
 * policy, probes the audio, and builds a mono copy in a hidden ".merged" folder beside the
 * recording. It then sends that copy to a batch transcriber and rewrites the stored transcript's
 * entries. A static semaphore lets only one merge run at a time across every instance.
 */
using Dallavel.Cloud;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>
/// Cloud transcription: probe → merge to one mono m4a (kept beside the recording) → Amazon Transcribe
/// batch → transcript entries. Merges are serialized so concurrent runs never race on the same file.
/// </summary>
public sealed class CloudTranscriptionService
{
    private readonly SettingsStore _settings;
    private readonly PrivacyPolicy _privacy;
    private readonly Func<bool> _canTranscribe;

    public CloudTranscriptionService(SettingsStore settings, Func<bool>? canTranscribe = null)
    {
        _settings = settings;
        // The lambda reloads settings on every check, so local-only mode is read fresh each time
        // rather than captured once.
        _privacy = new PrivacyPolicy(() => settings.Load().LocalOnlyMode);
        _canTranscribe = canTranscribe ?? (() => true);
    }

    public async Task TranscribeAsync(string audioPath, IProgress<string>? progress, CancellationToken ct = default)
    {
        // The default hook always allows; a false result throws before any settings load or
        // network check.
        if (!_canTranscribe()) throw new InvalidOperationException("license_required");
        var settings = _settings.Load();
        _privacy.AssertCloudAllowed("https://transcribe." + settings.AwsTranscribeRegion + ".amazonaws.com");

        var probe = await AudioMedia.ProbeAsync(audioPath, ct);
        // A clip shorter than one second (for example 0.6 s) or with no tracks is rejected before
        // any merge work.
        if (probe.DurationSeconds < 1 || probe.TrackCount == 0)
            throw new InvalidOperationException(Bilingual.Pick("音频为空或损坏", "The audio is empty or damaged"));

        var workDir = Path.Combine(Path.GetDirectoryName(audioPath)!, ".merged");
        var merged = Path.Combine(workDir, Path.GetFileName(audioPath));
        await MergeGate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(workDir);
            // The mono copy is reused unless it is missing or older than the recording, so
            // re-transcribing an unchanged file skips the merge.
            if (!File.Exists(merged) || File.GetLastWriteTimeUtc(merged) < File.GetLastWriteTimeUtc(audioPath))
            {
                progress?.Report(Bilingual.Pick("合成单声道音频…", "Mixing tracks to mono…"));
                // Merging into a uniquely named temp file and then moving it means a failed or
                // cancelled merge never leaves a partial file at the merged path; the finally
                // removes the leftover temp file.
                var tmp = merged + "." + Guid.NewGuid().ToString("N") + ".m4a";
                try
                {
                    await AudioMedia.MergeToMonoAsync(audioPath, tmp, ct);
                    File.Move(tmp, merged, overwrite: true);
                }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
            }
        }
        finally { MergeGate.Release(); }

        // Checked again because the merge can take a while and local-only mode may have been
        // turned on in the meantime.
        _privacy.AssertCloudAllowed("https://transcribe." + settings.AwsTranscribeRegion + ".amazonaws.com");
        var client = new AwsBatchTranscriber(
            settings.AwsTranscribeRegion, settings.AwsTranscribeBucket,
            CredentialStore.Get("awsAccessKey"),
            CredentialStore.Get("awsSecretKey"),
            CredentialStore.Get("awsSessionToken"));
        // The recording's own audio language, else the settings default.
        var language = TranscriptStore.LoadDoc(audioPath)?.AudioLanguage
                       ?? settings.AudioLanguage;
        var segments = await client.TranscribeAsync(merged, probe.DurationSeconds, settings.Diarization, language, progress, ct);
        ct.ThrowIfCancellationRequested();

        var start = RecordingSessionService.StartTimeOf(audioPath);
        var doc = TranscriptStore.LoadDoc(audioPath);
        // Only a single-track recording whose first source is "mic" counts as mic audio, and its
        // speaker labels are dropped; anything else, including a missing doc, is Both.
        var channel = probe.TrackCount == 1 && doc?.Sources?.FirstOrDefault() == "mic"
            ? Channel.Mic : Channel.Both;
        TranscriptStore.Mutate(audioPath, d =>
        {
            // Replaces all existing entries; each segment's offset is added to the recording
            // start, so a 10:00:00 start plus 75.5 s gives 10:01:15.5.
            d.Entries = segments.Select(s => new TranscriptEntry
            {
                Text = Transcription.ChineseVariant.Normalize(s.Text, language),
                Timestamp = start + TimeSpan.FromSeconds(s.StartSeconds),
                Speaker = channel == Channel.Mic ? null : s.Speaker,
                Channel = channel,
            }).ToList();
            d.TranscriptSource = "aws";
        });
    }

    /// <summary>
    /// Shared by all instances, so two services working in the same folder cannot race on one
    /// merged file.
    /// </summary>
    private static readonly SemaphoreSlim MergeGate = new(1, 1);
}
