using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Dallavel.Application;
using Dallavel.Application.Contracts;
using Dallavel.Audio.Windows.Recording;
using Dallavel.Audio.Windows.Writer;
using Dallavel.Cloud;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Stubs.AudioDevices;
using Dallavel.Transcription;

namespace Dallavel.App.Platform;

/// <summary>
/// Drives the recording engine and live cloud captions for the Avalonia shell.
/// </summary>
public sealed class WindowsRecordingBackend : IRecordingBackend, IDisposable
{
    private readonly Action<string> _log;
    private Recorder? _recorder;
    private RecordingState _state = RecordingState.Idle;
    private readonly Func<AppSettings> _settings;
    private readonly Func<bool> _requireLicense;
    private readonly List<StreamingSpeechClient> _speech = new();
    private int _generation;
    private LiveWhisperSession? _localSpeech;
    private LiveRollingSession? _rolling;
    private readonly object _captionGate = new();
    private readonly List<TranscriptEntry> _entries = new();
    private readonly object _switchGate = new();
    private readonly CaptionEchoFilter _echo = new(5);

    public event Action<Channel, string, bool>? CaptionReceived;

    /// <summary>The in-progress line of a rolling local session.</summary>
    public event Action<Channel, string, int>? InterimCaptionReceived;
    public event Action<string>? TranscriptionStatus;

    /// <summary>A cloud stream failed; the status line already tells the story.</summary>
    public event Action<int>? CloudCaptionFailed;
    public event Action<RecordingState>? StateChanged;
    public event Action<float>? AudioLevel;
    public event Action<string, string>? RecordingDied;

    /// <summary>
    /// While a recorder exists, State comes from its live snapshot. Otherwise it is the last state
    /// published or the start failure.
    /// </summary>
    public RecordingState State => _recorder is { } recorder ? Map(recorder.Snapshot) : _state;

    private static readonly TimeSpan SessionEndLimit = TimeSpan.FromSeconds(10);

    public WindowsRecordingBackend(
        Action<string>? log = null,
        Func<AppSettings>? settings = null,
        Func<bool>? requireLicense = null)
    {
        _log = log ?? (_ => { });
        _settings = settings ?? (() => new AppSettings());
        // With no license check supplied, recording is always permitted.
        _requireLicense = requireLicense ?? (() => true);
    }

    public void Start(string outputPath, int? targetPid, bool includeMic, bool useAec)
    {
        if (!_requireLicense())
            throw new InvalidOperationException(LocalizationService.T(
                "请先完成试用或授权验证。",
                "Please verify your trial or license first."));

        var settings = _settings();
        // Off Windows, ffmpeg writes the file in place of Media Foundation.
        static IDualTrackWriter Writer(string p, bool mic, bool system) => OperatingSystem.IsWindows()
            ? new MfDualTrackWriter(p, mic, system) : new FfmpegDualTrackWriter(p, AudioDecoder.FindFfmpeg() ?? "ffmpeg", mic, system);
        var recorder = new Recorder(
            outputPath,
            p => Writer(p, true, true),
            targetPid,
            includeMic,
            _log)
        {
            UseAec = useAec,
            IncludeSystem = settings.IncludeSystem,
            MicrophoneDeviceId = settings.MicrophoneDeviceId,
            SourceWriterFactory = Writer,
            // Off Windows there are no WASAPI devices: WAV stand-ins play as system audio and microphone.
            SystemFactory = OperatingSystem.IsWindows() ? null : WavFileCaptureSource.ForSystem,
            MicrophoneFactory = OperatingSystem.IsWindows() ? null : WavFileCaptureSource.ForMicrophone,
            WatchDevices = OperatingSystem.IsWindows(),
        };

        recorder.StateChanged += snap =>
        {
            var state = Map(snap);
            _state = state;
            StateChanged?.Invoke(state);
        };
        recorder.AudioLevel += l => AudioLevel?.Invoke(l);
        recorder.RecordingDied += (reason, detail) => RecordingDied?.Invoke(reason, detail);

        _recorder = recorder;

        try
        {
            // Claim the audio engine on one stable COM apartment: Start begins the loopback
            // render client on the calling thread, and the engine calls are not safe to
            // scatter across the UI thread and the pool.
            RunOnMta(recorder.Start);

            StartCaptions(recorder, settings);
        }
        catch (Exception ex)
        {
            // The recorder is cleared first, so State falls back to _state and a later Stop does
            // nothing.
            _recorder = null;
            // Release every resource BEFORE publishing the failed state, and tolerate cleanup
            // faults: publishing first would let a UI-triggered retry open a second engine while
            // the first still holds the driver. Record the type and message — the cause of a
            // start failure is invisible without them.
            try { recorder.Dispose(); }
            catch (Exception e) { _log("Recording cleanup failed: " + e.GetType().Name); }
            try { StopCaptions(false); }
            catch (Exception e) { _log("Caption cleanup failed: " + e.GetType().Name); }
            _state = RecordingState.Idle with { Phase = RecordingPhase.Faulted, ErrorMessage = ex.Message };
            _log($"Recording start failed: {ex.GetType().Name}: {ex.Message}");
            StateChanged?.Invoke(_state);
            // The original exception reaches the caller after the faulted state has been
            // published.
            throw;
        }
    }

