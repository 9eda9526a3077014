namespace Dallavel.Audio.Windows.Recording;

using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Dallavel.Audio.Windows.Capture;
using Dallavel.Audio.Windows.Writer;
using Dallavel.Core.Logic;

/// <summary>
/// Orchestrates one recording session: capture (system + mic), write, stop.
/// </summary>
public sealed class Recorder : IDisposable
{
    private const int MaxReconnectAttempts = 3;
    private static readonly TimeSpan MicRetryInterval = TimeSpan.FromSeconds(2);

    private readonly string _outputPath;
    private readonly int? _targetPid;
    private readonly bool _includeMic;
    private readonly Action<string> _log;
    private readonly object _stateLock = new();
    private readonly Func<string, IDualTrackWriter> _writerFactory;

    private IDualTrackWriter? _writer;
    private WriterCoordinator? _coordinator;
    private IAudioCaptureSource? _system;
    private IAudioCaptureSource? _mic;
    private RecorderWatchdog? _watchdog;
    private DefaultDeviceWatcher? _deviceWatcher;
    private System.Threading.Timer? _housekeeping;

    private DateTime _startedUtc;
    private long _startedTick;
    private TimeSpan _pausedDuration = TimeSpan.Zero;
    private long? _pausedAt;
    private bool _micWanted;
    private bool _micLost;
    private int _micEpoch;
    private long _lastMicRetryTick;
    private int _reconnectAttempts;
    private int _micReconnectAttempts;
    private volatile bool _isStopping;
    private int _diedFired;

    /// <summary>Preferred microphone device (null = system default).</summary>
    public string? MicrophoneDeviceId { get; set; }

    /// <summary>
    /// Optional test hook; when set it supplies the source writer so the
    /// coordinator's real mixing/whole-file output can be verified
    /// deterministically.
    /// </summary>
    public Func<string, bool, bool, IDualTrackWriter>? SourceWriterFactory { get; set; }

    /// <summary>
    /// Per-track transcription sinks handed to the coordinator.
    /// Null = no live transcription.
    /// </summary>
    public Action<byte[], int>? SystemTranscriber { get; set; }
    public Action<byte[], int>? MicTranscriber { get; set; }

    /// <summary>Set before Start. If absent, MicrophoneCapture.ForDevice opens the microphone.</summary>
    public Func<string?, IAudioCaptureSource>? MicrophoneFactory { get; set; }

    /// <summary>
    /// Optional test/probe hook. When set and system audio is included, it
    /// supplies the system source in place of LoopbackSourceFactory.
    /// </summary>
    public Func<IAudioCaptureSource?>? SystemFactory { get; set; }

    /// <summary>
    /// Which tracks the session writes: "system" when
    /// <see cref="IncludeSystem"/> is set, then "mic".
    /// </summary>
    public List<string> Sources { get; private set; } = new();

    /// <summary>Which sources are switched on right now.</summary>
    public List<string> LiveSources
    {
        get
        {
            lock (_stateLock)
            {
                var live = new List<string>();
                if (IncludeSystem) live.Add("system");
                if (_micWanted) live.Add("mic");
                return live;
            }
        }
    }

    /// <summary>True while the microphone is switched on.</summary>
    public bool MicrophoneOn
    {
        get
        {
            lock (_stateLock) return _micWanted;
        }
    }

    public void SetTranscribers(Action<byte[], int>? system, Action<byte[], int>? mic)
    {
        SystemTranscriber = system;
        MicTranscriber = mic;
        var coordinator = _coordinator;
        if (coordinator != null)
        {
            coordinator.SystemTranscriber = system;
            coordinator.MicTranscriber = mic;
        }
    }

    /// <summary>
    /// Raised once when the session dies on its own — the watchdog fires or
    /// the system source fails to reconnect.
    /// </summary>
    public event Action<string, string>? RecordingDied;

