/*
 * Builds and wires the whole desktop tray application once the framework is ready, then keeps
 * every long-lived component in fields until the process ends. Startup creates the log first, then
 * settings, licensing, the recording session, the transcription queue, the library, updates, cloud
 * services and the windows, and connects their events. Background events reach view models and
 * windows through Dispatcher posts to the UI thread. Many collaborators receive lambdas that call
 * the settings store's Load on each use, so a saved change applies without rebuilding them; the
 * Saved handler compares the previous and new settings to decide what to reconfigure. Quitting
 * passes through ConfirmExitWhileRecording or OnShutdownRequested into FinishShutdown, which runs
 * once and releases components in a fixed order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Dallavel.App.Platform;
using Dallavel.App.Tray;
using Dallavel.App.ViewModels;
using Dallavel.App.Windows;
using Dallavel.Application;
using Dallavel.Application.Contracts;
using Dallavel.Application.Licensing;
using Dallavel.Application.Updates;
using Dallavel.Core.Models;
using Dallavel.Core.Storage;
using Dallavel.Transcription;
using System.ComponentModel;
using System.Linq;

namespace Dallavel.App;

/// <summary>
/// Components are created in OnFrameworkInitializationCompleted rather than a constructor, so the
/// fields stay nullable and methods reached early check them for null.
/// </summary>
public class App : Avalonia.Application
{
    /// <summary>
    /// When this is null, no handler for a second launch is attached.
    /// </summary>
    internal static SingleInstanceService? SingleInstance;

    RecordingSessionService? _session;
    RecorderViewModel? _recorderVm;
    PopoverWindow? _popover;
    HistoryWindow? _history;
    HistoryViewModel? _historyVm;
    TrayIcon? _tray;
    SettingsStore? _settingsStore;
    LibraryService? _library;
    PostProcessQueue? _queue;
    TranscribeProcessor? _processor;
    SettingsWindow? _settings;
    SettingsViewModel? _settingsVm;
    CloudConfigViewModel? _cloudConfigVm;
    HotkeyService? _hotkeys;
    /// <summary>
    /// Handles returned by HotkeyService.Register for the four shortcuts; null means that action
    /// currently has no registered shortcut.
    /// </summary>
    int? _hkRecord, _hkLibrary, _hkChat, _hkHud;
    /// <summary>
    /// The gesture text each handle was registered with, which RegisterGesture compares against the
    /// saved setting to skip unchanged shortcuts.
    /// </summary>
    string? _recordGesture, _libraryGesture, _chatGesture, _hudGesture;
    DispatcherTimer? _maintenanceTimer;
    MeetingHud? _meetingHud;
    MeetingDetector? _meetingDetector;
    AppLog? _log;
    RecordingHud? _recordingHud;
    LicenseService? _licenseService;
    LicenseViewModel? _licenseVm;
    LicenseWindow? _licenseWindow;
    UpdateViewModel? _updateVm;
    UpdateWindow? _updateWindow;
    /// <summary>
    /// Asset name last loaded into the tray, so UpdateTrayIcon reloads the image only when the
    /// chosen asset changes.
    /// </summary>
    string? _trayIconAsset;
    /// <summary>
    /// Set by the first FinishShutdown call, since both ShutdownRequested and Exit lead there.
    /// </summary>
    bool _shutdownFinished;

    // Data folders renamed from an earlier release's, recorded before any component starts so the
    // log explains where an existing profile went.
    internal static IReadOnlyList<DataFolders.Move> FolderMoves = Array.Empty<DataFolders.Move>();

    // Files of earlier releases removed from the install folder.
    internal static IReadOnlyList<string> RemovedRetiredFiles = Array.Empty<string>();

    /// <summary>
    /// Derives the tray image from the icon style setting, the recording state and whether the
    /// taskbar is light, and the tooltip from the recording flag alone. It is called after session
    /// state changes, settings saves and system colour changes.
    /// </summary>
    void UpdateTrayIcon()
    {
        // Returns quietly until both the tray and the settings store exist.
        if (_tray is null || _settingsStore is null) return;
        // A missing session counts as not recording.
        bool recording = _session?.IsRecording ?? false;
        var s = _settingsStore.Load();
        var resolved = Dallavel.Core.Logic.MenuBarIconStyles.Resolve(s.MenuBarIconStyle);
        // The TranscribeWhileRecording phase is passed apart from the plain recording flag, along
        // with the badge setting, so StateFor can pick different states for them.
        var state = TrayIconArt.StateFor(s.TrayRecordingBadge, recording,
            _session?.State.Phase == RecordingPhase.TranscribeWhileRecording);
        string asset = TrayIconArt.AssetFor(resolved, state, TrayIconArt.TaskbarIsLight());
        // On the first call after the tray is built the cached name is null, so the state asset
        // always replaces the initial application icon.
        if (asset != _trayIconAsset)
        {
            _tray.Icon = TrayIconArt.Load(asset);
            _trayIconAsset = asset;
        }
        // The tooltip follows only IsRecording, not the phase, so any recording phase shows the
        // recording text.
        _tray.ToolTipText = recording ? LocalizationService.T("Veldalio · 正在录音", "Veldalio · Recording") : "Veldalio";
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break the application.", Justification = "<Pending>")]
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any lifetime other than classic desktop, none of the services below are created
        // and only the base initialisation runs.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // The log is created before anything else so each later component can be handed an adapter
        // to it.
        _log = new AppLog(Path.Combine(AppPaths.ProfileRoot, "logs"));
        // One entry per folder move: Info when it was done, Warn with its problem text when the
        // folder stayed where it was.
        foreach (var move in FolderMoves)
            _log.Log(move.Done ? LogLevel.Info : LogLevel.Warn, "App",
                move.Done ? $"Data folder renamed: {move.From} -> {move.To}"
                          : $"Data folder left at {move.From} (not renamed to {move.To}): {move.Problem}");
        if (RemovedRetiredFiles.Count > 0)
            _log.Log(LogLevel.Info, "App", $"Removed {RemovedRetiredFiles.Count} files of earlier releases from the install folder");
        _settingsStore = new SettingsStore(null, _log.Adapter("Settings", LogLevel.Warn));
        // A snapshot for startup values only; later code calls Load again whenever it needs
        // current settings.
        var settings = _settingsStore.Load();
        // GPU mode is set before any transcription object is created.
        GpuAcceleration.Configure(settings.GpuMode, AppPaths.ProfileRoot, _log.Adapter("Gpu", LogLevel.Info));
        AppearanceManager.Apply(settings.Appearance);
        LocalizationService.Apply(settings.UiLanguage);
        // Summarisation prompts and other model-facing text carry the same language choice.
        MarkdownExporter.English = () => LocalizationService.IsEnglish;

        // Authorization comes first: the recording window consults it before starting.
        _licenseService = new LicenseService(LicenseIdentity.StoreRoot, LicenseIdentity.DeviceId(),
            LicenseIdentity.DeviceLabel(), AppVersion.Product, Environment.OSVersion.VersionString,
            publicKey: "LICENSE_VERIFICATION_KEY_PLACEHOLDER");
        // Each authorization state change is written to the log.
        _licenseService.Changed += state =>
            _log?.Log(LogLevel.Info, "License", $"Authorization state: {state.Status}");
        // The second argument is true only while local-only mode is off, and it is read at each
        // call, so toggling the mode needs no new view model.
        _licenseVm = new LicenseViewModel(_licenseService,
            () => !_settingsStore.Load().LocalOnlyMode);
        _licenseWindow = new LicenseWindow { DataContext = _licenseVm };
        // RequireLicense is handed in as the gate the backend consults, and settings are read
        // through Load at each use.
        var recordingBackend = new WindowsRecordingBackend(_log.Adapter("Recorder", LogLevel.Info),
            () => _settingsStore.Load(), RequireLicense);
        _session = new RecordingSessionService(recordingBackend);
        _recorderVm = new RecorderViewModel(_session, _settingsStore);

        // Caption, status and interim events are posted to the UI thread before reaching the view
        // model that the windows bind to.
        recordingBackend.CaptionReceived += (channel, text, final) =>
            Dispatcher.UIThread.Post(() => _recorderVm.ReceiveCaption(channel, text, final));
        recordingBackend.TranscriptionStatus += text =>
            Dispatcher.UIThread.Post(() => _recorderVm.TranscriptionStatus = text);
        recordingBackend.InterimCaptionReceived += (channel, text, settled) =>
            Dispatcher.UIThread.Post(() => _recorderVm.ReceiveInterim(channel, text, settled));

        // Live captions take their wording from the same translation lookup as the rest of the UI.
        LiveCaptionText.Translate = LocalizationService.T;

        // The recognizer's hotword bias, kept in step with the settings so the caption recorders
        // pick up a change the moment it is saved.
        LocalVocabulary.Set(settings.CustomVocabulary);

        // A cloud caption stream that stopped before the recording did falls back to local recognition.
        recordingBackend.CloudCaptionFailed += generation => Dispatcher.UIThread.Post(() =>
            recordingBackend.FallbackToLocal(generation));

        // The HUD shares the recorder view model with the popover, so both show the same state.
        _recordingHud = new RecordingHud { DataContext = _recorderVm };
        // Each navigation request from the recorder hides the popover before opening its target
        // window.
        _recorderVm.ShowLibraryRequested += () =>
        {
            _popover?.Hide();
            ShowHistory();
        };
        _recorderVm.ShowSettingsRequested += () =>
        {
            _popover?.Hide();
            ShowSettings();
        };
        // Chat opens the history window first, then moves focus to its chat area.
        _recorderVm.ShowChatRequested += () =>
        {
            _popover?.Hide();
            ShowHistory();
            _history?.FocusChat();
        };
        // Shutdown happens only when ConfirmExitWhileRecording returns true; it returns false when
        // history edits cannot be committed or the user keeps recording.
        _recorderVm.QuitRequested += async () =>
        {
            if (await ConfirmExitWhileRecording())
                desktop.Shutdown();
        };
        _recorderVm.ShowLicenseRequested += ShowLicense;
        _recorderVm.ShowHudRequested += () =>
        {
            _popover?.Hide();
            _recordingHud?.Show();
            _recordingHud?.Activate();
        };

        // The HUD appears on Recording only when ShowRecordingHud is on, and hides on Idle or
        // Completed; other phases, such as Stopping, leave it as it was.
        _session.StateChanged += s => Dispatcher.UIThread.Post(() =>
        {
            UpdateTrayIcon();
            if (s.Phase == RecordingPhase.Recording && _settingsStore!.Load().ShowRecordingHud)
            {
                _recordingHud?.Show();
                _popover?.Hide();
            }
            else if (s.Phase == RecordingPhase.Idle || s.Phase == RecordingPhase.Completed)
                _recordingHud?.Hide();
        });

        _log.Log(LogLevel.Info, "App", "Veldalio started");

        // Each delegate reads settings when called, so a changed model or language applies to the
        // next job; canTranscribe ties transcription to a usable license, and locate searches the
        // library's recordings folder.
        _processor = new TranscribeProcessor(
            model: () => _settingsStore.Load().WhisperModel,
            language: () => _settingsStore.Load().AudioLanguage,
            canTranscribe: () => _licenseService.IsUsable,
            channelLanguage: ch => _settingsStore.Load().LanguageFor(ch == Channel.Mic),
            locate: path => AutoRetranscriber.Locate(path,
                Path.Combine(_settingsStore.Load().EffectiveLibraryRoot, "recordings")),
            log: _log.Adapter("Transcription"));
        // The queue runs each job through the processor's ProcessJob.
        _queue = PostProcessQueue.ForJobs(_processor.ProcessJob);
        // The queue counts a recording as active in Starting, Recording, Stopping and
        // TranscribeWhileRecording; any other phase clears the flag.
        _session.StateChanged += s => _queue!.SetRecordingActive(s.Phase is RecordingPhase.Starting
            or RecordingPhase.Recording or RecordingPhase.Stopping or RecordingPhase.TranscribeWhileRecording);

        // The library root comes from the startup snapshot; Open is called before any view model
        // uses it.
        _library = new LibraryService(settings.EffectiveLibraryRoot, _log.Adapter("Library"));
        _library.Open();

        var autoRetranscriber = new AutoRetranscriber(
            () => _settingsStore.Load(),
            path => _queue!.Enqueue(path, automatic: true),
            log: _log.Adapter("Transcription"));
        // A finished file is announced to the library, and automatic re-transcription starts only
        // while the license is usable, without awaiting it.
        _recorderVm.RecordingCompleted += path =>
        {
            _library.Poke();
            if (_licenseService.IsUsable) _ = autoRetranscriber.RecordingFinishedAsync(path);
        };

        // The policy reads LocalOnlyMode on each check and is shared by the update and cloud
        // configuration services.
        var policy = new PrivacyPolicy(() => _settingsStore.Load().LocalOnlyMode);

        // Updates start only from an explicit check or an explicit update; the scheduled check honours
        // the setting. Both still require cloud consent.
        var updateService = new UpdateService(policy, null, "UPDATE_VERIFICATION_KEY_PLACEHOLDER");
        // In order: cloud consent, the exit confirmation, shutdown and the scheduled-check
        // setting; automaticInstall is fixed to return false, and canAutoInstall applies
        // CanInstallUpdateAutomatically.
        _updateVm = new UpdateViewModel(updateService,
            () => !_settingsStore.Load().LocalOnlyMode,
            ConfirmExitWhileRecording,
            () => desktop.Shutdown(),
            () => _settingsStore.Load().AutomaticUpdateChecks,
            automaticInstall: () => false,
            canAutoInstall: CanInstallUpdateAutomatically);
        _updateWindow = new UpdateWindow { DataContext = _updateVm };
        // A reported update opens the update window.
        _updateVm.UpdateAvailable += ShowUpdates;
        // The menu request both opens the window and starts a check, unlike UpdateAvailable, which
        // only opens it.
        _recorderVm.ShowUpdatesRequested += () =>
        {
            ShowUpdates();
            _updateVm.CheckCommand.Execute(null);
        };

        // The Cloud section is read from the store on each use.
        var cloudConfigService = new CloudConfigService(policy, () => _settingsStore.Load().Cloud);
        var summary = new SummaryService(cloudConfigService, _log.Adapter("Cloud"),
            () => _settingsStore.Load().EffectiveAnalysisLanguage);
        _cloudConfigVm = new CloudConfigViewModel(_settingsStore, cloudConfigService);

        // While recording, the library is told which file is being written; otherwise null.
        _historyVm = new HistoryViewModel(_library, _queue!, new FfmpegPlayerService(), _settingsStore,
            summary, new MeetingChatService(cloudConfigService, settings.EffectiveLibraryRoot),
            () => _session!.IsRecording ? _session.State.OutputPath : null,
            RequireLicense);
        // Read lazily, so the history view reports the processor's device at the moment it asks.
        _historyVm.TranscriptionDevice = () => _processor?.Device;
        var modelManager = new WhisperModelManager(
            useMirror: () => _settingsStore.Load().MirrorFirst,
            log: _log.Adapter("Models"),
            allowNetwork: () => !_settingsStore.Load().LocalOnlyMode);
        var switcher = new AiServiceSwitcher(_settingsStore);

        // A switch of AI service reloads the editable cloud settings.
        switcher.Changed += () => Dispatcher.UIThread.Post(() => _cloudConfigVm?.Load());
        _historyVm.ModelManager = modelManager;
        _historyVm.AiServices = switcher;
        // Opens settings, selects the cloud services tab when both controls are found, then picks
        // the inner tab: 1 for speech, 0 otherwise.
        _historyVm.ShowCloudSettingsRequested += speech =>
        {
            ShowSettings();
            var tabs = _settings?.FindControl<Avalonia.Controls.TabControl>("SettingsTabs");
            if (tabs != null && _settings!.FindControl<TabItem>("CloudServicesTab") is { } cloudTab)
                tabs.SelectedItem = cloudTab;
            if (_cloudConfigVm != null) _cloudConfigVm.SelectedTab = speech ? 1 : 0;
        };
        _history = new HistoryWindow { DataContext = _historyVm };
        // Index 2 of SettingsTabs is chosen by position, so reordering the tabs changes which one
        // this opens.
        _historyVm.ShowModelsRequested += () =>
        {
            ShowSettings();
            if (_settings?.FindControl<TabControl>("SettingsTabs") is { } tabs)
                tabs.SelectedIndex = 2;
        };
        // The recording check is a lambda, so the settings view sees the live session state.
        _settingsVm = new SettingsViewModel(_settingsStore,
            isRecording: () => _session?.IsRecording ?? false)
        {
            Log = _log,
            Health = new HealthCheckService(_settingsStore),
            ModelManager = modelManager,
            CloudConfig = _cloudConfigVm,
            // About-page status lines and actions.
            LicenseStatus = () => _licenseVm?.StatusText ?? "",
            UpdateStatus = () => _updateVm?.StatusText ?? "",
            OpenLicense = ShowLicense,
            OpenUpdates = () => { ShowUpdates(); _updateVm?.CheckCommand.Execute(null); }
        };
        _settings = new SettingsWindow { DataContext = _settingsVm };

        // Kept so Saved can react to what changed rather than to every save.
        var previousSettings = settings;
        // Saved work is posted to the UI thread; previousSettings is captured by the closure and
        // replaced after each comparison, so every save is compared with the last one.
        _settingsVm.Saved += () =>
        {
            Dispatcher.UIThread.Post(() =>
            {
            var saved = _settingsStore.Load();

            // GPU mode is reconfigured only when the acceleration setting differs from the
            // previous save.
            if (previousSettings.GpuAcceleration != saved.GpuAcceleration)
                GpuAcceleration.Configure(saved.GpuMode);

            // The vocabulary is pushed on every save, changed or not.
            LocalVocabulary.Set(saved.CustomVocabulary);

            // Hotkeys are registered again only when a gesture actually changed.
            var hotkeysChanged = previousSettings.HotkeyToggleRecord != saved.HotkeyToggleRecord
                || previousSettings.HotkeyOpenLibrary != saved.HotkeyOpenLibrary
                || previousSettings.HotkeyOpenChat != saved.HotkeyOpenChat
                || previousSettings.HotkeyOpenHud != saved.HotkeyOpenHud;

            // Settings the live transcription was set up with; a change reconfigures it.
            var streamingChanged = previousSettings.LocalOnlyMode != saved.LocalOnlyMode
                || previousSettings.RealtimeEngine != saved.RealtimeEngine
                || previousSettings.AudioLanguage != saved.AudioLanguage
                || previousSettings.SystemLanguage != saved.SystemLanguage
                || previousSettings.MicLanguage != saved.MicLanguage
                || !previousSettings.AwsAutoLanguages.SequenceEqual(saved.AwsAutoLanguages)
                || previousSettings.WhisperModel != saved.WhisperModel
                || previousSettings.GpuAcceleration != saved.GpuAcceleration
                || previousSettings.EchoDedup != saved.EchoDedup;
            // For example, a save that only changes AudioLanguage makes streamingChanged true and
            // reconfigures live transcription, while a save that only changes Appearance does not.
            if (streamingChanged) recordingBackend.UpdateTranscriptionSettings();
            previousSettings = saved;

            // Rebuild the menu with the captions refreshed for the chosen language; skipping this is
            // how a tray menu stays in the language it was first built in.
            LocalizationService.Apply(saved.UiLanguage);
            // The menu is rebuilt after Apply, so its captions use the new language.
            if (_tray != null) _tray.Menu = BuildTrayMenu(desktop);
            AppearanceManager.Apply(saved.Appearance);
            // Turning on local-only mode cancels cloud work in the library view and any running
            // update.
            if (saved.LocalOnlyMode) _historyVm?.CancelCloudWork();
            if (saved.LocalOnlyMode) _updateVm?.CancelCommand.Execute(null);
            // Even when rebuilt, RegisterHotkeys skips each gesture whose text is unchanged.
            if (hotkeysChanged) RegisterHotkeys();
            BackdropManager.SetMode(saved.Backdrop);
            UpdateTrayIcon();
            _recorderVm.RefreshCaptureSettings();
            _recorderVm.RefreshPanelStyle();
            });
        };

        // The popover shares the recorder view model and is prepared for onboarding with its own
        // health check service.
        _popover = new PopoverWindow { DataContext = _recorderVm };
        _recorderVm.PrepareOnboarding(new HealthCheckService(_settingsStore));
        BackdropManager.Log = _log.Adapter("UI", LogLevel.Debug);
        // Windows are registered with BackdropManager before SetMode applies the saved backdrop to
        // all of them.
        BackdropManager.Register(_history, 222);
        BackdropManager.Register(_settings!, 222);
        BackdropManager.Register(_licenseWindow!, 222);
        BackdropManager.Register(_updateWindow, 222);
        BackdropManager.Register(_recordingHud, 235);
        BackdropManager.SetMode(settings.Backdrop);

        // Shortcuts are registered from the current settings once the service exists; before this,
        // RegisterHotkeys returns at once.
        _hotkeys = new HotkeyService();
        RegisterHotkeys();

        // Runs whether or not meetings are being detected: selecting a call is useful on its own, and
        // detection only decides whether the window appears unprompted.
        _meetingHud = new MeetingHud();
        BackdropManager.Register(_meetingHud, 238);
        // The HUD passes the chosen process id to ToggleRecording on the UI thread.
        _meetingHud.RecordRequested += pid =>
            Dispatcher.UIThread.Post(() => _recorderVm?.ToggleRecording(pid));
        // The detector's condition is checked with live values: detection must be on and no
        // recording running.
        _meetingDetector = new MeetingDetector(
            () => _settingsStore.Load().MeetingDetection && !(_session?.IsRecording ?? false));
        _meetingDetector.MeetingStarted += (pid, name) =>
            Dispatcher.UIThread.Post(() => _meetingHud.ShowFor(pid, name));

        // The tray starts with the application icon; the UpdateTrayIcon call below replaces it
        // with the state asset.
        _tray = new TrayIcon
        {
            ToolTipText = "Veldalio",
            // The app icon rather than one drawn here.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Veldalio/Assets/veldalio.ico"))),
            Menu = BuildTrayMenu(desktop)
        };
        // A click on the tray icon toggles the popover.
        _tray.Clicked += (_, _) => TogglePopover();
        UpdateTrayIcon();

        // Refresh the tray icon when the system theme changes.
        var ps = PlatformSettings;
        // System colour changes can change whether the taskbar is light, so the tray icon is
        // recomputed.
        if (ps != null)
            ps.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(UpdateTrayIcon);

        // The tray icon is registered with the application through TrayIcon.SetIcons.
        Avalonia.Controls.TrayIcon.SetIcons(this, new Avalonia.Controls.TrayIcons { _tray });

        // A second launch asks the running instance to raise its panel instead of starting a parallel one.
        if (SingleInstance != null)
            SingleInstance.ActivationRequested += () =>
                Dispatcher.UIThread.Post(TogglePopover);

        // ShutdownRequested can cancel the exit; Exit calls FinishShutdown directly, and the
        // shutdown flag keeps the second call from repeating teardown.
        desktop.ShutdownRequested += OnShutdownRequested;
        desktop.Exit += (_, _) => FinishShutdown();

        // Command-line switches open windows at startup; several may be given together.
        if (desktop.Args?.Contains("--library") == true) ShowHistory();

        // A performance script, when given, drives the library window and quits when it is done.
        if (PerfProbe.ScriptPath is { } perfScript && _historyVm is not null)
        {
            // The library window is shown before the probe runs, so the probe has a visible window
            // to drive.
            ShowHistory();
            // Posted so the probe, and its quit, run inside the main loop even when the script fails at once.
            Dispatcher.UIThread.Post(() => PerfProbe.RunAsync(_historyVm, perfScript, () => desktop.Shutdown(0), _history));
        }

        // `--settings` opens the settings window straight away, shown in the taskbar, for previewing the UI.
        if (desktop.Args?.Contains("--settings") == true)
        {
            _settings!.ShowInTaskbar = true;
            ShowSettings();
        }
        // --cloud opens settings and selects the cloud services tab when it is found.
        if (desktop.Args?.Contains("--cloud") == true)
        {
            ShowSettings();
            if (_settings!.FindControl<TabItem>("CloudServicesTab") is { } cloudTab) cloudTab.IsSelected = true;
        }
        if (desktop.Args?.Contains("--license") == true) ShowLicense();
        if (desktop.Args?.Contains("--updates") == true) ShowUpdates();
        // --panel opens the popover; it is kept open and shown in the taskbar only when
        // VELDALIO_PROFILE_ROOT is set to non-blank text.
        if (desktop.Args?.Contains("--panel") == true)
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELDALIO_PROFILE_ROOT")))
            {
                _popover.ShowInTaskbar = true;
                _popover.KeepOpenForPreview = true;
            }
            TogglePopover();
        }

        // The base call comes after all wiring, so every handler is attached before the lifetime
        // runs.
        base.OnFrameworkInitializationCompleted();

        // Only once the UI can react.
        _licenseVm.RefreshCommand.Execute(null);

        // Both stale checks start without being awaited, so startup does not wait on the network.
        _ = _updateVm.CheckIfStale();
        _ = _cloudConfigVm.RefreshModelsIfStale();

        // Every five minutes, check for updates and refresh the cloud models when they are stale.
        _maintenanceTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The timer ticks on the UI thread; a failed update check is logged as a warning, a failed
        // model refresh is dropped, and the next tick tries both again.
        _maintenanceTimer.Tick += async (_, _) =>
        {
            try { await _updateVm.CheckIfStale(); }
            catch { _log?.Log(LogLevel.Warn, "Updates", "Scheduled update did not complete"); }
            try { await _cloudConfigVm.RefreshModelsIfStale(); }
            catch { }
        };
        _maintenanceTimer.Start();
    }

    /// <summary>
    /// True only when the session is Idle or Completed (a missing session gives false), no queue
    /// job is in a phase other than Completed, Failed or Cancelled, none of the seven windows is
    /// visible, and the history view has no active task, open question or unsaved change; a null
    /// queue or history view passes its check.
    /// </summary>
    bool CanInstallUpdateAutomatically() =>
        _session?.State.Phase is RecordingPhase.Idle or RecordingPhase.Completed
        && _queue?.Jobs.Any(job => job.Phase is not JobPhase.Completed and not JobPhase.Failed and not JobPhase.Cancelled)
            != true
        && new Avalonia.Controls.Window?[] { _history, _settings, _popover, _updateWindow,
            _licenseWindow, _recordingHud, _meetingHud }.All(window => window?.IsVisible != true)
        && _historyVm?.HasActiveTask != true
        && _historyVm?.Asking != true
        && _historyVm?.HasUnsavedChanges != true;

    /// <summary>
    /// Captions are read from LocalizationService when the menu is built, so a language change
    /// needs a rebuilt menu.
    /// </summary>
    NativeMenu BuildTrayMenu(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var menu = new NativeMenu();
        var panel = new NativeMenuItem(LocalizationService.T("打开面板", "Open panel"));
        panel.Click += (_, _) => TogglePopover();
        menu.Add(panel);
        var recordings = new NativeMenuItem(LocalizationService.T("录音管理", "Recordings"));
        recordings.Click += (_, _) => ShowHistory();
        menu.Add(recordings);
        var settings = new NativeMenuItem(LocalizationService.T("设置", "Settings"));
        settings.Click += (_, _) => ShowSettings();
        menu.Add(settings);
        var license = new NativeMenuItem(LocalizationService.T("软件授权", "Software license"));
        license.Click += (_, _) => ShowLicense();
        menu.Add(license);
        var updates = new NativeMenuItem(LocalizationService.T("检查更新…", "Check for updates…"));
        updates.Click += (_, _) =>
        {
            ShowUpdates();
            _updateVm?.CheckCommand.Execute(null);
        };
        menu.Add(updates);
        menu.Add(new NativeMenuItemSeparator());
        var quit = new NativeMenuItem(LocalizationService.T("退出 Veldalio", "Quit Veldalio"));
        // Quit takes the same confirmation path as the recorder's quit request.
        quit.Click += async (_, _) =>
        {
            if (await ConfirmExitWhileRecording())
                desktop.Shutdown();
        };
        menu.Add(quit);
        return menu;
    }

    /// <summary>
    /// The popover is anchored at the bottom-right corner of the primary screen's working area, or
    /// at (0,0) when there is no primary screen.
    /// </summary>
    void TogglePopover()
    {
        if (_popover == null) return;
        _popover.ToggleAt(_popover.Screens.Primary?.WorkingArea.BottomRight ?? new PixelPoint(0, 0));
    }

    void ShowHistory()
    {
        if (_history == null) return;
        _history.Show();
        _history.Activate();
    }

    /// <summary>
    /// The cloud and settings view models reload before the window shows, so it opens with the
    /// saved values and current About status.
    /// </summary>
    void ShowSettings()
    {
        if (_settings == null) return;
        _cloudConfigVm?.Load(); // rebuild the editable copy from the saved file
        _settingsVm?.Load();
        _settingsVm?.RefreshAbout();
        _settings.Show(); _settings.Activate();
    }

    // Recording needs a usable license; without one the license window opens, so a refused start
    // is not silent.
    bool RequireLicense()
    {
        // Posting ShowLicense lets this run from any thread the recording backend calls it on.
        if (_licenseService?.IsUsable == true) return true;
        Dispatcher.UIThread.Post(ShowLicense);
        return false;
    }

    /// <summary>
    /// The popover is hidden so it does not sit over the license window.
    /// </summary>
    void ShowLicense()
    {
        if (_licenseWindow == null) return;
        _popover?.Hide();
        _licenseWindow.Show();
        _licenseWindow.Activate();
    }

    /// <summary>
    /// The popover is hidden so it does not sit over the update window.
    /// </summary>
    void ShowUpdates()
    {
        if (_updateWindow == null) return;
        _popover?.Hide();
        _updateWindow.Show();
        _updateWindow.Activate();
    }

    /// <summary>
    /// Each shortcut's callback posts to the UI thread before touching windows or view models.
    /// </summary>
    void RegisterHotkeys()
    {
        if (_hotkeys == null || _settingsStore == null) return;
        var settings = _settingsStore.Load();
        RegisterGesture(ref _hkRecord, ref _recordGesture, settings.HotkeyToggleRecord, () =>
            Dispatcher.UIThread.Post(() => _recorderVm?.ToggleRecordingCommand.Execute(null)));
        RegisterGesture(ref _hkLibrary, ref _libraryGesture, settings.HotkeyOpenLibrary,
            () => Dispatcher.UIThread.Post(() => ShowHistory()));
        RegisterGesture(ref _hkChat, ref _chatGesture, settings.HotkeyOpenChat, () => Dispatcher.UIThread.Post(() =>
        {
            ShowHistory();
            _history?.FocusChat();
        }));
        RegisterGesture(ref _hkHud, ref _hudGesture, settings.HotkeyOpenHud, () => Dispatcher.UIThread.Post(() =>
        {
            _popover?.Hide();
            _recordingHud?.Show();
            _recordingHud?.Activate();
        }));
    }

    // A new gesture replaces the old one only once it has been registered, so a failed change never
    // loses the one that worked; an empty gesture removes the old one.
    void RegisterGesture(ref int? handle, ref string? current, string wanted, Action action)
    {
        // Matching is case-insensitive, so a saved "ctrl+shift+r" against a registered
        // "Ctrl+Shift+R" changes nothing.
        if (_hotkeys is null || string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
            return;

        // A blank gesture unregisters the old handle, if any, and records the blank text as
        // current.
        if (string.IsNullOrWhiteSpace(wanted))
        {
            if (handle is { } removed)
                _hotkeys.Unregister(removed);
            handle = null;
            current = wanted;
            return;
        }

        // The new gesture is registered before the old one is released, so for a moment both are
        // active.
        if (_hotkeys.Register(wanted, action) is { } registered)
        {
            if (handle is { } existing)
                _hotkeys.Unregister(existing);
            handle = registered;
            current = wanted;
            return;
        }

        // On failure the handle and current text stay as they were, so a later call tries the
        // wanted gesture again.
        if (_recorderVm is not null)
            _recorderVm.ErrorMessage = LocalizationService.T(
                "快捷键 " + wanted + " 注册失败，原快捷键已保留。",
                "Shortcut " + wanted + " could not be registered. The previous shortcut is still active.");
    }

    /// <summary>
    /// Committing history edits comes first: if that fails, the library opens and quitting is
    /// refused. Without an active recording the answer is true with no dialog; otherwise a modal
    /// asks the user.
    /// </summary>
    async Task<bool> ConfirmExitWhileRecording()
    {
        if (_historyVm?.TryCommitEdits() == false)
        {
            ShowHistory();
            return false;
        }
        if (_session is null || !_session.IsRecording)
            return true;

        var confirm = new Window
        {
            Title = LocalizationService.T("正在录音", "Recording in progress"),
            Width = 360,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = LocalizationService.T("录音仍在进行。退出将先停止并保存当前录音。",
                            "The recording will be stopped and saved before quitting."),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8
                    }
                }
            }
        };
        // The casts rely on the layout built above, where the second child is the button row.
        var panel = (StackPanel)confirm.Content;
        var buttons = (StackPanel)panel.Children[1];
        // The result stays false when the dialog is closed any way other than the stop button.
        bool result = false;
        var stop = new Button { Content = LocalizationService.T("停止并退出", "Stop and quit") };
        stop.Click += (_, _) => { result = true; confirm.Close(); };
        var cancel = new Button { Content = LocalizationService.T("继续录音", "Keep recording") };
        cancel.Click += (_, _) => confirm.Close();
        buttons.Children.Add(stop);
        buttons.Children.Add(cancel);

        // The owner is the first visible window in this order; when none is visible the popover is
        // shown to serve as owner.
        var owner = new Window?[] { _updateWindow, _history, _licenseWindow, _settings, _popover }
            .FirstOrDefault(window => window?.IsVisible == true);
        if (owner is null)
        {
            _popover!.Show();
            owner = _popover;
        }
        await confirm.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Shutdown is cancelled and the library shown when history edits cannot be committed;
    /// otherwise teardown runs now.
    /// </summary>
    void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        if (_historyVm?.TryCommitEdits() == false)
        {
            e.Cancel = true;
            ShowHistory();
            return;
        }
        FinishShutdown();
    }

    /// <summary>
    /// Runs once, guarded by the shutdown flag: edits are committed and the recording stopped
    /// before the background services are disposed.
    /// </summary>
    void FinishShutdown()
    {
        if (_shutdownFinished)
            return;
        _shutdownFinished = true;

        // Edits are committed and the recording stops first, then the background loops halt and
        // everything the process holds is released.
        Attempt(() => _historyVm?.TryCommitEdits());
        // Stopping the recording before the queue and session are disposed lets it end normally.
        Attempt(() => { if (_session?.IsRecording == true) _session.Stop(); });
        Attempt(() => _meetingDetector?.Dispose());
        Attempt(() => _maintenanceTimer?.Stop());
        Attempt(() => _updateVm?.CancelCommand.Execute(null));
        Attempt(() => _hotkeys?.Dispose());
        // The queue is disposed before the processor whose ProcessJob it runs.
        Attempt(() => _queue?.Dispose());
        Attempt(() => _processor?.Dispose());
        Attempt(() => _historyVm?.Dispose());
        Attempt(() => _library?.Dispose());
        Attempt(() => _session?.Dispose());
        // The exit line is written before the log itself is disposed.
        Attempt(() => _log?.Log(LogLevel.Info, "App", "Veldalio exiting"));
        Attempt(() => _log?.Dispose());
    }

    // A failure releasing one component must not keep the others from stopping.
    static void Attempt(Action step)
    {
        // Each step's exception is discarded so the remaining steps still run.
        try { step(); }
        catch { /* swallowed by design */ }
    }

    // Draws a plain dot as a tray icon.
    static Avalonia.Media.Imaging.Bitmap AssetIcon() => TrayIconArt.Paint((x, y) =>
        ((x - 16) * (x - 16) + (y - 16) * (y - 16)) < 100 ? 0xFF4A9EE8u : 0xFF1E1E24u);
}