    public void Stop()
    {
        var rec = _recorder;
        if (rec is null)
            return;

        try
        {
            // Audio stops first, then captions. The sources are written only after both, so the
            // file ends up with the final source list.
            RunOnMta(rec.Stop);
            StopCaptions();

            // Mutate runs only if the recording file exists.
            if (File.Exists(rec.OutputPath))
                TranscriptStore.Mutate(rec.OutputPath, doc => doc.Sources = rec.Sources);
        }
        finally
        {
            // The recorder is released even if Stop or the transcript write throws.
            rec.Dispose();
            _recorder = null;
        }
    }

    public void TogglePause() => _recorder?.TogglePause();

    public void SetMicrophone(bool on)
    {
        var rec = _recorder;
        // The method does nothing when no recording is running or the mic is already in the
        // requested state.
        if (rec is null || !rec.IsRecording || rec.MicrophoneOn == on)
            return;

        RunOnMta(() => rec.SetMicrophone(on));

        lock (_switchGate)
        {
            // Transcribers are wired for the duration of a session; a mic that starts or stops
            // mid-session needs them rebuilt for the sources that are actually open.
            if (_speech.Count > 0)
                UpdateTranscriptionSettings();
        }
    }

    // MARK: - Live Cloud Captions

    /// <summary>
    /// Existing final captions — the file that survived an interruption — re-enter the buffer,
    /// so a resumed recording keeps part one when its captions are saved again.
    /// </summary>
    private void StartCaptions(Recorder recorder, AppSettings settings)
    {
        // Lock order is _switchGate, then _captionGate. Caption callbacks take only _captionGate,
        // so a session thread can never block on a caption switch that is waiting for that same
        // session to end.
        lock (_switchGate)
        {
        lock (_captionGate)
        {
            _entries.Clear();
            // A recording with no saved transcript yet starts with an empty buffer.
            _entries.AddRange(TranscriptStore.LoadDoc(recorder.OutputPath)?.Entries ?? []);
            _echo.Reset();
        }
        // Each start takes a new generation, and every callback below compares it with
        // _generation. Any later StopCaptions or restart therefore silences this session's
        // handlers, even if the session keeps running.
        var generation = ++_generation;

        var engine = settings.RealtimeEngine;
        // Auto picks the local model in local-only mode or when no AWS access key is stored.
        if (engine == "auto")
            engine = settings.LocalOnlyMode || string.IsNullOrWhiteSpace(CredentialStore.Get("awsAccessKey"))
                ? "whisper"
                : "aws";

        if (engine == "whisper")
        {
            StartLocalCaptions(recorder, settings, generation);
            return;
        }

        if (settings.RealtimeEngine == "off")
        {
            TranscriptionStatus?.Invoke("");
            return;
        }

        // Local-only disables cloud uploads completely — captions are off until the
        // setting turns back off, while the recording itself continues.
        if (settings.LocalOnlyMode)
        {
            TranscriptionStatus?.Invoke(LocalizationService.T(
                "本地模式已开启：云端实时字幕已暂停，录音继续保存",
                "Local-only mode is on: cloud live captions are paused; the recording continues."));
            return;
        }

        var key = CredentialStore.Get(engine == "aws" ? "awsAccessKey" : "aiAPIKey::阿里云百炼 (Qwen)");
        var awsSecret = engine == "aws" ? CredentialStore.Get("awsSecretKey") : "";
        // Cloud caption times start at zero when the client starts. Adding the recording's elapsed
        // time puts them on the file's timeline: a client started at 120 s that reports a caption
        // at 3.5 s gives 123.5 s.
        var offset = recorder.Snapshot.Elapsed.TotalSeconds;
        var source = engine == "aws" ? "aws-realtime" : "dashscope";

        StreamingSpeechClient? systemClient = null, micClient = null;
        foreach (var src in recorder.LiveSources)
        {
            // Any source other than "mic" is treated as the other side.
            var channel = src == "mic" ? Channel.Me : Channel.Them;
            var client = new StreamingSpeechClient(
                engine,
                settings.LanguageFor(channel == Channel.Me),
                key,
                settings.AwsTranscribeRegion,
                awsSecret,
                CredentialStore.Get("awsSessionToken"),
                settings.AwsAutoLanguages);

            void SetStatus(string text)
            {
                if (generation == _generation)
                    TranscriptionStatus?.Invoke(text);
            }

            client.Status += text => SetStatus(text);
            client.Failed += () =>
            {
                if (generation == _generation)
                    CloudCaptionFailed?.Invoke(generation);
            };
            client.Caption += caption =>
            {
                if (generation != _generation)
                    return;

                var text = ChineseVariant.Normalize(
                    caption.Text,
                    settings.LanguageFor(channel == Channel.Me));

                if (caption.Final)
                {
                    if (!KeepFinal(recorder, settings, channel, text,
                                   offset + caption.StartSeconds, source, pruneEntries: true))
                    {
                        // An empty partial takes the place of the dropped final, so the channel's
                        // in-progress line is not left showing the echoed text.
                        CaptionReceived?.Invoke(channel, "", false);
                        return;
                    }
                }
                else if (channel == Channel.Them && settings.EchoDedup)
                {
                    // The other side's partials go to the echo filter, so a mic final can be
                    // matched against speech whose final has not arrived yet.
                    lock (_captionGate) _echo.TheirPartial(text);
                }

                CaptionReceived?.Invoke(channel, text, caption.Final);
            };

            try
            {
                client.Start();
                _speech.Add(client);
            }
            catch (Exception ex)
            {
                TranscriptionStatus?.Invoke(LocalizationService.T(
                    $"实时字幕不可用：{ex.Message}（录音继续保存）",
                    $"Live captions are unavailable: {ex.Message} (the recording continues)"));
                // Release it too: it is not in _speech, so StopCaptions would never end it.
                EndSession(client);
                // One source failing does not stop the loop; the other source may still get its
                // client.
                continue;
            }

            if (channel == Channel.Me) micClient = client;
            else systemClient = client;
        }

        // A source without a started client gets a null transcriber, so its audio is not sent
        // anywhere.
        recorder.SetTranscribers(
            systemClient is null ? null : new Action<byte[], int>(systemClient.Append),
            micClient is null ? null : new Action<byte[], int>(micClient.Append));
        // If no cloud client started, local captions take over. _switchGate is re-entrant for this
        // thread, and the generation still matches because it was just taken.
        if (_speech.Count == 0)
            FallbackToLocal(generation);
        }
    }

