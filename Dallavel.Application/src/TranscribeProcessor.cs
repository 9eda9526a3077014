using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>
/// The single transcription engine of the app. It decodes a WAV, runs whisper
/// over what is said and writes the result next to the recording — from a
/// recording session or from an imported meeting audio file alike.
/// </summary>
public sealed class TranscribeProcessor : IDisposable
{
    private readonly Func<string> _model;
    private readonly string _modelsDirectory;
    private readonly Func<string> _language;
    private readonly Func<Task<string>>? _analyze;
    private readonly Action<string> _log;
    private readonly Func<bool> _canTranscribe;
    private readonly Func<Channel, string>? _channelLanguage;
    private readonly Func<string, string?>? _locate;

    private ISpeechTranscriber? _whisper;
    private string? _loadedModel;
    private readonly SemaphoreSlim _modelGate = new(1, 1);

    /// <summary>The catch-up note left on a transcript it re-transcribed.</summary>
    public const string ReplacedNote = "replaced";

    /// <summary>What the loaded model is running on.</summary>
    public string? Device => _whisper?.Device;

    public TranscribeProcessor(
        Func<string> model,
        Func<string> language,
        Func<Task<string>>? analyze = null,
        Action<string>? log = null,
        Func<bool>? canTranscribe = null,
        Func<Channel, string>? channelLanguage = null,
        string? modelsDirectory = null,
        Func<string, string?>? locate = null)
    {
        _locate = locate;
        _model = model;
        _modelsDirectory = modelsDirectory ?? WhisperModelManager.DefaultDirectory;
        _language = language;
        _analyze = analyze;
        _log = log ?? delegate { };
        _canTranscribe = canTranscribe ?? (() => true);
        _channelLanguage = channelLanguage;
    }

    /// <summary>
    /// Decode and transcribe recording session <paramref name="audioPath"/>,
    /// writing the result next to it. <paramref name="audioPath"/> is the master
    /// WAV of an imported meeting audio file alike — speech recognition cannot
    /// decode an mp3 or an m4a on its own.
    /// </summary>
    public async Task Process(string audioPath, Action<JobPhase, double> report, CancellationToken ct)
        => await Run(audioPath, false, report, ct);

    /// <summary>
    /// The same engine as most manual transcriptions, but owning cancellation, fallback and
    /// whole-recording replacement only when the user's transcript is unchanged since the queue
    /// last saw it.
    /// </summary>
    public Task<string> ProcessJob(PostProcessJob job, Action<JobPhase, double> report, CancellationToken ct)
        => Run(job.AudioPath, job.Automatic, report, ct);

    private async Task<string> Run(
        string audioPath, bool automatic, Action<JobPhase, double> report, CancellationToken ct)
    {
        // Runs first, so an unlicensed call neither loads a model nor reads the transcript.
        if (!_canTranscribe())
            throw new InvalidOperationException("license_required");

        var model = _model();

        if (automatic)
        {
            // The recording may have been moved since it was queued; follow it
            // by its audio-track identity rather than re-transcribing a ghost.
            if (!File.Exists(audioPath))
            {
                var moved = _locate?.Invoke(audioPath);
                if (moved is null)
                    return Skipped(audioPath, "the recording is gone");
                // Everything below, including the edit check and the final write, uses this new
                // location.
                audioPath = moved;
            }

            // Reconcile the catch-up model with what is actually ready: the
            // queued model may have left the disk, or none may be left at all.
            var chosen = AutoRetranscriber.PickModel(model, _modelsDirectory);
            if (chosen is null)
                return Skipped(audioPath, "no speech model on disk");
            // The catch-up model may differ from the configured one, and only this run uses it.
            model = chosen;

            // Queue state lives outside the transcript file; check the file
            // itself — a hand-edit or review since queuing vetoes replacement.
            if (TranscriptionPipeline.HasManualEdits(TranscriptStore.LoadDoc(audioPath)))
                return Skipped(audioPath, "the transcript was edited by hand");
        }

        var (format, modelFile) = WhisperModelManager.ResolveForThisMachine(_modelsDirectory, model);
        if (!WhisperModelManager.IsPresent(_modelsDirectory, model))
        {
            // Reported before throwing, so the job shows it is blocked on the model rather than
            // only failing.
            report(JobPhase.WaitingForModel, 0);
            throw new InvalidOperationException(
                Core.Logic.Bilingual.Pick(
                    $"语音模型未下载：{WhisperModelManager.DisplayNameOf(model)}。请在 设置 → AI 下载，或在那里改选已下载的模型。",
                    $"The speech model is not downloaded: {WhisperModelManager.DisplayNameOf(model)}. Download it in Settings → AI, or choose a downloaded model there."));
        }

        // The cache key pairs the file with the device, e.g. "path|gpu". A change in either forces
        // a reload, while repeated jobs on the same pair reuse the loaded engine.
        var wantedDevice = modelFile + "|" + (SpeechEngines.WouldUseGpu(model, modelFile) ? "gpu" : "cpu");
        string? note = null;
        // Loading and transcription are serialized, so no run replaces or disposes the engine
        // while another run still transcribes with it.
        await _modelGate.WaitAsync(ct);
        try
        {
            if (_loadedModel != wantedDevice)
            {
                // Verification runs only on a reload, so the file check is paid once per model and
                // device.
                if (!await WhisperModelManager.ValidateFileAsync(modelFile, format, ct))
                    throw new InvalidDataException("Speech model verification failed. Verify or download it again in Settings > AI.");

                _whisper?.Dispose();
                // Cleared before creating, so if creation throws, no disposed engine stays
                // referenced and the next run loads again.
                _whisper = null;
                _loadedModel = null;
                _whisper = await SpeechEngines.CreateAsync(model, modelFile, _log, true);
                _loadedModel = wantedDevice;
            }
            // After a CPU fallback _loadedModel stays null, so the next run reloads and tries the
            // wanted device again.
            await GpuFallback.RunAsync(
                _whisper!,
                async engine => note = await Transcribe(engine, audioPath, automatic, report, ct),
                () =>
                {
                    // The failed engine is already disposed — drop it so the next
                    // transcription cannot dispose it again or mistake it for an
                    // already-loaded model.
                    _whisper = null;
                    _loadedModel = null;
                    return SpeechEngines.CreateAsync(model, modelFile, _log, false);
                },
                cpu => _whisper = cpu,
                _log);
        }
        finally
        {
            _modelGate.Release();
        }

        if (_analyze is not null)
        {
            // Analysis is skipped once cancelled, even though the transcript has already been
            // written.
            ct.ThrowIfCancellationRequested();
            report(JobPhase.Analyzing, 0);
            await _analyze();
        }

        // Manual runs return null. Automatic ones append the model name, e.g. "replaced: 12 lines
        // (name)". Skips returned before loading carry no suffix.
        return automatic ? note + " (" + WhisperModelManager.DisplayNameOf(model) + ")" : null!;
    }

