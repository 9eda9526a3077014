/*
 * Connects a recording session to the recorder window's bindings. The constructor subscribes to
 * the session's state, level and failure events and posts each handler to the UI thread. State
 * updates flow through Apply, which sets the recording, pause and reconnect flags and starts or
 * stops the elapsed-time timer. When idle, the capture-source switches read and write the saved
 * settings; while recording, they reflect the session's live switches instead. Caption methods
 * maintain per-channel partial text and a rolling list of final lines, and the navigation commands
 * only raise events for the host to handle.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Application.Contracts;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;

namespace Dallavel.App.ViewModels;

public partial class RecorderViewModel : ObservableObject
{
    /// <summary>
    /// Source of truth while recording: start, stop, pause, microphone switching and elapsed time
    /// all go through it.
    /// </summary>
    private readonly RecordingSessionService _session;
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// Created in the constructor; only Apply starts or stops it, so it ticks exactly while
    /// IsRecording is true.
    /// </summary>
    private readonly DispatcherTimer _tick;

    /// <summary>
    /// Written only by Apply, which derives it from the session phase.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyPropertyChangedFor(nameof(ShowHeaderStatus))]
    private bool _isRecording;
    [ObservableProperty] private string _elapsedText = "00:00";
    [ObservableProperty] private float _audioLevel;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _captureDescription;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastRecording))]
    [NotifyPropertyChangedFor(nameof(LastRecordingName))]
    [NotifyPropertyChangedFor(nameof(ConsoleIdleHint))]
    private string? _lastRecordingPath;
    [ObservableProperty] private string _transcriptionStatus = "";
    [ObservableProperty] private bool _isReconnecting;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PauseLabel))]
    [NotifyPropertyChangedFor(nameof(PauseShortLabel))]
    private bool _isPaused;

    public event Action? ShowLibraryRequested;
    public event Action? ShowHudRequested;
    public event Action? ShowSettingsRequested;
    public event Action? ShowLicenseRequested;
    public event Action? ShowUpdatesRequested;
    public event Action? ShowChatRequested;
    public event Action? QuitRequested;

    [RelayCommand] private void OpenChat() => ShowChatRequested?.Invoke();
    [RelayCommand] private void Quit() => QuitRequested?.Invoke();

    /// <summary>
    /// Partial caption text and settled counts per channel; a settled count is the length of the
    /// stable prefix, and null means none is known (set after a final caption or at start).
    /// </summary>
    [ObservableProperty] private string _systemPartial = "";
    [ObservableProperty] private string _micPartial = "";
    [ObservableProperty] private int? _systemPartialSettled;
    [ObservableProperty] private int? _micPartialSettled;
    /// <summary>
    /// Snapshot of the source switches used while recording: seeded from settings in
    /// ToggleRecording, then overwritten from session state by Apply once past WaitingForSource.
    /// </summary>
    private bool _micOn, _systemOn;

    public bool CaptureMic
    {
        // Settings are reloaded on every read when idle, so changes saved elsewhere show after
        // RefreshCaptureSettings.
        get => IsRecording ? _micOn : _settingsStore.Load().IncludeMic;
        set
        {
            if (IsRecording)
            {
                if (value != _micOn)
                {
                    // If the session call throws, the error is shown, and _micOn is still re-read
                    // from session state so the switch reports what the session actually has.
                    try { _session.SetMicrophone(value); }
                    catch (Exception ex) { ErrorMessage = ex.Message; }
                    _micOn = _session.State.MicrophoneOn;
                }
                // Raised even when the value was unchanged or rejected, so a bound toggle snaps
                // back to the real state.
                OnPropertyChanged();
                return;
            }
            // Idle writes are load-modify-save, leaving the other settings untouched.
            var s = _settingsStore.Load();
            s.IncludeMic = value;
            _settingsStore.Save(s);
            OnPropertyChanged();
        }
    }

    public bool CaptureSystem
    {
        get => IsRecording ? _systemOn : _settingsStore.Load().IncludeSystem;
        set
        {
            if (IsRecording)
            {
                // 屏蔽的控件发来的写入（ComboBox 绑定时会这样）—— 不存盘，避免把默认值覆盖设置
                OnPropertyChanged();
                return;
            }
            var s = _settingsStore.Load();
            s.IncludeSystem = value;
            _settingsStore.Save(s);
            OnPropertyChanged();
        }
    }

    /// <summary>录制中依然可以开关麦克风；
    /// 但没有系统声音时麦克风是唯一的音频源，关掉它相当于停止录制，所以此刻「麦克风」必须锁住。</summary>
    public bool CanSwitchMic => !IsRecording || _systemOn;

    /// <summary>录制中解释为什么下拉菜单是灰的（否则只显示成「控件不可用」，用户不知道为什么点不了）</summary>
    public string? SourceLockTip
        => !IsRecording ? null : LocalizationService.T(
            "录制中不能更改系统声音；麦克风可以随时开关，只影响这一段录音",
            "System audio cannot be changed while recording. The microphone can be switched at any time, for this recording only");

    /// <summary>重新读取录音来源的两个开关</summary>
    public void RefreshCaptureSettings()
    {
        // Raising these makes bindings re-run the getters, which pick either the live switches or
        // the saved settings depending on IsRecording; Apply calls this on every state change.
        OnPropertyChanged(nameof(CaptureMic));
        OnPropertyChanged(nameof(CaptureSystem));
    }

    [RelayCommand] private void OpenLibrary() => ShowLibraryRequested?.Invoke();
    [RelayCommand] private void OpenHud() => ShowHudRequested?.Invoke();
    [RelayCommand] private void OpenSettings() => ShowSettingsRequested?.Invoke();
    [RelayCommand] private void OpenLicense() => ShowLicenseRequested?.Invoke();

    /// <summary>底部提示里那行版本号读的是文件版本，不是推送版本</summary>
    public string VersionFooter => "for Windows · " + Platform.AppVersion.File;
    [RelayCommand] private void OpenUpdates() => ShowUpdatesRequested?.Invoke();

    public void ReceiveCaption(Channel channel, string text, bool final)
    {
        // A final result clears that channel's partial line; an interim one shows the text as the
        // current partial.
        if (channel == Channel.Microphone) { MicPartialSettled = null; MicPartial = final ? "" : text; }
        else { SystemPartialSettled = null; SystemPartial = final ? "" : text; }
        // Final lines are appended labelled by channel and capped at 24 rows: the 25th final line
        // removes the oldest.
        if (final)
        {
            Captions.Add(new LiveCaptionRow(channel == Channel.Microphone ? LocalizationService.T("我", "Me") : LocalizationService.T("对方", "Remote"), text, channel == Channel.Microphone));
            while (Captions.Count > 24) Captions.RemoveAt(0);
        }
    }

    public void ReceiveInterim(Channel channel, string text, int settled)
    {
        // Keeps the settled count inside the text, e.g. settled 12 on an 8-character text becomes
        // 8, and -3 becomes 0.
        settled = Math.Clamp(settled, 0, text.Length);
        if (channel == Channel.Microphone)
        {
            MicPartialSettled = settled; MicPartial = text;
            // Raised again even when the text is unchanged, so a view redrawing on MicPartial also
            // picks up a new settled count.
            OnPropertyChanged(nameof(MicPartial));
        }
        else
        {
            SystemPartialSettled = settled; SystemPartial = text;
            OnPropertyChanged(nameof(SystemPartial));
        }
    }

    public string PauseLabel => IsPaused ? LocalizationService.T("继续录制", "Resume recording") : LocalizationService.T("暂停录制", "Pause recording");

    /// <summary>当前设置的界面样式</summary>
    public PanelStyle PanelStyle => PanelStyles.Resolve(_settingsStore.Load().PanelStyle);
    public bool IsTilesPanel => PanelStyle == PanelStyle.Tiles;
    public bool IsClassicPanel => PanelStyle == PanelStyle.Classic;
    public bool IsConsolePanel => PanelStyle == PanelStyle.Console;
    /// <summary>
    /// Every style other than Classic counts as compact, i.e. Tiles and Console here.
    /// </summary>
    public bool IsCompactPanel => !IsClassicPanel;   // 卡片面板和控制台都走紧凑窗口

    /// <summary>
    /// An empty property name notifies every property, so all style-dependent values are re-read.
    /// </summary>
    public void RefreshPanelStyle() => OnPropertyChanged(string.Empty);

    public bool IsIdle => !IsRecording;
    public bool ShowHeaderStatus => IsRecording && IsTilesPanel;
    public string VersionLine => LocalizationService.T("会忆录 · v" + Platform.AppVersion.Product, "v" + Platform.AppVersion.Product);
    public string PauseShortLabel => IsPaused ? LocalizationService.T("继续", "Resume") : LocalizationService.T("暂停", "Pause");
    public string PausedLabel => LocalizationService.T("已暂停", "Paused");
    public string ReadyLabel => LocalizationService.T("准备就绪", "Ready");
    public string ChatLabel => LocalizationService.T("AI 对话", "AI chat");
    public string LicenseTip => LocalizationService.T("软件授权", "Software license");
    public string ShowFileLabel => LocalizationService.T("显示文件", "Show file");

    public bool HasLastRecording => LastRecordingPath is not null;

    public string LastRecordingName => LastRecordingPath is not null
        ? System.IO.Path.GetFileName(LastRecordingPath) : "";

    public string ConsoleIdleHint => LastRecordingPath is not null
        ? LastRecordingName
        : LocalizationService.T("点下面的按钮开始录制", "Press the button below to start recording");

    [RelayCommand]
    private void RevealLastRecording()
    {
        var path = LastRecordingPath;
        // A missing or deleted file is ignored silently.
        if (path is null || !System.IO.File.Exists(path)) return;
        try
        {
            // On Windows, explorer /select opens the folder with the file highlighted; elsewhere,
            // xdg-open just opens the containing directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open",
                OperatingSystem.IsWindows() ? $"/select,\"{path}\"" : $"\"{System.IO.Path.GetDirectoryName(path)}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    public ObservableCollection<LiveCaptionRow> Captions { get; } = new();
    public event Action<string>? RecordingCompleted;

    [ObservableProperty] private bool _showOnboarding;
    [ObservableProperty] private string _onboardingHealth = "";

    [RelayCommand]
    private void TogglePause()
    {
        try { _session.TogglePause(); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    public void PrepareOnboarding(HealthCheckService health)
    {
        // Does nothing once onboarding has been finished.
        if (_settingsStore.Load().OnboardingDone) return;
        // One line per health item, marked ✓ for Healthy, ⚠ for Attention and ✗ for any other
        // state.
        OnboardingHealth = string.Join("\n", health.RunAll().Select(i =>
            (i.State == HealthState.Healthy ? "✓" : i.State == HealthState.Attention ? "⚠" : "✗") + " " + i.Name));
        ShowOnboarding = true;
    }

    [RelayCommand]
    private void FinishOnboarding(object? autoTranscribe)
    {
        var s = _settingsStore.Load();
        s.OnboardingDone = true;
        // Accepts either a bool or the string "true", as a command parameter may arrive; anything
        // else saves false.
        s.AutoTranscribe = autoTranscribe is bool b ? b : autoTranscribe is string str && str == "true";
        _settingsStore.Save(s);
        ShowOnboarding = false;
    }

    [RelayCommand]
    private void ToggleRecording() => ToggleRecording(null);

    public void ToggleRecording(int? targetPid)
    {
        ErrorMessage = null;
        if (_session.IsRecording)
        {
            // The output path is read before Stop is called; completion is announced only when a
            // path existed.
            var path = _session.State.OutputPath;
            _session.Stop();
            if (path is not null) { LastRecordingPath = path; RecordingCompleted?.Invoke(path); }
            return;
        }
        var settings = _settingsStore.Load();
        // Seeds the switches so the getters have values during WaitingForSource, before Apply
        // copies the session's own values.
        _systemOn = settings.IncludeSystem;
        _micOn = settings.IncludeMic;
        Captions.Clear(); MicPartial = SystemPartial = "";
        MicPartialSettled = SystemPartialSettled = null;
        try
        {
            // Recordings go into a "recordings" folder under the library root; the PID, when
            // given, limits capture to that app.
            _session.Start(System.IO.Path.Combine(settings.EffectiveLibraryRoot, "recordings"), targetPid, settings.IncludeMic, settings.UseAec);
        }
        catch (Exception ex)
        {
            // On failure only the error is shown; the recording flags change only through Apply.
            ErrorMessage = LocalizationService.T("无法开始录制：" + ex.Message, "Could not start recording: " + ex.Message);
        }
    }

    private void Apply(RecordingState s)
    {
        // WaitingForSource, Recording, Reconnecting and Paused all count as recording.
        IsRecording = s.Phase is RecordingPhase.WaitingForSource or RecordingPhase.Recording or RecordingPhase.Reconnecting or RecordingPhase.Paused;
        IsPaused = s.Phase == RecordingPhase.Paused;
        IsReconnecting = s.Phase == RecordingPhase.Reconnecting;
        StatusMessage = s.StatusMessage;
        // 录制中以会话里的实际开关为准
        if (IsRecording && s.Phase != RecordingPhase.WaitingForSource)
        {
            _micOn = s.MicrophoneOn; _systemOn = s.SystemAudioOn;
        }
        RefreshCaptureSettings();
        OnPropertyChanged(nameof(CanSwitchMic));
        OnPropertyChanged(nameof(SourceLockTip));
        // A state without an error leaves any existing error in place instead of clearing it.
        if (s.ErrorMessage is not null) ErrorMessage = s.ErrorMessage;
        // Described only once audio is flowing (Recording, Reconnecting, Paused), either as a
        // single app by PID or as all system audio with the shortened device names; otherwise
        // null.
        CaptureDescription = s.Phase is RecordingPhase.Recording or RecordingPhase.Reconnecting or RecordingPhase.Paused
            ? (s.TargetPid is not null
                ? LocalizationService.T($"仅录制目标应用 (PID {s.TargetPid})", $"Recording one app only (PID {s.TargetPid})")
                : LocalizationService.T("录制全部系统声音", "Recording all system audio") + " · " + Shorten(s.RenderDeviceName) + (s.CaptureDeviceName is not null ? " + " + Shorten(s.CaptureDeviceName) : ""))
            : null;
        if (IsRecording) _tick.Start();
        else { _tick.Stop(); ElapsedText = "00:00"; AudioLevel = 0; }
    }

    private static string? Shorten(string? deviceName)
    {
        if (deviceName is null) return null;
        // Keeps the text after the first '(' with trailing ')' trimmed, e.g. "Speakers (USB
        // Audio)" gives "USB Audio"; with no '(' or one at index 0 the name is unchanged.
        var i = deviceName.IndexOf('(');
        return i > 0 ? deviceName[(i + 1)..].TrimEnd(')') : deviceName;
    }

    public RecorderViewModel(RecordingSessionService session, SettingsStore settingsStore)
    {
        _session = session;
        _settingsStore = settingsStore;

        // Each handler posts its work to the UI thread, so bound properties are only changed
        // there.
        _session.StateChanged += s => Dispatcher.UIThread.Post(() => Apply(s));
        _session.AudioLevel += l => Dispatcher.UIThread.Post(() => AudioLevel = l);
        // A dead session still reports any partial file it left, treated like a finished
        // recording.
        _session.SessionDied += (reason, detail, partial) => Dispatcher.UIThread.Post(() =>
        {
            ErrorMessage = LocalizationService.T($"录音异常终止（{reason}）：{detail}", $"The recording stopped unexpectedly ({reason}): {detail}");
            if (partial is not null) { LastRecordingPath = partial; RecordingCompleted?.Invoke(partial); }
        });

        // Under an hour shows mm:ss (125 s gives "02:05"); from an hour shows h:mm:ss (3725 s
        // gives "1:02:05").
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) =>
        {
            var t = _session.State.Elapsed;
            ElapsedText = t.TotalHours >= 1
                ? t.ToString(@"h\:mm\:ss")
                : t.ToString(@"mm\:ss");
        });
    }
}