    /// <summary>
    /// Saves a final caption and reports whether to show it. With echo dedup on, a mic final
    /// that matches the other side's recent speech is dropped, and the other side's finals
    /// are remembered for that check.
    /// </summary>
    private bool KeepFinal(
        Recorder recorder,
        AppSettings settings,
        Channel channel,
        string text,
        double seconds,
        string source,
        bool pruneEntries)
    {
        // Sessions raise captions from their own threads for both channels. This lock serialises
        // the buffer, the echo filter and the file write.
        lock (_captionGate)
        {
        if (settings.EchoDedup)
        {
            if (channel == Channel.Them)
            {
                _echo.TheirFinal(text, seconds);
                _echo.TheirPartial(""); // a transcript is being published; the sketch stops
            }
            else if (_echo.IsLikelyEcho(text, seconds))
            {
                return false; // a mic self-final that is really their sound: never displayed
            }
        }

        _entries.Add(new TranscriptEntry
        {
            Text = text, Channel = channel,
            Timestamp = (recorder.Snapshot.StartedUtc ?? DateTimeOffset.UtcNow) + TimeSpan.FromSeconds(seconds),
        });

        // Deduplication returns a new list. Unless pruning applies, _entries keeps every raw
        // final, and each save deduplicates the whole buffer again.
        var entries = settings.EchoDedup
            ? TranscriptDedup.Deduplicate(_entries, 1.5, 0.7)
            : _entries.ToList();

        // Prune only once the overlap window can no longer change — callers decide when.
        if (pruneEntries && settings.EchoDedup)
        {
            // Only cloud finals prune. Local sessions pass false, so their buffer keeps growing
            // and is deduplicated on every save.
            _entries.Clear();
            _entries.AddRange(entries);
        }

        try
        {
            TranscriptStore.Mutate(recorder.OutputPath, doc =>
            {
                // Finals from the two channels arrive out of order, so the saved document is
                // sorted by time.
                doc.Entries = entries.OrderBy(e => e.Timestamp).ToList();
                doc.TranscriptSource = source;
                doc.Sources = recorder.Sources;
            });
        }
        catch (Exception ex)
        {
            // A failed save is reported, but the caption is still shown because the method still
            // returns true.
            TranscriptionStatus?.Invoke(LocalizationService.T(
                "字幕保存失败：" + ex.Message,
                "Could not save captions: " + ex.Message));
        }

        return true;
        }
    }