    /// <summary>How long this take has actually been capturing — pauses excluded.</summary>
    private TimeSpan ActiveElapsed
    {
        get
        {
            lock (_stateLock)
            {
                return Stopwatch.GetElapsedTime(_startedTick, _pausedAt ?? Stopwatch.GetTimestamp()) - _pausedDuration;
            }
        }
    }

    public bool IsRecording { get; private set; }

    /// <summary>Current state; Elapsed is live while recording.</summary>
    public RecordingSnapshot Snapshot
    {
        get
        {
            lock (_stateLock) return IsRecording ? _snapshot with { Elapsed = ActiveElapsed } : _snapshot;
        }
    }
    public string OutputPath => _outputPath;

    /// <summary>
    /// Whether system audio is captured alongside the microphone. Default true.
    /// <c>false</c> records the microphone only; the system source is replaced
    /// by a disabled one. Intended to be set before <see cref="Start"/>.
    /// </summary>
    public bool IncludeSystem { get; set; } = true;

    /// <summary>
    /// When true, capture follows changes of the default render and capture
    /// devices. Default on.
    /// </summary>
    public bool WatchDevices { get; set; } = true;

    /// <summary>
    /// Whether echo cancellation runs on the microphone track when system
    /// audio is included. Default on.
    /// </summary>
    public bool UseAec { get; set; } = true;

    /// <summary>Raised after each state transition with the new snapshot.</summary>
    public event Action<RecordingSnapshot>? StateChanged;

    /// <summary>
    /// Input level relayed from the coordinator. Emitted on the coordinator
    /// thread → never block.
    /// </summary>
    public event Action<float>? AudioLevel;

    private RecordingSnapshot _snapshot = RecordingSnapshot.Idle;

    private void Publish(Func<RecordingSnapshot, RecordingSnapshot> update)
    {
        RecordingSnapshot snapshot;
        lock (_stateLock) snapshot = _snapshot = update(_snapshot);
        StateChanged?.Invoke(snapshot);
    }

    /// <summary>Paused or Recording, depending on pause state.</summary>
    private RecordingPhase RunningPhase => _pausedAt != null ? RecordingPhase.Paused : RecordingPhase.Recording;

    private void FireDied(string reason, string detail)
    {
        if (Interlocked.Exchange(ref _diedFired, 1) != 0) return;
        Publish(s => s with { Phase = RecordingPhase.Failed, ErrorMessage = reason + ": " + detail });
        RecordingDied?.Invoke(reason, detail);
    }

    public Recorder(string outputPath, Func<string, IDualTrackWriter> writerFactory,
                    int? targetPid = null, bool includeMic = true, Action<string>? log = null)
    {
        _outputPath = outputPath;
        _targetPid = targetPid;
        _includeMic = includeMic;
        _log = log ?? (_ => { });
        _writerFactory = writerFactory;
    }

    private IAudioCaptureSource? OpenMicrophone()
        => MicrophoneFactory?.Invoke(MicrophoneDeviceId) ?? MicrophoneCapture.ForDevice(MicrophoneDeviceId);

    private static string MicWaitingText(bool withSystem)
        => withSystem
            ? Bilingual.Pick(
                "找不到麦克风：系统声音继续录制，麦克风接上后自动加入",
                "No microphone found: system audio is still being recorded, and the microphone joins when it is connected")
            : Bilingual.Pick(
                "找不到麦克风：接上后继续录制",
                "No microphone found: recording goes on when it is connected");

    /// <summary>True when the failure is the OS refusing the app the microphone.</summary>
    internal static bool IsAccessDenied(Exception ex)
        => ex is UnauthorizedAccessException ||
           ex.HResult == unchecked((int)0x80070005) /* E_ACCESSDENIED */ ||
           ex.InnerException is { } inner && IsAccessDenied(inner);