    private string Skipped(string audioPath, string why)
    {
        _log($"not re-transcribing {System.IO.Path.GetFileName(audioPath)}: {why}");
        return $"skipped: {why}";
    }

    private async Task<string> Transcribe(
        ISpeechTranscriber engine, string audioPath, bool automatic, Action<JobPhase, double> report, CancellationToken ct)
    {
        var pipeline = new TranscriptionPipeline(engine, _log);

        // A recording that carries its own language keeps it; otherwise the
        // configured language applies.
        var sessionStart = RecordingSessionService.StartTimeOf(audioPath);
        var doc = TranscriptStore.LoadDoc(audioPath);
        var language = doc?.AudioLanguage ?? _language();
        // "auto" or blank becomes null, meaning no fixed language.
        if (language == "auto" || string.IsNullOrWhiteSpace(language))
            language = null;

        report(JobPhase.Decoding, 0);
        var probe = await AudioMedia.ProbeAsync(audioPath, ct);
        var tracks = new List<TrackTranscript>();
        for (var t = 0; t < probe.TrackCount; t++)
        {
            // Without recorded sources, track 0 is system audio and every later track is the
            // microphone.
            var channel = doc?.Sources?.ElementAtOrDefault(t) switch
            {
                "mic" => Channel.Microphone,
                "system" => Channel.System,
                _ => t == 0 ? Channel.System : Channel.Microphone,
            };
            var trackPhase = channel == Channel.Microphone
                ? JobPhase.TranscribingMicrophone
                : JobPhase.TranscribingSystemAudio;
            // The recording's own language wins; otherwise the per-channel
            // language, then the default one.
            var trackLanguage = doc?.AudioLanguage ?? _channelLanguage?.Invoke(channel) ?? language;
            if (trackLanguage == "auto" || string.IsNullOrWhiteSpace(trackLanguage))
                trackLanguage = null;
            report(trackPhase, 0);
            tracks.Add(await pipeline.TranscribeTrackAsync(
                audioPath, t, channel, sessionStart,
                trackLanguage, new Progress<TimeSpan>(p => report(trackPhase, p.TotalSeconds)), ct,
                translateToEnglish: doc?.TranslateToEnglish == true));
        }
        // Checked after all tracks, so a cancelled job commits nothing.
        ct.ThrowIfCancellationRequested();

        report(JobPhase.Deduplicating, 0);

        if (!automatic)
        {
            // Manual and import transcriptions own the whole stream: replace it
            // wholesale, exactly as before.
            TranscriptionPipeline.Commit(audioPath, tracks, engine.Source);
            _log($"transcribed {System.IO.Path.GetFileName(audioPath)} on {engine.Device}");
            return null!;
        }

        // The recording may have moved while whisper was running — never write a
        // transcript next to a path that no longer holds the audio.
        var target = File.Exists(audioPath) ? audioPath : _locate?.Invoke(audioPath);
        if (target is null)
            return Skipped(audioPath, "the recording is gone");

        // The outcome can still report a hand edit made after the check that ran before
        // transcription.
        var outcome = TranscriptionPipeline.CommitKeepingLive(target, tracks, engine.Source);
        var lines = tracks.Sum(track => track.Entries.Count);
        _log(outcome switch
        {
            TranscriptionPipeline.AutomaticCommit.Replaced =>
                $"re-transcribed {System.IO.Path.GetFileName(target)} on {engine.Device}: {lines} lines, live captions kept",
            TranscriptionPipeline.AutomaticCommit.KeptLiveBecauseNoSpeech =>
                $"re-transcription of {System.IO.Path.GetFileName(target)} found no speech; live captions kept",
            _ => $"not replacing the transcript of {System.IO.Path.GetFileName(target)}: it was edited by hand",
        });
        return outcome switch
        {
            TranscriptionPipeline.AutomaticCommit.Replaced => $"replaced: {lines} lines",
            TranscriptionPipeline.AutomaticCommit.KeptLiveBecauseNoSpeech => "skipped: no speech found",
            _ => "skipped: the transcript was edited by hand",
        };
    }

    public void Dispose() => _whisper?.Dispose();
}