    /// <summary>
    /// Cloud stream gave up: route the caller's transcribers to the already-downloaded
    /// Whisper model. The recording itself is never interrupted.
    /// </summary>
    public void FallbackToLocal(int generation)
    {
        lock (_switchGate)
        {
        // Several clients may fail with the same generation. The first fallback takes a new
        // generation, so the later calls return here.
        if (generation != _generation || _recorder is not { IsRecording: true } recorder)
            return;

        // The transcribers are unwired before the sessions end, so the engine stops feeding them.
        recorder.SetTranscribers(null, null);
        StopCaptions(true);
        TranscriptionStatus?.Invoke(LocalizationService.T(
            "云端字幕不可用，尝试已下载的本地模型…",
            "Cloud captions are unavailable; trying the downloaded local model…"));
        StartLocalCaptions(recorder, _settings(), ++_generation);
        }
    }

    /// <summary>
    /// Rolling recognition gave up: move everything to six-second windows.
    /// </summary>
    private void FallbackToWindow(int generation, string reason)
    {
        lock (_switchGate)
        {
        if (generation != _generation || _recorder is not { IsRecording: true } recorder)
            return;

        _log($"Live captions: rolling recognition gave up ({reason}); using six-second windows for this recording");
        recorder.SetTranscribers(null, null);
        StopCaptions(true);
        // Empty interim text clears each channel's rolling line before window mode starts.
        InterimCaptionReceived?.Invoke(Channel.Them, "", 0);
        InterimCaptionReceived?.Invoke(Channel.Me, "", 0);
        // Rolling is not allowed here, so window mode cannot switch back into the mode that just
        // gave up.
        StartLocalCaptions(recorder, _settings(), ++_generation, allowRolling: false);
        }
    }