    private static string MicRefusedText(bool withSystem)
        => withSystem
            ? Bilingual.Pick(
                "没有麦克风权限：系统声音继续录制。在 Windows「设置 › 隐私和安全性 › 麦克风」里允许 Veldalio 后，麦克风自动加入",
                "No access to the microphone: system audio is still being recorded. Allow Veldalio under Windows Settings › Privacy & security › Microphone and the microphone joins by itself")
            : Bilingual.Pick(
                "没有麦克风权限，无法开始录音。请在 Windows「设置 › 隐私和安全性 › 麦克风」里允许 Veldalio",
                "No access to the microphone, so recording cannot start. Allow Veldalio under Windows Settings › Privacy & security › Microphone");

    /// <summary>A refusal gets a permission-specific line; everything else is "will connect later".</summary>
    private static string MicMissingText(Exception ex, bool withSystem)
        => IsAccessDenied(ex) ? MicRefusedText(withSystem) : MicWaitingText(withSystem);

    /// <summary>
    /// Begin recording. <b>Synchronous</b>.
    /// <para>
    /// Capture starts before the writer, and a microphone that will not open
    /// or start degrades to system-only instead of failing, as long as system
    /// audio is included.
    /// </para>
    /// </summary>
    public void Start()
    {
        lock (_stateLock)
        {
        if (IsRecording)
            throw new InvalidOperationException("Already recording.");

        _isStopping = false;
        _reconnectAttempts = 0;
        _micReconnectAttempts = 0;
        _diedFired = 0;

        // reset pause state
        _pausedDuration = TimeSpan.Zero;
        _pausedAt = null;

        _micWanted = _includeMic;   // mic off at start = recording system-only from this take
        _micLost = false;
        _micEpoch++;

        if (!IncludeSystem && !_includeMic)
            throw new InvalidOperationException(Bilingual.Pick("请至少启用系统声音或麦克风", "Turn on at least one of system audio and the microphone"));

        Publish(_ => RecordingSnapshot.Idle with
        {
            Phase = RecordingPhase.Starting,
            OutputPath = _outputPath,
            TargetPid = _targetPid,
        });

        var mode = LoopbackSourceFactory.Mode.DeviceLoopback;
        IAudioCaptureSource system;
        if (!IncludeSystem)
        {
            // Mic-only (IncludeSystem=false): do not capture system/WASAPI session.
            system = new DisabledCaptureSource();
        }
        else if (SystemFactory is { } systemFactory)
        {
            system = systemFactory();
        }
        else
        {
            (system, mode) = LoopbackSourceFactory.Create(_targetPid, _log);
        }
        _system = system;

        // Microphone is best-effort: its absence is not a reason to lose the take.
        IAudioCaptureSource? mic = null;
        if (_includeMic)
        {
            try { mic = OpenMicrophone(); }
            catch (Exception ex)
            {
                _log($"Microphone unavailable ({ex.GetType().Name}: {ex.Message}) - recording system audio only until one is connected.");
            }
        }

        if (!IncludeSystem && mic == null)
        {
            system.Dispose();
            _system = null;
            Publish(s => s with { Phase = RecordingPhase.Idle });
            throw new InvalidOperationException(Bilingual.Pick("所选麦克风不可用，无法开始录音", "The selected microphone is not available, so recording cannot start"));
        }

        _micLost = _includeMic && mic == null;

        _log($"Capture formats: system={system.Format}; mic={mic?.Format?.ToString() ?? (_includeMic ? "missing" : "off")}");

        Sources = new List<string>();
        if (IncludeSystem) Sources.Add("system");
        Sources.Add("mic");
        IDualTrackWriter writer;
        try
        {
            writer = SourceWriterFactory?.Invoke(_outputPath, true, IncludeSystem) ?? _writerFactory(_outputPath);
            _writer = writer;
            writer.Start();
        }
        catch (Exception ex)
        {
            try { mic?.Dispose(); } catch { }
            TearDown(cancelWriter: true);
            Publish(s => s with { Phase = RecordingPhase.Idle, ErrorMessage = ex.Message });
            throw;
        }

        var coordinator = new WriterCoordinator(writer, system.Format, mic?.Format ?? new WaveFormat(48000, 16, 2));

        // AEC cancels system audio picked up at the microphone, so the engine
        // needs both a microphone and system audio.
        var aecStatus = Dallavel.Audio.Windows.Recording.AecStatus.Disabled;
        if (mic != null && UseAec && IncludeSystem)
        {
            coordinator.Aec3 = Aec3Engine.TryCreate(_log);
            aecStatus = coordinator.Aec3 == null
                ? AecStatus.NativeUnavailable
                : AecStatus.Active;
        }

        coordinator.AudioLevel += x => AudioLevel?.Invoke(x);
        coordinator.SystemTranscriber = SystemTranscriber;
        coordinator.MicTranscriber = MicTranscriber;
        _coordinator = coordinator;

        system.DataAvailable += coordinator.AppendSystem;
        system.Stopped += OnSystemStopped;

        if (mic != null)
        {
            mic.DataAvailable += coordinator.AppendMic;
            mic.Stopped += OnMicStopped;
        }
        _mic = mic;

        // System audio starts before the mic.
        try { system.Start(); }
        catch (Exception ex)
        {
            TearDown(cancelWriter: true);
            Publish(s => s with { Phase = RecordingPhase.Idle, ErrorMessage = ex.Message });
            throw;
        }
        var micWaiting = _micLost ? MicWaitingText(IncludeSystem) : null;
        try { mic?.Start(); }
        catch (Exception ex) when (IncludeSystem)
        {
            _log($"Microphone would not start ({ex.GetType().Name}: {ex.Message}) - recording system audio only until it does.");
            DetachMicrophone();
            mic = null;
            _micLost = true;
            micWaiting = MicMissingText(ex, withSystem: true);
        }
        catch (Exception ex)
        {
            TearDown(cancelWriter: true);
            var denied = IsAccessDenied(ex);
            var message = denied ? MicRefusedText(withSystem: false) : Bilingual.Pick("麦克风启动失败", "The microphone failed to start");
            Publish(s => s with { Phase = RecordingPhase.Idle, ErrorMessage = message });
            if (denied) throw new InvalidOperationException(message, ex);
            throw;
        }

        _startedUtc = DateTime.UtcNow;
        _startedTick = Stopwatch.GetTimestamp();
        _lastMicRetryTick = Environment.TickCount64;

        var watchdog = new RecorderWatchdog(_outputPath, new[] { system });
        watchdog.RecordingDied += (reason, detail) =>
        {
            _log($"WATCHDOG: recording died — {reason} | {detail}");
            FireDied(reason.ToString(), detail);
        };
        _watchdog = watchdog;

        if (WatchDevices)
        {
            var deviceWatcher = new DefaultDeviceWatcher();
            deviceWatcher.DefaultChanged += OnDefaultDeviceChanged;
            deviceWatcher.CaptureDevicesChanged += OnCaptureDevicesChanged;
            _deviceWatcher = deviceWatcher;
        }

        // Periodic silence backfill, power re-assert and microphone watch.
        _housekeeping = new System.Threading.Timer(_ => HousekeepingTick(),
            null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        PowerAssertion.Hold();

        IsRecording = true;

        Publish(s => RecordingSnapshot.Idle with
        {
            Phase = RecordingPhase.Recording,
            OutputPath = _outputPath,
            StartedUtc = _startedUtc,
            CaptureMode = mode == LoopbackSourceFactory.Mode.ProcessLoopback ? CaptureMode.ProcessLoopback : CaptureMode.DeviceLoopback,
            RenderDeviceName = system.SourceName,
            CaptureDeviceName = mic?.SourceName,
            TargetPid = _targetPid,
            AecStatus = aecStatus,
            MicrophoneOn = _micWanted,
            MicrophoneLost = _micLost,
            SystemAudioOn = IncludeSystem,
            StatusMessage = _micLost
                ? micWaiting ?? MicWaitingText(IncludeSystem)
                : aecStatus == AecStatus.NativeUnavailable ? "webrtc_aec3.dll not found - recording without echo cancellation" : null,
        });

        _log($"Recording started → {_outputPath} | system={system.SourceName} ({mode}) | mic={mic?.SourceName ?? (_includeMic ? "missing" : "off")}");
        }
    }

    /// <summary>Graceful stop that stops the sources and finalizes the WAV.</summary>
    public void Stop()
    {
        lock (_stateLock)
        {
        if (_writer == null || _coordinator == null)
            return;

        _isStopping = true;
        Publish(s => s with { Phase = RecordingPhase.Stopping });

        // Stop watchdog before sources so Dispose can't fire RecordingDied.
        _watchdog?.Stop();
        _housekeeping?.Dispose();
        _housekeeping = null;

        // Tell the coordinator to finish before the sources stop.
        _coordinator.BeginFinishing();

        try { _system?.Stop(); } catch { }
        try { _mic?.Stop(); } catch { }

        _writer.FinalizeFile();

        var (sysSec, micSec) = _coordinator.WrittenSeconds;
        _log($"Recording finished → {_outputPath} (sys={sysSec:F1}s mic={micSec:F1}s)");

        TearDown(cancelWriter: false);

        Publish(snap => snap with
        {
            Phase = RecordingPhase.Idle,
            StatusMessage = null,
            ErrorMessage = null,
        });
        }
    }

    /// <summary>Pause or resume recording. Call while <see cref="IsRecording"/>.</summary>
    public void TogglePause()
    {
        lock (_stateLock)
        {
        if (!IsRecording || _coordinator is null) return;

        if (_pausedAt == null)
        {
            // pausing: note when, stop counting
            _coordinator.SetPaused(true);
            _pausedAt = Stopwatch.GetTimestamp();
            _watchdog?.SetPaused(true);
            Publish(s => s with { Phase = RecordingPhase.Paused, Elapsed = ActiveElapsed });
        }
        else
        {
            // resuming: add this pause's length to the running total
            _pausedDuration += Stopwatch.GetElapsedTime(_pausedAt.Value);
            _pausedAt = null;
            _watchdog?.SetPaused(false);
            _coordinator.SetPaused(false);
            Publish(s => s with { Phase = RecordingPhase.Recording });
        }
        }
    }

    // HOUSEKEEPING
    // ------------
    private void HousekeepingTick()
    {
        if (_isStopping) return;
        // the clock is the source of truth — what the tracks have not received
        // by now is written out as silence
        _coordinator?.BackfillSilence(ActiveElapsed, micActive: true, systemActive: IncludeSystem);
        PowerAssertion.Hold();
        WatchMicrophone();
    }

    // DYNAMIC MICROPHONE
    // ------------------

    /// <summary>Reset the mic track to the given source's format and start capturing from it.</summary>
    private void AttachMicrophone(IAudioCaptureSource fresh)
    {
        var coordinator = _coordinator!;
        try
        {
            coordinator.ResetMicSource(fresh.Format);
            // A microphone that joins late still gets echo cancellation.
            if (UseAec && IncludeSystem && coordinator.Aec3 == null)
            {
                coordinator.Aec3 = Aec3Engine.TryCreate(_log);
                var aecStatus = coordinator.Aec3 == null
                    ? AecStatus.NativeUnavailable
                    : AecStatus.Active;
                Publish(s => s with { AecStatus = aecStatus });
            }
            fresh.DataAvailable += coordinator.AppendMic;
            fresh.Stopped += OnMicStopped;
            fresh.Start();
        }
        catch
        {
            fresh.DataAvailable -= coordinator.AppendMic;
            fresh.Stopped -= OnMicStopped;
            try { fresh.Dispose(); } catch { }
            throw;
        }
        _mic = fresh;
    }

    /// <summary>Detach the current mic (if any) without resetting mic state.</summary>
    private void DetachMicrophone()
    {
        var mic = _mic;
        _mic = null;
        if (mic == null) return;
        if (_coordinator is { } coordinator)
            mic.DataAvailable -= coordinator.AppendMic;
        mic.Stopped -= OnMicStopped;
        try { mic.Dispose(); } catch { }
    }

    /// <summary>
    /// Toggle the microphone mid-take. Off = its track goes silent from here
    /// while system audio carries the take; on = a microphone is opened again,
    /// or waited for if none can be opened.
    /// </summary>
    public void SetMicrophone(bool on)
    {
        lock (_stateLock)
        {
        if (!IsRecording || _isStopping || _coordinator == null) return;
        if (_micWanted == on) return;
        if (!on && !IncludeSystem) return;   // nothing left to record with

        _micWanted = on;
        _micEpoch++;
        _micReconnectAttempts = 0;

        if (!on)
        {
            DetachMicrophone();
            _micLost = false;
            _log("Microphone switched off — its track carries silence from here");
            Publish(s => s with
            {
                Phase = RunningPhase,
                MicrophoneOn = false,
                MicrophoneLost = false,
                CaptureDeviceName = null,
                StatusMessage = null,
            });
            return;
        }

        try
        {
            var fresh = OpenMicrophone();
            AttachMicrophone(fresh);
            _micLost = false;
            _log($"Microphone switched on: {fresh.SourceName}");
            Publish(s => s with
            {
                Phase = RunningPhase,
                MicrophoneOn = true,
                MicrophoneLost = false,
                CaptureDeviceName = fresh.SourceName,
                StatusMessage = null,
            });
        }
        catch (Exception ex)
        {
            _micLost = true;
            _lastMicRetryTick = Environment.TickCount64;
            _log($"Microphone switched on, but none could be opened ({ex.GetType().Name}: {ex.Message}) — waiting for one");
            Publish(s => s with
            {
                Phase = RunningPhase,
                MicrophoneOn = true,
                MicrophoneLost = true,
                CaptureDeviceName = null,
                StatusMessage = MicMissingText(ex, IncludeSystem),
            });
        }
        }
    }

    private void LoseMicrophone(string detail)
    {
        DetachMicrophone();
        _micLost = true;
        _micEpoch++;
        _micReconnectAttempts = 0;
        _lastMicRetryTick = Environment.TickCount64;

        _log($"Microphone lost ({detail}) — the recording goes on; its track carries silence until a microphone is back");
        Publish(s => s with
        {
            Phase = RunningPhase,
            MicrophoneLost = true,
            CaptureDeviceName = null,
            StatusMessage = IncludeSystem
                ? Bilingual.Pick(
                    "麦克风已断开：系统声音继续录制，重新接上后自动恢复",
                    "The microphone was disconnected: system audio is still being recorded, and the microphone comes back when it is reconnected")
                : Bilingual.Pick(
                    "麦克风已断开：重新接上后继续录制",
                    "The microphone was disconnected: recording goes on when it is reconnected"),
        });
    }

    /// <summary>Try to capture a newly appeared microphone and resume mapping it into the mic track.</summary>
    private void TryRestoreMicrophone()
    {
        if (_isStopping) return;

        lock (_stateLock)
        {
        if (_isStopping || _coordinator == null || !_micLost || !_micWanted)
            return;

        _lastMicRetryTick = Environment.TickCount64;

        IAudioCaptureSource fresh;
        try
        {
            fresh = OpenMicrophone();
            AttachMicrophone(fresh);
        }
        catch
        {
            return;   // still gone; the next interval tries again
        }

        _micLost = false;
        _micEpoch++;
        _micReconnectAttempts = 0;

        _log($"Microphone is back: {fresh.SourceName}");
        Publish(s => s with
        {
            Phase = RunningPhase,
            MicrophoneLost = false,
            CaptureDeviceName = fresh.SourceName,
            StatusMessage = null,
        });
        }
    }

    /// <summary>Housekeeping-driven check: loss while running, and re-open after a failed start.</summary>
    private void WatchMicrophone()
    {
        bool retry = false;
        Exception? restartFailure = null;

        lock (_stateLock)
        {
        if (_isStopping || _coordinator == null || !_micWanted)
            return;

        if (_micLost)
        {
            retry = Environment.TickCount64 - _lastMicRetryTick >= (long)MicRetryInterval.TotalMilliseconds;
        }
        else if (_mic is { IsRunning: false } && _micReconnectAttempts == 0)
            restartFailure = new InvalidOperationException("the microphone stopped delivering audio");
        }

        if (retry)
        {
            TryRestoreMicrophone();
            return;
        }

        if (restartFailure != null)
            OnMicStopped(restartFailure);
    }

    private void OnCaptureDevicesChanged()
    {
        bool lost;
        lock (_stateLock) lost = _micLost;

        if (lost)
        {
            TryRestoreMicrophone();   // hot-plug: the returned device shows up as a list change
        }
        else if (!string.IsNullOrWhiteSpace(MicrophoneDeviceId))
        {
            // A pinned device is re-opened on any change of the capture device list.
            OnDefaultDeviceChanged(DataFlow.Capture, "");
        }
    }

    /// <summary>
    /// The system default changed underneath us: move the affected source to
    /// the new default device.
    /// </summary>
    private void OnDefaultDeviceChanged(DataFlow flow, string newDeviceId)
    {
        if (_isStopping) return;

        try
        {
            lock (_stateLock)
            {
                if (_isStopping || _coordinator == null) return;

                if (flow == DataFlow.Render)
            {
                // Only a device loopback follows the default; a process
                // loopback stays where it is.
                if (_system is not DeviceLoopbackCapture) return;

                _log("Default render device changed — following it");

                _system.Dispose();
                var (fresh, mode) = LoopbackSourceFactory.Create(_targetPid, _log);

                _coordinator.ResetSystemSource(fresh.Format);
                fresh.DataAvailable += _coordinator.AppendSystem;
                fresh.Stopped += OnSystemStopped;
                fresh.Start();

                _system = fresh;
                _watchdog?.ReplaceSources(new[] { _system });

                Publish(s => s with { RenderDeviceName = fresh.SourceName });
                _log($"System source moved to new default ({mode})");
            }
            else
            {
                // A mic the user switched off stays off through a device change.
                if (!_micWanted) return;

                // Already detached by a device loss: try to get one back.
                if (_micLost)
                {
                    TryRestoreMicrophone();
                    return;
                }

                if (_mic == null) return;

                _log("Default capture device changed — following it");

                // New epoch: any reconnect-with-backoff still pending against the
                // microphone just replaced would attach a SECOND mic on top of it
                // — two writes to the same wave buffers, doubled level.
                _micEpoch++;
                _micReconnectAttempts = 0;
                DetachMicrophone();

                var fresh = OpenMicrophone();
                AttachMicrophone(fresh);

                Publish(s => s with { CaptureDeviceName = fresh.SourceName });
                _log($"Mic moved to new default: {fresh.SourceName}");
            }
            }
        }
        catch (Exception ex)
        {
            _log($"Default-device follow failed: {ex.Message}");
            // A broken follow is treated like the affected source failing and
            // goes into its normal reconnect path.
            if (flow == DataFlow.Render) OnSystemStopped(ex);
            else OnMicStopped(ex);
        }
    }

    // ERROR HANDLERS
    // ---------------
    private void OnMicStopped(Exception? ex)
    {
        if (_isStopping || ex == null) return;

        int attempt;
        int epoch;

        lock (_stateLock)
        {
        if (_isStopping || _coordinator == null || !_micWanted || _micLost)
            return;

        attempt = ++_micReconnectAttempts;
        epoch = _micEpoch;

        if (attempt > MaxReconnectAttempts)
        {
            LoseMicrophone($"reconnect failed ×{MaxReconnectAttempts}: {ex.Message}");
            return;
        }

        Publish(s => s with
        {
            Phase = RecordingPhase.Reconnecting,
            StatusMessage = Bilingual.Pick("麦克风重连中…", "Reconnecting the microphone…"),
        });
        }
        _log($"Mic errored — reconnect {attempt}/{MaxReconnectAttempts}: {ex.Message}");

        Task.Delay(500 * attempt).ContinueWith(_ =>
        {
            if (_isStopping) return;
            try
            {
                lock (_stateLock)
                {
                if (_isStopping || _coordinator == null || epoch != _micEpoch || !_micWanted || _micLost)
                    return;   // stopped, replaced a device, lost for good, or switched off by the user

                DetachMicrophone();
                var fresh = OpenMicrophone();
                AttachMicrophone(fresh);

                _log($"Mic reconnected on attempt {attempt}: {fresh.SourceName}");
                _micReconnectAttempts = 0;
                _micEpoch++;

                Publish(s => s with
                {
                    Phase = RunningPhase,
                    CaptureDeviceName = fresh.SourceName,
                    StatusMessage = null,
                });
                }
            }
            catch (Exception ex2) { OnMicStopped(ex2); }
        });
    }

    private void OnSystemStopped(Exception ex)
    {
        if (_isStopping || ex == null) return;

        _reconnectAttempts++;
        var attempt = _reconnectAttempts;

        if (attempt > MaxReconnectAttempts)
        {
            _watchdog?.EndReconnect();
            _log($"System-source reconnect gave up after {MaxReconnectAttempts} attempts: {ex.Message}");
            // Say the recording has died instead of recording silence.
            FireDied("StreamError", $"reconnect failed ×{MaxReconnectAttempts}: {ex.Message}");
            return;
        }

        // Keep the reconnect out of the watchdog's silence accounting.
        if (attempt == 1) _watchdog?.BeginReconnect();

        Publish(s => s with
        {
            Phase = RecordingPhase.Reconnecting,
            StatusMessage = Bilingual.Pick("正在切换音频设备…", "Switching audio device…"),
        });
        _log($"System source errored — reconnect {attempt}/{MaxReconnectAttempts}: {ex.Message}");

        Task.Delay(500 * attempt).ContinueWith(_ =>
        {
            if (_isStopping) return;
            try
            {
                lock (_stateLock)
                {
                if (_isStopping || _coordinator == null) return;

                // Recreate the source on the (possibly new) default device.
                _system?.Dispose();
                var (fresh, mode) = SystemFactory is { } injected
                    ? (injected(), LoopbackSourceFactory.Mode.DeviceLoopback)
                    : LoopbackSourceFactory.Create(_targetPid, _log);

                _coordinator.ResetSystemSource(fresh.Format);
                fresh.DataAvailable += _coordinator.AppendSystem;
                fresh.Stopped += OnSystemStopped;
                fresh.Start();

                _system = fresh;
                _watchdog?.ReplaceSources(new[] { _system });
                _watchdog?.EndReconnect();

                _log($"System source reconnected on attempt {attempt} ({mode})");
                _reconnectAttempts = 0;

                Publish(s => s with
                {
                    Phase = RunningPhase,
                    RenderDeviceName = fresh.SourceName,
                    StatusMessage = _micLost ? MicWaitingText(IncludeSystem) : null,
                });
                }
            }
            catch (Exception ex2) { OnSystemStopped(ex2); }
        });
    }

    // TEARDOWN
    // --------

    private void TearDown(bool cancelWriter)
    {
        _deviceWatcher?.Dispose();
        _deviceWatcher = null;

        _watchdog?.Dispose();
        _watchdog = null;

        _housekeeping?.Dispose();
        _housekeeping = null;

        _system?.Dispose();
        _system = null;

        _mic?.Dispose();
        _mic = null;

        if (cancelWriter)
        {
            try { _writer?.Dispose(); } catch { }
        }
        else
        {
            _writer?.Dispose();
        }
        _writer = null;

        _coordinator?.Dispose();
        _coordinator = null;

        PowerAssertion.Release();

        IsRecording = false;
        _isStopping = false;
        _reconnectAttempts = 0;
        _micReconnectAttempts = 0;
        _micLost = false;
    }

    public void Dispose()
    {
        if (IsRecording)
        {
            try { Stop(); } catch { }
        }
        TearDown(cancelWriter: true);
    }
}
