using Dallavel.Core.Logic;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>
/// Re-transcribes a finished meeting with the best downloaded model — without
/// dragging the user into a window they did not ask for. The pure decision is Core's
/// <see cref="AutoRetranscribe"/>; this is the wiring, with the side effects handed
/// in so it can be tested without a finished recording.
/// </summary>
public sealed class AutoRetranscriber
{
    /// <summary>Best model first — a meeting's record is worth more in a bigger model.</summary>
    public static IReadOnlyList<string> BestFirst { get; } = new[]
    {
        "qwen3-asr-1.7b", "qwen3-asr-0.6b",
        "large-v3", "medium",
        "small", "base", "tiny",
    };

    /// <summary>Every re-transcribable model actually on this machine, best first —
    /// the Whisper half of "the best model already downloaded".</summary>
    public static IReadOnlyList<string> ModelsOnDisk(string? modelsDirectory = null)
    {
        var directory = modelsDirectory ?? WhisperModelManager.DefaultDirectory;
        // The result keeps BestFirst's order, so the first entry is the best model present.
        // Downloaded models missing from BestFirst are never considered, and the list is empty
        // when none are present.
        return BestFirst.Where(model => WhisperModelManager.IsPresent(directory, model)).ToList();
    }

    /// <summary>Whether an integrated Qwen3-ASR model (0.6B or 1.7B) is on this
    /// machine. The engine is integrated, so it is a candidate on its own merits,
    /// ranked above Whisper (BestFirst). Gated on presence.</summary>
    public static bool QwenOnDisk(string? modelsDirectory = null)
        => ModelsOnDisk(modelsDirectory).Any(model => WhisperModelManager.EngineOf(model) == "qwen3-asr");

    /// <summary>What to retry with — the Qwen3-ASR pin (0.6B / 1.7B) or the best
    /// Whisper model on disk — or none, which keeps the original and says why. Gated
    /// on presence for every model. Thin wrapper over the tested
    /// <see cref="AutoRetranscribe.Pick"/>.</summary>
    public static string? PickModel(string? selected, string? modelsDirectory = null)
        => AutoRetranscribe.Pick(selected, ModelsOnDisk(modelsDirectory));

    /// <summary>Whether retrying is on: the toggle, and something better to run.</summary>
    public static bool IsEnabled(AppSettings settings, string? modelsDirectory = null)
        => AutoRetranscribe.IsEnabled(settings.AutoTranscribeChoice, QwenOnDisk(modelsDirectory));

    private readonly System.Func<AppSettings> _settings;
    private readonly System.Action<string> _enqueue;
    private readonly string? _modelsDirectory;
    private readonly System.Func<string, Task<double>> _seconds;
    private readonly System.Action<string> _log;

    /// <param name="settings">Read when the audio lands, so a change made meanwhile counts.</param>
    /// <param name="enqueue">Queues a re-transcription (the queue's EnqueueTranscription).</param>
    /// <param name="seconds">How long the audio runs. Defaults to probing the file.
    /// Injected so the decision is tested for free.</param>
    /// <param name="log">Where the outcome is reported, win or lose. Defaults to
    /// discarding it.</param>
    public AutoRetranscriber(System.Func<AppSettings> settings, System.Action<string> enqueue,
                             string? modelsDirectory = null,
                             System.Func<string, Task<double>>? seconds = null,
                             System.Action<string>? log = null)
    {
        _settings = settings;
        _enqueue = enqueue;
        _modelsDirectory = modelsDirectory;
        // By default the duration is taken by probing the audio file.
        _seconds = seconds ?? (async path => (await AudioMedia.ProbeAsync(path)).DurationSeconds);
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Call when a recording's audio is on disk. Decides, and if it re-transcribes
    /// queues that through the ordinary pipeline (ASR → postprocess → Markdown),
    /// which never shows a window. Returns the decision so the caller can put it in
    /// the diagnostic log.
    /// </summary>
    public async Task<AutoRetranscribe.Decision> RecordingFinishedAsync(string audioPath)
    {
        AutoRetranscribe.Decision decision;
        try
        {
            // Settings are read per recording, so a change made while recording counts.
            var settings = _settings();
            var enabled = IsEnabled(settings, _modelsDirectory);
            // The duration is probed only when retrying is on; otherwise 0 is passed and the file
            // is not probed.
            var seconds = enabled ? await _seconds(audioPath) : 0;

            decision = AutoRetranscribe.Decide(
                enabled, settings.WhisperModel, ModelsOnDisk(_modelsDirectory),
                // A document the person edited has had their words fixed;
                // re-transcribing would throw that work away.
                TranscriptionPipeline.HasManualEdits(TranscriptStore.LoadDoc(audioPath)), seconds);
        }
        catch (System.Exception ex)
        {
            // Any failure here, whether reading settings, probing or loading the transcript, is
            // logged and becomes an UnreadableAudio skip, with nothing queued.
            _log($"not re-transcribing {System.IO.Path.GetFileName(audioPath)}: {ex.Message}");
            return AutoRetranscribe.Decision.Skip(AutoRetranscribe.Reason.UnreadableAudio);
        }

        // This call is outside the try, so an exception from enqueueing reaches the caller.
        if (decision.Runs) _enqueue(audioPath);
        _log(decision.Runs
            ? $"queued {System.IO.Path.GetFileName(audioPath)} for re-transcription with {decision.Model}"
            : $"not re-transcribing {System.IO.Path.GetFileName(audioPath)}: {decision.Skipped}");
        return decision;
    }

    /// <summary>
    /// The audio file as it stands now: <paramref name="audioPath"/> if it is still
    /// there, else the same file name under <paramref name="recordingsRoot"/> (a
    /// queued recording's paths are relative to the app DATA folder, and the library
    /// folder it was recorded into is not always a child of it). Null if it has
    /// genuinely moved.
    /// </summary>
    public static string? Locate(string audioPath, string recordingsRoot)
    {
        // The fallback matches by file name only, across every subfolder, and the first match in
        // enumeration order wins.
        if (System.IO.File.Exists(audioPath)) return audioPath;
        try
        {
            // A match is dropped if any segment below the root starts with '.', the file name
            // included, so "notes/.trash/a.wav" is never returned. Only IO and access errors
            // become null; other exceptions propagate.
            return System.IO.Directory.Exists(recordingsRoot)
                ? System.IO.Directory.EnumerateFiles(recordingsRoot, System.IO.Path.GetFileName(audioPath),
                                                     System.IO.SearchOption.AllDirectories)
                      .FirstOrDefault(found => !System.IO.Path.GetRelativePath(recordingsRoot, found)
                          .Split(System.IO.Path.DirectorySeparatorChar).Any(part => part.StartsWith('.')))
                : null;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return null; // an unplugged drive or a locked folder is "not found", not a crash
        }
    }
}