    private void StartLocalCaptions(Recorder recorder, AppSettings settings, int generation, bool allowRolling = true)
    {
        var directory = WhisperModelManager.DefaultDirectory;
        var model = LiveCaptionEngine.ModelForLive(
            settings.WhisperModel,
            name => WhisperModelManager.IsPresent(directory, name));
        var live = WhisperModelManager.ResolveForThisMachine(directory, model).Item2;
        var offset = recorder.Snapshot.Elapsed.TotalSeconds;

        // Rolling mode is chosen from the model and whether it would run on the GPU.
        if (allowRolling && LiveCaptionEngine.ModeFor(model, SpeechEngines.WouldUseGpu(model, live)) == LocalLiveMode.Rolling)
        {
            StartRollingCaptions(recorder, settings, generation, model, live, offset);
            return;
        }

        // The first language is for the other side and the last for the microphone.
        var session = new LiveWhisperSession(model, live, settings.LanguageFor(false), offset, settings.LanguageFor(true));
        _localSpeech = session;

        void Status(string text)
        {
            if (generation == _generation)
                TranscriptionStatus?.Invoke(text);
        }

        session.Status += text => Status(text);
        session.Caption += caption =>
        {
            // Recognition lags the audio, but a backlog can leave a caption parked for
            // seconds — anything arriving after the recording stopped belongs to no file.
            if (generation != _generation)
                return;

            // Local captions are passed on as they arrive. The session was given the offset when
            // it was built, whereas cloud captions add it in the handler.
            if (KeepFinal(recorder, settings, caption.Channel, caption.Text, caption.StartSeconds, "whisper-realtime", pruneEntries: false))
                CaptionReceived?.Invoke(caption.Channel, caption.Text, true);
        };

        try
        {
            session.Start();
            recorder.SetTranscribers(
                (pcm, bytes) => session.Append(Channel.Them, pcm, bytes),
                (pcm, bytes) => session.Append(Channel.Me, pcm, bytes));
        }
        catch (Exception ex)
        {
            // If the local session fails to start, no transcribers are wired. Only the status
            // reports it, and the recording goes on.
            TranscriptionStatus?.Invoke(ex.Message);
        }
    }

    private void StartRollingCaptions(Recorder recorder, AppSettings settings, int generation, string model, string live, double offset)
    {
        // Rolling recognition needs the GPU: a transcriber that lands on the CPU is
        // released and reported as a failure.
        Task<ISpeechTranscriber> Create()
            => SpeechEngines.CreateAsync(model, live, _log, true);

        var session = new LiveRollingSession(async () =>
        {
            var transcriber = await Create();
            // A CPU transcriber is released before the failure is thrown, so it is not left
            // holding its resources.
            if (transcriber.Device != "CPU")
                return transcriber;

            transcriber.Dispose();
            throw new InvalidOperationException("the GPU could not be used");
        }, new LiveRollingOptions
        {
            ScreenEcho = settings.EchoDedup && recorder.LiveSources.Count == 2,
            Language = settings.LanguageFor(false),
            MicLanguage = settings.LanguageFor(true),
            Offset = offset,
        });
        _rolling = session;

        void Status(string text)
        {
            if (generation == _generation)
                TranscriptionStatus?.Invoke(text);
        }

        session.Status += text => Status(text);
        session.Caption += caption =>
        {
            if (generation != _generation)
                return;

            if (KeepFinal(recorder, settings, caption.Channel, caption.Text, caption.StartSeconds, "whisper-realtime", pruneEntries: false))
                CaptionReceived?.Invoke(caption.Channel, caption.Text, true);
        };
        session.Interim += line =>
        {
            if (generation != _generation)
                return;

            if (line.Channel == Channel.Them && settings.EchoDedup)
            {
                lock (_captionGate) _echo.TheirPartial(line.Text);
            }

            InterimCaptionReceived?.Invoke(line.Channel, line.Text, line.Settled);
        };
        session.GaveUp += reason =>
        {
            if (generation == _generation)
                Task.Run(() => FallbackToWindow(generation, reason));
        };

        session.Start();
        recorder.SetTranscribers(
            (pcm, bytes) => session.Append(Channel.Them, pcm, bytes),
            (pcm, bytes) => session.Append(Channel.Me, pcm, bytes));
    }

    public void UpdateTranscriptionSettings()
    {
        lock (_switchGate)
        {
        if (_recorder is not { IsRecording: true } recorder)
            return;

        // Unwired first, so the engine no longer feeds the dying sessions.
        recorder.SetTranscribers(null, null);
        StopCaptions(immediate: true);
        StartCaptions(recorder, _settings());
        }
    }

    /// <summary>
    /// Ends every live session and bumps the generation, so callbacks from sessions still
    /// finishing in the background are ignored. Every callback checks its own generation first.
    /// </summary>
    private void StopCaptions(bool immediate = false)
    {
        lock (_switchGate)
        {
        if (_localSpeech is not null)
        {
            if (immediate)
                _localSpeech.Abort();
            EndSession(_localSpeech);
            _localSpeech = null;
        }

        if (_rolling is not null)
        {
            if (immediate)
                _rolling.Abort();
            EndSession(_rolling);
            _rolling = null;
        }

        foreach (var client in _speech)
        {
            // Abort may throw while a client is already stopping. That error is ignored so that
            // EndSession still runs.
            try { if (immediate) client.Abort(); }
            catch { /* already stopping */ }

            EndSession(client);
        }
        _speech.Clear();

        // The generation is bumped even when no sessions were open, so callbacks from the stopped
        // generation stay ignored.
        _generation++;
        }
    }

    /// <summary>Never past <see cref="SessionEndLimit"/>: Stop on the UI thread must return.</summary>
    private void EndSession(IAsyncDisposable session)
    {
        try
        {
            // Task.Run moves the disposal off the caller's context, so a continuation that needs
            // the UI thread cannot deadlock the wait.
            var end = Task.Run(async () =>
            {
                await session.DisposeAsync().ConfigureAwait(false);
            });

            // After the limit, Wait returns false and the session is left to finish on its own.
            if (!end.Wait(SessionEndLimit))
                _log($"Live captions: {session.GetType().Name} did not end within " +
                     $"{SessionEndLimit.TotalSeconds:0} s; left behind");
        }
        catch (Exception ex)
        {
            // Wait wraps faults in AggregateException, so the base exception names the real cause.
            _log($"Live captions: ending {session.GetType().Name} failed: {ex.GetBaseException().GetType().Name}");
        }
    }

    // MARK: - COM Apartment

    /// <summary>
    /// Runs the action on an MTA thread and waits for it; its exception is rethrown on the
    /// caller, so a busy or unsupported device still aborts start.
    /// </summary>
    private static void RunOnMta(Action action)
    {
        // The code runs inline on an MTA thread, which avoids a pool hop and a blocking wait.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
        {
            action();
            return;
        }

        ExceptionDispatchInfo? error = null;
        // Thread-pool threads are MTA. Capturing the exception keeps its original stack trace,
        // which Wait would otherwise hide inside an AggregateException.
        Task.Run(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        }).Wait();
        error?.Throw();
    }

    private static RecordingState Map(RecordingSnapshot snap)
    {
        return new RecordingState(
            snap.Phase,
            snap.StartedUtc,
            snap.Elapsed,
            snap.OutputPath,
            snap.CaptureMode,
            snap.TargetPid,
            snap.RenderDeviceName,
            snap.CaptureDeviceName,
            snap.AecStatus,
            snap.StatusMessage,
            snap.ErrorMessage,
            snap.MicrophoneOn,
            snap.MicrophoneLost,
            snap.SystemAudioOn);
    }

    public void Dispose()
    {
        try { Stop(); } catch { }
    }
}
