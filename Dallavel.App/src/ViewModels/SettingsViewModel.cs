/*
 * Keeps an editable copy of the stored application settings, writes it back, and runs the settings
 * page's immediate actions. Load reads the settings and turns each stored code into a picker
 * index. Save reloads the stored object, writes every field back through clamped indices, and
 * checks the audio sources, the AWS auto-detect languages and the hotkeys. It then persists the
 * result through CloudConfig.TrySave when that is set, or straight to the store otherwise, undoing
 * the startup registration if the write fails. Translated labels and the GPU and model texts are
 * re-announced on language, GPU and model-manager events, posted to the UI thread.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.Application;
using Dallavel.Cloud;
using Dallavel.Core.Logic;

namespace Dallavel.App.ViewModels;

/// <summary>
/// The settings form. Fields map one-to-one onto AppSettings.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    // Keep audio codes immutable because the ComboBox index must stay independent of display language.
    private static readonly string[] AudioLanguages = ["auto", "zh", "en", "ja", "ko", "de", "fr", "es"];
    /// <summary>
    /// The position of each code in these arrays is its picker row: Load maps a code to its index
    /// and Save maps the index back, so reordering an array changes which stored code a row means.
    /// </summary>
    private static readonly string[] RealtimeEngines = ["off", "aws", "dashscope", "whisper", "auto"];
    private static readonly string[] Langs = ["system", "zh", "en"];
    private static readonly string[] Appearances = ["system", "light", "dark"];
    private static readonly string[] Backdrops = ["mica", "acrylic", "solid"];
    /// <summary>
    /// Copied once when the type is initialized; ModelChoices is built from the same array, so
    /// picker row i and the stored model name at index i always match.
    /// </summary>
    private static readonly string[] ModelNames = WhisperModelManager.ModelNames.ToArray();
    private static readonly string[] GpuModes = ["auto", "on", "off"];
    private readonly SettingsStore _store;
    /// <summary>
    /// Read in Load to set RecordingLocked and in Save to choose the status text; without a
    /// delegate it always reports false.
    /// </summary>
    private readonly Func<bool> _isRecording;
    /// <summary>
    /// Takes the stored LaunchAtStartup flag and returns the startup state to show or compare; Load
    /// and Save both call it, so the form and the change check agree.
    /// </summary>
    private readonly Func<bool, bool> _readStartupPreference;
    private readonly Action<bool> _setStartupPreference;

    public string VocabularyLabel => Platform.LocalizationService.T("专有名词", "Proper nouns");
    public string VocabularyWatermark =>
        Platform.LocalizationService.T("人名、产品名、术语，用逗号或换行分隔", "Names, products, terms; separate with commas or new lines");
    public string VocabularyHint
    {
        get
        {
            // Parsed again on every read; OnCustomVocabularyChanged re-raises VocabularyHint, so
            // the count follows each edit to the text.
            var entries = Dallavel.Core.Logic.VocabularyList.Parse(CustomVocabulary).Count;
            var limit = Dallavel.Core.Logic.VocabularyList.Limit;
            return Platform.LocalizationService.T(
                $"交给千问本地模型参考，实时字幕和录后转写共用；Whisper 不使用。已识别 {entries} 个词（最多 {limit} 个，每个不超过 40 个字符）。",
                $"Given to the local Qwen model as a hint, for live captions and for transcription after the recording; Whisper does not use it. {entries} terms recognized (up to {limit}, 40 characters each).");
        }
    }
    [ObservableProperty] private string _customVocabulary = "";
    partial void OnCustomVocabularyChanged(string value) => OnPropertyChanged(nameof(VocabularyHint));
    [ObservableProperty] private int _uiLanguageIndex;
    [ObservableProperty] private int _appearanceIndex;
    [ObservableProperty] private bool _automaticUpdateChecks;
    [ObservableProperty] private bool _meetingDetection;
    [ObservableProperty] private bool _launchAtStartup;
    [ObservableProperty] private int _backdropIndex;
    /// <summary>
    /// A new array is built on each read, so after LanguageChanged the first row comes back in the
    /// new language. The rows follow the order of Langs: system, zh, en.
    /// </summary>
    public IReadOnlyList<string> LanguageChoices =>
        new[]
        {
            Platform.LocalizationService.T("跟随系统", "System"),
            "中文",
            "English"
        };
    public string AnalysisLanguageLabel => Platform.LocalizationService.T("会议纪要输出语言", "Meeting notes language");
    /// <summary>
    /// Uses the same Langs codes as UiLanguageIndex, so it shares the LanguageChoices rows.
    /// </summary>
    [ObservableProperty] private int _analysisLanguageIndex;
    public string HudHotkeyLabel => Platform.LocalizationService.T("打开录音字幕窗口", "Open recording captions");
    [ObservableProperty] private bool _recordingLocked;
    /// <summary>
    /// When true, AboutUpdateText shows StoreSettingsHint instead of asking UpdateStatus.
    /// </summary>
    public bool StartupManagedByWindows => Platform.PackageIdentity.IsPackaged;
    public string StoreSettingsHint => Platform.LocalizationService.T(
        "商店版的更新和开机启动由 Microsoft Store / Windows 设置管理。",
        "Microsoft Store / Windows Settings manages updates and login startup for this edition.");
    // How well the running hardware fits each local model, stated as fact.
    public string LocalAiCheckLabel => Platform.LocalizationService.T("检测 Ollama 服务与模型", "Check Ollama and model");
    public string ModelRecommendation
    {
        get
        {
            // Divides bytes by 2^30 and shows at most one decimal, e.g. 17179869184 bytes shows as
            // "16" and 17072495001 as "15.9".
            var availableGb = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0;
            var cores = Dallavel.Transcription.CpuTopology.PhysicalCores;
            // This sentence is added only while acceleration is enabled; its English form ends
            // with a space so the next sentence joins cleanly.
            var gpu = Dallavel.Transcription.GpuAcceleration.Enabled
                ? Platform.LocalizationService.T("本机的显卡能给本地转写加速约十倍，1.7B 在显卡上比 0.6B 在 CPU 上还快。", "The graphics card here makes local transcription about ten times faster; on it 1.7B is quicker than 0.6B on the CPU. ")
                : "";
            return Platform.LocalizationService.T(
                $"本机约 {availableGb:0.#} GB 内存 · {cores} 个物理核心。日常用 Qwen3-ASR 0.6B：中文和中英混合比 Whisper 准，也更快，转写时约占 2.5 GB 内存。" +
                $"追求准确率用 Qwen3-ASR 1.7B：专有名词更准，速度约为 0.6B 的六成，约占 4 GB 内存。内存不足 8 GB 时用 Whisper Base / Small。{gpu}「翻译成英文」只有 Whisper 模型支持。模型首次使用前会校验。",
                $"About {availableGb:0.#} GB memory · {cores} physical cores. For everyday use, Qwen3-ASR 0.6B: more accurate than Whisper on Chinese and mixed Chinese/English and faster, about 2.5 GB of memory while transcribing. " +
                $"For the best accuracy, Qwen3-ASR 1.7B: better on names, at about 60% of the speed and 4 GB of memory. With less than 8 GB of memory use Whisper Base / Small. {gpu}Only Whisper models can translate into English. Models are verified before first use.");
        }
    }
    // GPU acceleration, and why the CPU model is what is running.
    public string GpuLabel => Platform.LocalizationService.T("GPU 加速", "GPU acceleration");
    public IReadOnlyList<string> GpuChoices =>
        [Platform.LocalizationService.T("自动", "Automatic"),
         Platform.LocalizationService.T("开启", "On"),
         Platform.LocalizationService.T("关闭", "Off")];
    public string RetryGpuLabel => Platform.LocalizationService.T("重试", "Try again");
    /// <summary>
    /// True while GpuAcceleration holds a failure message; RefreshGpu re-raises it when
    /// GpuAcceleration.Changed fires.
    /// </summary>
    public bool GpuFailed => Dallavel.Transcription.GpuAcceleration.Failure != null;
    public string GpuStatus
    {
        get
        {
            // The checks run in a fixed order and the first match wins: unsaved mode, crash on the
            // last run, failure this run, off, no adapter, then reasons tied to the selected
            // model. Clamping keeps a stray index inside GpuModes.
            var mode = GpuModes[Math.Clamp(GpuModeIndex, 0, GpuModes.Length - 1)];
            // Compares the picker's code with the saved one, loading the store on each read. For
            // example, saved "auto" with "off" picked gives the save hint. OnGpuModeIndexChanged
            // re-raises this property so the hint appears at once.
            if (mode != _store.Load().GpuAcceleration)
            {
                return Platform.LocalizationService.T("保存后生效。", "Takes effect when saved.");
            }
            // The crash message needs both flags. A failure without FailedLastRun falls through to
            // the next branch, which quotes the failure text.
            if (Dallavel.Transcription.GpuAcceleration.FailedLastRun && Dallavel.Transcription.GpuAcceleration.Failure != null)
            {
                return Platform.LocalizationService.T(
                    "上次启用 GPU 时 Veldalio 异常退出，已改用 CPU。",
                    "Veldalio closed unexpectedly while starting the GPU last time, so the CPU is used.");
            }
            if (Dallavel.Transcription.GpuAcceleration.Failure != null)
            {
                return Platform.LocalizationService.T(
                    "GPU 启用失败，本次运行改用 CPU：" + Dallavel.Transcription.GpuAcceleration.Failure,
                    "The GPU could not be used, so the CPU is used until Veldalio restarts: " + Dallavel.Transcription.GpuAcceleration.Failure);
            }
            // Checks the running mode, not the picker; a picker change that is not yet saved was
            // already handled above.
            if (Dallavel.Transcription.GpuAcceleration.Mode == Dallavel.Transcription.GpuMode.Off)
            {
                return Platform.LocalizationService.T("已关闭，本地转写使用 CPU。", "Off. Local transcription uses the CPU.");
            }
            var adapter = Dallavel.Transcription.GpuAcceleration.Adapter;
            // In Automatic mode a missing discrete card is worded with a hint to choose On for an
            // integrated GPU; in the other modes it just reports that no adapter was found.
            if (adapter is null)
            {
                return Dallavel.Transcription.GpuAcceleration.Mode == Dallavel.Transcription.GpuMode.Automatic
                    ? Platform.LocalizationService.T(
                        "没有检测到独立显卡，本地转写使用 CPU。核显可以选「开启」试用。",
                        "No discrete graphics card found; local transcription uses the CPU. Choose On to try an integrated GPU.")
                    : Platform.LocalizationService.T("没有检测到显卡，本地转写使用 CPU。", "No graphics adapter found; local transcription uses the CPU.");
            }
            // Name the memory, which is the thing that decides what the GPU can run.
            var memory = adapter.DedicatedBytes >= 1610612736
                ? Platform.LocalizationService.T($"（{GpuMemoryText(adapter.DedicatedBytes)} 显存）", $" ({GpuMemoryText(adapter.DedicatedBytes)})")
                : Platform.LocalizationService.T("（核显）", " (integrated)");
            // Every later return starts with this device sentence and adds one reason.
            var device = Platform.LocalizationService.T(
                $"使用 {adapter.Name}{memory}。",
                $"Using {adapter.Name}{memory}.");
            // Say why the picker's current row is still on the CPU, since that is the
            // question the panel exists to answer.
            var selected = _store.Load().WhisperModel;
            // Uses the saved model, not the picker's WhisperModelIndex, so the reason describes
            // what will actually run until the form is saved.
            var selectedName = WhisperModelManager.DisplayNameOf(selected);
            // Falls back to the default folder while no ModelManager is attached, the same rule as
            // ModelsFolder.
            var directory = _models?.ModelsDirectory ?? WhisperModelManager.DefaultDirectory;
            // A non-null format means the model has its own GPU download. That branch checks, in
            // order, the runtime, memory fit, downloaded files and a pending restart, and only
            // reaches the prepare-time note when all pass.
            var gpuFormat = WhisperModelManager.GpuFormatOf(selected);
            // Qwen3-ASR on the GPU: a separately downloaded model.
            if (gpuFormat != null)
            {
                if (!Dallavel.Transcription.TranscribeCpp.IsInstalled)
                {
                    return device + Platform.LocalizationService.T(
                        $"这个安装包没有带 {selectedName} 的 GPU 运行库，它仍在 CPU 上运行。",
                        $" This build has no GPU runtime for {selectedName}; it still runs on the CPU.");
                }
                // Memory fit is judged from the catalogued byte size of the GPU format, so it
                // works before the files are downloaded.
                if (!Dallavel.Transcription.GpuAcceleration.CanRun(WhisperModelManager.BytesOf(gpuFormat)))
                {
                    return device + Platform.LocalizationService.T(
                        $"{selectedName} 超出它的显存，在 CPU 上运行。",
                        $" {selectedName} does not fit in its memory and runs on the CPU.");
                }
                if (!WhisperModelManager.HasFiles(directory, gpuFormat))
                {
                    return device + Platform.LocalizationService.T(
                        $"{selectedName} 要用上 GPU，需要在下方下载它的 GPU 版。",
                        $" To run {selectedName} on it, download its GPU format below.");
                }
                if (Dallavel.Transcription.TranscribeCpp.GpuNeedsRestart)
                {
                    return device + Platform.LocalizationService.T(
                        $"{selectedName} 要重启 Veldalio 后才会用上 GPU。",
                        $" {selectedName} uses it after Veldalio restarts.");
                }
                return device + Platform.LocalizationService.T(
                    "首次使用要准备十几秒。", " The first use takes some seconds to prepare.");
            }
            // Other models are judged by the size of their file on disk. When the file is missing,
            // the fit check is skipped and the restart and prepare checks decide.
            var selectedModel = new FileInfo(WhisperModelManager.PathIn(directory, selected));
            if (selectedModel.Exists && !Dallavel.Transcription.GpuAcceleration.CanRun(selectedModel.Length))
            {
                return device + Platform.LocalizationService.T(
                    $"{selectedName} 超出它的显存，在 CPU 上运行。",
                    $" {selectedName} does not fit in its memory and runs on the CPU.");
            }
            // This restart flag belongs to WhisperTranscriber, separate from TranscribeCpp's flag
            // used in the branch above.
            if (Dallavel.Transcription.WhisperTranscriber.GpuNeedsRestart)
            {
                return device + Platform.LocalizationService.T(
                    "Whisper 模型要重启 Veldalio 后才会用上 GPU。", " Whisper models use it after Veldalio restarts.");
            }
            return device + Platform.LocalizationService.T(
                "首次使用要准备十几秒。", " The first use takes some seconds to prepare.");
        }
    }

    /// <summary>
    /// Rounds to whole gigabytes with a floor of 1. For example, 6442450944 bytes gives "6 GB" and
    /// 429496729 bytes (0.4) gives "1 GB" instead of "0 GB".
    /// </summary>
    public static string GpuMemoryText(long bytes) => $"{Math.Max(1, Math.Round(bytes / 1073741824.0))} GB";

    /// <summary>
    /// Only asks GpuAcceleration to retry; the page updates when its Changed event posts
    /// RefreshGpu.
    /// </summary>
    [RelayCommand]
    private void RetryGpu() => Dallavel.Transcription.GpuAcceleration.Retry();

    /// <summary>
    /// Re-raises every text that depends on GPU state, then re-syncs the model rows and the
    /// auto-transcribe texts through RefreshModels.
    /// </summary>
    private void RefreshGpu()
    {
        OnPropertyChanged(nameof(GpuStatus));
        OnPropertyChanged(nameof(GpuFailed));
        OnPropertyChanged(nameof(ModelRecommendation));
        RefreshModels();
    }

    [ObservableProperty] private bool _includeMic;
    [ObservableProperty] private bool _includeSystem;
    [ObservableProperty] private bool _showRecordingHud;
    [ObservableProperty] private int _audioLanguageIndex;
    [ObservableProperty] private int _systemLanguageIndex;
    [ObservableProperty] private int _micLanguageIndex;
    [ObservableProperty] private string _awsAutoLanguagesText = "";
    /// <summary>
    /// Rebuilt by RefreshMicrophones. Row 0 is always the system-default entry with a null Id,
    /// which Load and Save use as the fallback.
    /// </summary>
    public ObservableCollection<MicrophoneOption> Microphones { get; } = [];
    [ObservableProperty] private int _microphoneIndex;
    [ObservableProperty] private int _realtimeEngineIndex;
    [ObservableProperty] private int _gpuModeIndex;
    /// <summary>
    /// Keeps the "takes effect when saved" check in GpuStatus current while the picker moves.
    /// </summary>
    partial void OnGpuModeIndexChanged(int value) => OnPropertyChanged(nameof(GpuStatus));
    [ObservableProperty] private bool _useAec;
    [ObservableProperty] private bool _echoDedup;
    // Transcribe locally again after the recording ends.
    [ObservableProperty] private bool _autoTranscribe;
    [ObservableProperty] private int _whisperModelIndex;
    [ObservableProperty] private bool _whisperMirrorCn;
    [ObservableProperty] private bool _localOnlyMode;
    // The recording mark on the tray icon.
    [ObservableProperty] private bool _trayRecordingBadge;
    public string ModelsFolderLabel => Platform.LocalizationService.T("模型存放路径", "Models folder");
    public string RevealModelsFolderLabel => Platform.LocalizationService.T("在文件资源管理器中显示", "Show in File Explorer");
    /// <summary>
    /// Follows the attached manager's folder, else the default; RevealModelsFolder and
    /// CanAutoTranscribe both read it.
    /// </summary>
    public string ModelsFolder => _models?.ModelsDirectory ?? WhisperModelManager.DefaultDirectory;
    [RelayCommand]
    private void RevealModelsFolder()
    {
        try
        {
            // The path is quoted so a folder with spaces reaches the shell as one argument.
            // Opening the nearest existing folder still works before anything is downloaded. A
            // failure is shown in SaveStatus, not thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open", "\"" + NearestExistingFolder(ModelsFolder) + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SaveStatus = ex.Message;
        }
    }

    /// <summary>
    /// The closest existing folder at or above <paramref name="path"/>, so Explorer
    /// opens something even before any model is downloaded.
    /// </summary>
    public static string NearestExistingFolder(string path)
    {
        var current = System.IO.Path.GetFullPath(path);
        while (!System.IO.Directory.Exists(current))
        {
            var parent = System.IO.Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent)) break;
            current = parent;
        }
        return current;
    }
    /// <summary>
    /// Raised only at the end of Save, after every check and the write have succeeded.
    /// </summary>
    public event Action? Saved;
    /// <summary>
    /// When set, Save hands the built settings to its TrySave, which validates and persists them;
    /// when null, Save writes to the store directly.
    /// </summary>
    public CloudConfigViewModel? CloudConfig { get; init; }

    // About — the installed version.
    public string InstalledVersion => Platform.AppVersion.IsKnown
        ? Platform.AppVersion.File
        : Platform.LocalizationService.T("未知", "Unknown");
    public string AboutTitle => Platform.LocalizationService.T("Veldalio 会忆录", "Veldalio");
    /// <summary>
    /// Shows the product and build parts of the version; InstalledVersion shows the file version
    /// instead.
    /// </summary>
    public string AboutVersion => Platform.AppVersion.IsKnown
        ? $"v{Platform.AppVersion.Product} (build {Platform.AppVersion.Build})"
        : Platform.LocalizationService.T("未知", "Unknown");
    public string AboutLicenseLabel => Platform.LocalizationService.T("授权", "License");
    public string AboutUpdateLabel => Platform.LocalizationService.T("更新", "Updates");
    public string ManageLicenseLabel => Platform.LocalizationService.T("管理授权…", "Manage license…");
    public string CheckUpdatesLabel => Platform.LocalizationService.T("检查更新…", "Check for updates…");
    public string FeedbackLabel => Platform.LocalizationService.T("反馈", "Feedback");
    public string WebsiteLabel => Platform.LocalizationService.T("官网", "Website");
    public string ChangelogLabel => Platform.LocalizationService.T("更新日志", "Changelog");
    public string AboutCopyright => "© 2026 Example Works";

    /// <summary>
    /// Any UI language other than English gets the "zh" site pages.
    /// </summary>
    private static string SiteLanguage =>
        Platform.LocalizationService.IsEnglish ? "en" : "zh";

    public string WebsiteUrl => SiteLinks.Product(SiteLanguage);
    public string ChangelogUrl => SiteLinks.Changelog(SiteLanguage);
    public string FeedbackUrl => SiteLinks.Feedback(SiteLanguage);

    // The popup's look and the tray icon's look, one choice each.
    public string PanelStyleLabel => Platform.LocalizationService.T("面板风格", "Panel style");
    /// <summary>
    /// Rows follow PanelStyles.All; Load and Save index that same list, so a row and a stored style
    /// stay paired.
    /// </summary>
    public IReadOnlyList<string> PanelStyleChoices =>
        PanelStyles.All.Select(style =>
        {
            var (zh, en) = PanelStyles.Title(style);
            return Platform.LocalizationService.T(zh, en);
        }).ToArray();
    public string PanelStyleHint => Platform.LocalizationService.T(
        "托盘图标点开的面板的样子。三种风格功能相同，保存后生效。",
        "How the panel behind the tray icon looks. The three styles do the same things. Applied when saved.");
    /// <summary>
    /// Set in Load from the stored style resolved into PanelStyles.All; Save clamps it before
    /// indexing the list.
    /// </summary>
    [ObservableProperty] private int _panelStyleIndex;
    public string TrayIconStyleLabel => Platform.LocalizationService.T("托盘图标", "Tray icon");
    public IReadOnlyList<string> TrayIconStyleChoices =>
        MenuBarIconStyles.All.Select(style =>
        {
            var (zh, en) = MenuBarIconStyles.Title(style);
            return Platform.LocalizationService.T(zh, en);
        }).ToArray();
    public string TrayIconStyleHint => Platform.LocalizationService.T(
        "图标只在打开「隐私」里的「托盘图标显示录音状态红点」后才随录音变化。",
        "The icon changes with a recording only when \"Show recording badge on the tray icon\" is on under Privacy.");
    [ObservableProperty] private int _trayIconStyleIndex;

    // Speaker memory, its only switch and the current memory.
    public string SpeakersSectionTitle => Platform.LocalizationService.T("记住说话人", "Remembering speakers");
    public string RememberSpeakersLabel =>
        Platform.LocalizationService.T("记住我起过名字的说话人，以后自动认出", "Remember the speakers I name and recognise them later");
    public string RememberSpeakersHint => Platform.LocalizationService.T(
        "给分离出的说话人起名后，这个人的声音特征（一组数字，不是录音）连同名字存在这台电脑上，不上传。以后的录音分离说话人时，声音明显相同的会自动填上名字。",
        "After you name a separated speaker, that person's voice features (a set of numbers, not a recording) are kept with the name on this computer and never uploaded. When the speakers of a later recording are separated, a clearly matching voice gets the name filled in.");
    public string ForgetSpeakerLabel => Platform.LocalizationService.T("不再记住", "Forget");
    public string ForgetAllSpeakersLabel => Platform.LocalizationService.T("全部清空", "Forget everyone");
    /// <summary>
    /// Starts true only until the constructor's Load replaces it with the stored value.
    /// </summary>
    [ObservableProperty] private bool _rememberSpeakers = true;
    public ObservableCollection<string> RememberedSpeakers { get; } = [];
    public bool HasRememberedSpeakers => RememberedSpeakers.Count > 0;
    /// <summary>
    /// Re-raised by RefreshRememberedSpeakers, since the collection changing does not notify these
    /// computed properties.
    /// </summary>
    public string RememberedSpeakersText => RememberedSpeakers.Count == 0
        ? Platform.LocalizationService.T("还没有记住任何人。", "Nobody is remembered yet.")
        : Platform.LocalizationService.T(
            $"已记住 {RememberedSpeakers.Count} 位：", $"{RememberedSpeakers.Count} remembered:");

    /// <summary>
    /// A new service is created on each access, rooted at the saved library root, not the
    /// LibraryRoot being edited, so a changed root is used for speakers only after Save.
    /// </summary>
    private SpeakerMemoryService SpeakerMemory =>
        new(_store.Load().EffectiveLibraryRoot, null);

    /// <summary>Reloads the list from the store.</summary>
    public void RefreshRememberedSpeakers()
    {
        // Clearing before the read means a read that fails leaves the list empty instead of stale.
        RememberedSpeakers.Clear();
        try
        {
            foreach (var person in SpeakerMemory.People)
            {
                RememberedSpeakers.Add(person.Name);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A memory that cannot be read is shown as empty here.
        }
        // Raised after every refresh, including a failed read, so the count text always matches
        // the collection.
        OnPropertyChanged(nameof(HasRememberedSpeakers));
        OnPropertyChanged(nameof(RememberedSpeakersText));
    }

    [RelayCommand]
    private void ForgetSpeaker(string? name)
    {
        // A blank name does nothing, not even a refresh.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        // The memory is edited the instant the button is pressed, not on Save.
        try
        {
            // A read or write error is shown in SaveStatus; the list is refreshed either way, so
            // it shows whatever can still be read.
            SpeakerMemory.Forget(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveStatus = ex.Message;
        }
        RefreshRememberedSpeakers();
    }

    [RelayCommand]
    private void ForgetAllSpeakers()
    {
        try
        {
            // Empties the whole memory at once; errors are handled like ForgetSpeaker.
            SpeakerMemory.Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveStatus = ex.Message;
        }
        RefreshRememberedSpeakers();
    }

    /// <summary>Presents the current license state (ViewModel supplies this).</summary>
    public Func<string>? LicenseStatus { get; init; }
    /// <summary>Presents update information or managed update guidance.</summary>
    public Func<string>? UpdateStatus { get; init; }
    public Action? OpenLicense { get; init; }
    public Action? OpenUpdates { get; init; }
    /// <summary>
    /// Empty when no provider was supplied; the delegate is called again each time RefreshAbout
    /// re-raises this property.
    /// </summary>
    public string AboutLicenseText => LicenseStatus?.Invoke() ?? "";
    /// <summary>
    /// Packaged builds always show StoreSettingsHint. Otherwise a non-empty UpdateStatus result
    /// wins, and a null or empty one falls back to the installed version.
    /// </summary>
    public string AboutUpdateText => StartupManagedByWindows
        ? StoreSettingsHint
        : (UpdateStatus?.Invoke() is { Length: > 0 } update
            ? update
            : Platform.LocalizationService.T("当前版本 " + InstalledVersion, "Installed version " + InstalledVersion));
    [RelayCommand]
    private void ManageLicense() => OpenLicense?.Invoke();
    [RelayCommand]
    private void CheckUpdates() => OpenUpdates?.Invoke();

    /// <summary>Open one of the About rows' links in the default browser.</summary>
    [RelayCommand]
    private void OpenLink(string? url)
    {
        // Blank URLs do nothing.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler; any failure
            // goes to SaveStatus.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SaveStatus = ex.Message;
        }
    }

    /// <summary>The About rows are re-read from their sources (license / update state) when the page opens.</summary>
    public void RefreshAbout()
    {
        // Both texts are computed on read, so re-raising them is what makes the page call the
        // license and update delegates again.
        OnPropertyChanged(nameof(AboutLicenseText));
        OnPropertyChanged(nameof(AboutUpdateText));
    }

    [ObservableProperty] private string _libraryRoot = "";
    partial void OnLibraryRootChanged(string value) => OnPropertyChanged(nameof(LibraryRootDisplay));

    /// <summary>What the field shows: shortened relative to the profile folder. Setting it
    /// expands it back (LibraryPathDisplay), so the stored path is unchanged.</summary>
    public string LibraryRootDisplay
    {
        // The getter shortens the path against the profile folder for display and the setter
        // expands an edited value back, so LibraryRoot and Save always hold the full path.
        get => LibraryPathDisplay.Shorten(LibraryRoot, AppPaths.ProfileRoot);
        set => LibraryRoot = LibraryPathDisplay.Expand(value, AppPaths.ProfileRoot);
    }
    [ObservableProperty] private string _hotkeyToggleRecord = "";
    [ObservableProperty] private string _hotkeyOpenLibrary = "";
    [ObservableProperty] private string _hotkeyOpenChat = "";
    [ObservableProperty] private string _hotkeyOpenHud = "";
    [ObservableProperty] private string _localAiStatus = "";
    // Diagnostics, local only. The log is only written to disk when the user
    // chooses to export it.
    [ObservableProperty] private string _logText = "";
    /// <summary>
    /// RefreshLog casts this index directly to LogLevel, so the level picker's rows must follow
    /// that enum's order.
    /// </summary>
    [ObservableProperty] private int _logLevelIndex = 2;
    public AppLog? Log { get; set; }
    public HealthCheckService? Health { get; set; }
    [ObservableProperty] private string _healthText = "";

    /// <summary>Downloaded Whisper models, one row per choice; null until the manager
    /// is attached, so the settings still open without it.</summary>
    public WhisperModelManager? ModelManager
    {
        // The setter replaces every row from the new manager's List and subscribes to its Changed
        // and Progress events; a null value leaves the list empty.
        get => _models;
        set
        {
            _models = value;
            Models.Clear();
            if (value is null)
            {
                return;
            }
            foreach (var info in value.List())
            {
                Models.Add(new ModelRow(value, info));
            }
            // Both handlers post through Dispatcher.UIThread, so the row collection and row
            // progress are only touched on the UI thread.
            value.Changed += () => Dispatcher.UIThread.Post(RefreshModels);
            // Progress is matched to a row by model name; a name with no row is ignored.
            value.Progress += (name, done, total) => Dispatcher.UIThread.Post(() =>
                Models.FirstOrDefault(m => m.Name == name)?.ReportProgress(done, total));
        }
    }

    /// <summary>
    /// Updates existing rows in place by name and adds no rows, then re-raises the auto-transcribe
    /// texts because downloads change what is on disk.
    /// </summary>
    private void RefreshModels()
    {
        if (_models is null)
        {
            return;
        }
        foreach (var info in _models.List())
        {
            Models.FirstOrDefault(m => m.Name == info.Name)?.Apply(info);
        }
        RefreshAutoTranscribe();
    }

    public ObservableCollection<ModelRow> Models { get; } = [];
    /// <summary>
    /// Built once in ModelNames order, so WhisperModelIndex indexes both lists alike.
    /// </summary>
    public IReadOnlyList<string> ModelChoices { get; } = ModelNames.Select(WhisperModelManager.DisplayNameOf).ToArray();
    private WhisperModelManager? _models;
    /// <summary>
    /// Looks at the models folder on every read; RefreshAutoTranscribe raises it after model changes.
    /// </summary>
    public bool CanAutoTranscribe => AutoRetranscriber.ModelsOnDisk(ModelsFolder).Count > 0;
    /// <summary>
    /// Its wording follows CanAutoTranscribe, which scans the models folder again on each read.
    /// </summary>
    public string AutoTranscribeHint => CanAutoTranscribe
        ? Platform.LocalizationService.T("录音时保存的是实时字幕；打开后，录音一结束就在后台用所选的本地模型再转写一遍（所选模型没下载时用已下载的最好的一个）。实时字幕的版本会保留，可在「转写」面板里恢复；手动改过的录音不会被自动重转；不会自动下载模型。", "A recording is saved with its live captions. With this on, it is transcribed again in the background as soon as it ends, with the selected local model (or the best downloaded one when that model is not on disk). The live captions are kept and can be restored from the Speech panel; recordings you edited by hand are left alone; no model is downloaded for it.")
        : Platform.LocalizationService.T("需要先下载一个本地模型（千问或 Whisper）才能使用。", "Download a local model (Qwen or Whisper) first to use this.");
    public string MirrorHint => Platform.LocalizationService.T("所有语音模型的下载都走这个开关。它只决定先试哪一边：一边连不上或下载出错时，会自动换另一边接着下。", "All speech model downloads follow this switch. It only decides which source is tried first: when one cannot be reached or fails, the download continues from the other.");

    /// <summary>
    /// The toggle values last shown or saved; SaveModelToggles compares against them to tell a user
    /// change from an untouched toggle.
    /// </summary>
    private bool _autoTranscribeShown;
    private bool _mirrorShown;

    private void LoadModelToggles(AppSettings s)
    {
        // The shown value comes from AutoRetranscriber.IsEnabled, not the raw flag, and becomes
        // the baseline.
        AutoTranscribe = _autoTranscribeShown = AutoRetranscriber.IsEnabled(s, ModelsFolder);
        WhisperMirrorCn = _mirrorShown = s.MirrorFirst;
        RefreshAutoTranscribe();
    }

    /// <summary>Writes the toggles into the validated object, marking each choice unless it
    /// is unchanged: an untouched toggle must not erase a decision made elsewhere.</summary>
    private void SaveModelToggles(AppSettings s)
    {
        // For example, shown off and switched on marks AutoTranscribeChosen; switched on and back
        // off before saving matches the baseline and marks nothing.
        if (AutoTranscribe != _autoTranscribeShown) s.AutoTranscribeChosen = true;
        if (WhisperMirrorCn != _mirrorShown) s.WhisperMirrorChosen = true;
        // The baselines move to the saved values so the next Save compares against them.
        _autoTranscribeShown = AutoTranscribe;
        _mirrorShown = WhisperMirrorCn;
    }

    private void RefreshAutoTranscribe()
    {
        OnPropertyChanged(nameof(CanAutoTranscribe));
        OnPropertyChanged(nameof(AutoTranscribeHint));
    }

    [RelayCommand]
    private void RefreshLog()
    {
        if (Log is null)
        {
            return;
        }
        // Replaces the whole text with the export at the picked level; nothing happens until a Log
        // is attached.
        LogText = Log.Export((LogLevel)LogLevelIndex);
    }

    [RelayCommand]
    private void ExportLog()
    {
        if (Log is null)
        {
            return;
        }
        // SpecialFolderOption.Create creates the Desktop folder if it is missing. The file name
        // carries the local time to the second, so exports a second apart do not overwrite each
        // other.
        var path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.Create),
            $"veldalio-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // Exports at Debug level whatever the picker shows.
        File.WriteAllText(path, Log.Export(LogLevel.Debug));
        SaveStatus = Platform.LocalizationService.T("日志已导出（已脱敏）：" + path, "Log exported (redacted): " + path);
    }

    [RelayCommand]
    private async Task RunHealthCheck()
    {
        if (Health is null)
        {
            return;
        }
        // The placeholder shows while RunAll runs on the thread pool. After the await, each item
        // becomes one line of symbol, name and detail.
        HealthText = Platform.LocalizationService.T("正在检查…", "Checking…");
        var items = await Task.Run(Health.RunAll);
        HealthText = string.Join("\n", items.Select(i => $"{StateIcon(i.State)} {i.Name} — {i.Detail}"));
    }

    [RelayCommand]
    private async Task CheckLocalAi()
    {
        LocalAiStatus = Platform.LocalizationService.T("正在检查本机服务…", "Checking local service…");
        // Checks with the saved cloud settings, so unsaved edits in CloudConfig are not used.
        var item = await HealthCheckService.CheckOllamaAsync(_store.Load().Cloud, null, CancellationToken.None);
        LocalAiStatus = StateIcon(item.State) + " " + item.Detail;
    }

    /// <summary>
    /// Any state other than Ok or Warning shows the cross.
    /// </summary>
    private static string StateIcon(HealthState state) => state switch
    {
        HealthState.Ok => "✓",
        HealthState.Warning => "⚠",
        _ => "✗"
    };

    public SettingsViewModel(SettingsStore store, Func<bool>? isRecording = null, Func<bool, bool>? readStartupPreference = null,
        Action<bool>? setStartupPreference = null)
    {
        _store = store;
        // Missing delegates default to never recording and to the platform's startup registration.
        _isRecording = isRecording ?? (() => false);
        _readStartupPreference = readStartupPreference ?? Platform.StartupRegistration.GetEnabled;
        _setStartupPreference = setStartupPreference ?? Platform.StartupRegistration.SetEnabled;
        // Subscribed for the life of the object; each language switch re-announces every property.
        Platform.LocalizationService.LanguageChanged += () =>
        {
            // A null property name tells bindings that every property changed, which re-reads all
            // the translated labels. Pickers whose choice lists are rebuilt drop their selection, so
            // the picks are put back.
            var picks = (UiLanguageIndex, AnalysisLanguageIndex, GpuModeIndex, PanelStyleIndex, TrayIconStyleIndex);
            OnPropertyChanged((string?)null);
            (UiLanguageIndex, AnalysisLanguageIndex, GpuModeIndex, PanelStyleIndex, TrayIconStyleIndex) = picks;
            // Only the plain "Saved" status is translated again; any other message stays in the
            // language it was written in.
            if (SaveStatus is "已保存" or "Saved")
            {
                SaveStatus = Platform.LocalizationService.T("已保存", "Saved");
            }
            RefreshModels();
        };
        // GPU state can change after a retry, so the handler posts RefreshGpu to the UI thread.
        Dallavel.Transcription.GpuAcceleration.Changed += () => Dispatcher.UIThread.Post(RefreshGpu);
        // Runs last in the constructor, so the delegates and subscriptions are in place before any
        // field is filled.
        Load();
    }

    /// <summary>Re-read all values from the settings file.</summary>
    public void Load()
    {
        // Math.Max(0, IndexOf) turns an unknown code (-1) into row 0; for example, a stored
        // UiLanguage of "fr" shows as "system".
        var s = _store.Load();
        UiLanguageIndex = Math.Max(0, Array.IndexOf(Langs, s.UiLanguage));
        AnalysisLanguageIndex = Math.Max(0, Array.IndexOf(Langs, s.AnalysisLanguage));
        AppearanceIndex = Math.Max(0, Array.IndexOf(Appearances, s.Appearance));
        AutomaticUpdateChecks = s.AutomaticUpdateChecks;
        MeetingDetection = s.MeetingDetection;
        // The shown startup state comes from the delegate given the stored flag, not from the flag
        // alone.
        LaunchAtStartup = _readStartupPreference(s.LaunchAtStartup);
        BackdropIndex = Math.Max(0, Array.IndexOf(Backdrops, s.Backdrop));
        IncludeMic = s.IncludeMic;
        IncludeSystem = s.IncludeSystem;
        ShowRecordingHud = s.ShowRecordingHud;
        AudioLanguageIndex = Math.Max(0, Array.IndexOf(AudioLanguages, s.AudioLanguage));
        // LanguageFor(false) fills the system-audio picker and LanguageFor(true) the microphone
        // picker, matching SystemLanguage and MicLanguage in Save.
        SystemLanguageIndex = Math.Max(0, Array.IndexOf(AudioLanguages, s.LanguageFor(false)));
        MicLanguageIndex = Math.Max(0, Array.IndexOf(AudioLanguages, s.LanguageFor(true)));
        AwsAutoLanguagesText = string.Join(",", s.AwsAutoLanguages);
        RealtimeEngineIndex = Math.Max(0, Array.IndexOf(RealtimeEngines, s.RealtimeEngine));
        // Rebuild the device list, then select the saved one (the first row is "System default").
        RefreshMicrophones();
        // A saved device no longer listed gives -1 and falls back to row 0; a null saved Id
        // matches row 0's null Id directly.
        MicrophoneIndex = Math.Max(0, Microphones.ToList().FindIndex(m => m.Id == s.MicrophoneDeviceId));
        UseAec = s.UseAec;
        EchoDedup = s.EchoDedup;
        CustomVocabulary = s.CustomVocabulary;
        // Loads the effective root, so Save writes that resolved path back to LibraryRoot.
        LibraryRoot = s.EffectiveLibraryRoot;
        AutoTranscribe = s.AutoTranscribe;
        WhisperModelIndex = Math.Max(0, Array.IndexOf(ModelNames, s.WhisperModel));
        GpuModeIndex = Math.Max(0, Array.IndexOf(GpuModes, s.GpuAcceleration));
        WhisperMirrorCn = s.WhisperMirrorCn;
        LocalOnlyMode = s.LocalOnlyMode;
        TrayRecordingBadge = s.TrayRecordingBadge;
        PanelStyleIndex = PanelStyles.All.ToList().IndexOf(PanelStyles.Resolve(s.PanelStyle));
        TrayIconStyleIndex = MenuBarIconStyles.All.ToList().IndexOf(MenuBarIconStyles.Resolve(s.MenuBarIconStyle));
        RememberSpeakers = s.RememberSpeakers;
        RefreshRememberedSpeakers();
        HotkeyToggleRecord = s.HotkeyToggleRecord;
        HotkeyOpenLibrary = s.HotkeyOpenLibrary;
        HotkeyOpenChat = s.HotkeyOpenChat;
        HotkeyOpenHud = s.HotkeyOpenHud;
        // Captured once per Load; it is not updated while the page stays open.
        RecordingLocked = _isRecording();
        // Must run last in Load. It overwrites AutoTranscribe and WhisperMirrorCn set above with
        // AutoRetranscriber.IsEnabled and MirrorFirst, and records those values as the baseline
        // SaveModelToggles compares against.
        LoadModelToggles(s);
        // Clears any message from the last session, so a reopened page starts without status.
        SaveStatus = null;
    }

    [ObservableProperty] private string? _saveStatus;

    [RelayCommand]
    private void Save()
    {
        // "at least one source" must hold at the moment the user clicks save, the same
        // point the main window's toggles check — not at startup.
        if (!IncludeMic && !IncludeSystem)
        {
            // Nothing is written while both sources are off.
            SaveStatus = Platform.LocalizationService.T("请至少启用一个录音音源", "Turn on at least one audio source");
            return;
        }
        // Set before the remaining checks; a failed check or write below replaces it with its own
        // message.
        SaveStatus = _isRecording()
            ? Platform.LocalizationService.T("已保存 — 录音相关改动将在下次录音生效", "Saved — capture changes apply to the next recording")
            : Platform.LocalizationService.T("已保存", "Saved");
        // Starts from the stored object so fields this form does not edit are kept.
        var s = _store.Load();
        s.UiLanguage = Langs[Math.Clamp(UiLanguageIndex, 0, Langs.Length - 1)];
        s.AnalysisLanguage = Langs[Math.Clamp(AnalysisLanguageIndex, 0, Langs.Length - 1)];
        s.Appearance = Appearances[Math.Clamp(AppearanceIndex, 0, Appearances.Length - 1)];
        s.AutomaticUpdateChecks = AutomaticUpdateChecks;
        s.MeetingDetection = MeetingDetection;
        s.LaunchAtStartup = LaunchAtStartup;
        s.Backdrop = Backdrops[Math.Clamp(BackdropIndex, 0, Backdrops.Length - 1)];
        s.IncludeMic = IncludeMic;
        s.IncludeSystem = IncludeSystem;
        s.ShowRecordingHud = ShowRecordingHud;
        s.AudioLanguage = AudioLanguages[Math.Clamp(AudioLanguageIndex, 0, AudioLanguages.Length - 1)];
        // Entries are trimmed and empty ones dropped, e.g. "a, ,b " becomes ["a", "b"].
        var awsLanguages = AwsAutoLanguagesText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Reject an invalid auto-detect set here rather than failing at the next AWS session.
        try { StreamingSpeechClient.BuildAutoLanguageQuery(awsLanguages); }
        catch (ArgumentException ex) { SaveStatus = ex.Message; return; }
        // Stored only after BuildAutoLanguageQuery accepted the set; an ArgumentException returns
        // before this line with its message shown.
        s.AwsAutoLanguages = awsLanguages;
        s.SystemLanguage = AudioLanguages[Math.Clamp(SystemLanguageIndex, 0, AudioLanguages.Length - 1)];
        s.MicLanguage = AudioLanguages[Math.Clamp(MicLanguageIndex, 0, AudioLanguages.Length - 1)];
        s.RealtimeEngine = RealtimeEngines[Math.Clamp(RealtimeEngineIndex, 0, RealtimeEngines.Length - 1)];
        // An index past the list gives a null Id, the same value as the system-default row.
        s.MicrophoneDeviceId = Microphones.ElementAtOrDefault(MicrophoneIndex)?.Id;
        s.UseAec = UseAec;
        s.EchoDedup = EchoDedup;
        s.CustomVocabulary = CustomVocabulary;
        s.LibraryRoot = LibraryRoot;
        s.AutoTranscribe = AutoTranscribe;
        s.WhisperModel = ModelNames[Math.Clamp(WhisperModelIndex, 0, ModelNames.Length - 1)];
        s.GpuAcceleration = GpuModes[Math.Clamp(GpuModeIndex, 0, GpuModes.Length - 1)];
        s.WhisperMirrorCn = WhisperMirrorCn;
        // Runs after the raw toggles are written, so only the Chosen marks and the baselines are
        // left to set.
        SaveModelToggles(s);
        s.LocalOnlyMode = LocalOnlyMode;
        s.TrayRecordingBadge = TrayRecordingBadge;
        s.PanelStyle = PanelStyles.StorageValue(PanelStyles.All[Math.Clamp(PanelStyleIndex, 0, PanelStyles.All.Count - 1)]);
        s.MenuBarIconStyle = MenuBarIconStyles.StorageValue(MenuBarIconStyles.All[Math.Clamp(TrayIconStyleIndex, 0, MenuBarIconStyles.All.Count - 1)]);
        s.RememberSpeakers = RememberSpeakers;
        s.HotkeyToggleRecord = HotkeyToggleRecord;
        s.HotkeyOpenLibrary = HotkeyOpenLibrary;
        s.HotkeyOpenChat = HotkeyOpenChat;
        s.HotkeyOpenHud = HotkeyOpenHud;
        // The same combination cannot be bound under two names, so reject it here.
        var hotkeys = new[] { HotkeyToggleRecord, HotkeyOpenLibrary, HotkeyOpenChat, HotkeyOpenHud };
        // Compares parsed (modifiers, key) pairs, not text, so two spellings of one combination
        // count as duplicates. Blank entries are skipped as unbound.
        var seen = new HashSet<(uint, uint)>();
        foreach (var hotkey in hotkeys)
        {
            // Empty means "not bound"; only a spelling that does not parse is an error.
            if (!string.IsNullOrWhiteSpace(hotkey) &&
                (!Platform.HotkeyService.TryParse(hotkey, out var mods, out var key) || !seen.Add((mods, key))))
            {
                SaveStatus = Platform.LocalizationService.T(
                    "快捷键格式无效或重复，请使用不同的 Ctrl / Alt / Shift 组合。",
                    "Invalid or duplicate shortcuts. Use distinct Ctrl / Alt / Shift combinations.");
                return;
            }
        }

        // Read before replacing the settings: the migrated old value is still on disk.
        var previousStartup = _readStartupPreference(_store.Load().LaunchAtStartup);
        // Compares with the form's value; when equal, the registration is left alone in both save
        // paths.
        var startupChanged = previousStartup != LaunchAtStartup;

        // The callback receives the validated object and does the actual write; when TrySave
        // returns false, the cloud view model's status text is shown and Saved is not raised.
        if (CloudConfig is { } cloud)
        {
            // Cloud settings are independent from the local ones, so they get their own
            // validation and persistence path.
            if (!cloud.TrySave(s, validated =>
            {
                // Registration happens before the file write, and startupSet records that it did,
                // so only a change that was actually applied is undone.
                var startupSet = false;
                try
                {
                    if (startupChanged) { _setStartupPreference(LaunchAtStartup); startupSet = true; }
                    _store.Save(validated);
                }
                catch (Exception ex)
                {
                    if (startupSet)
                    {
                        // Undo puts the earlier state back. If the undo also fails, the original
                        // error is wrapped in an IOException that says so; otherwise the original
                        // exception is rethrown.
                        try { _setStartupPreference(previousStartup); }
                        catch
                        {
                            throw new IOException(
                                Platform.LocalizationService.T(
                                    "保存失败，开机启动设置也未能恢复。请重新检查启动设置。",
                                    "Save failed and the startup preference could not be restored. Check startup settings."),
                                ex);
                        }
                    }
                    throw;
                }
            }))
            {
                SaveStatus = cloud.StatusText;
                return;
            }
        }
        else
        {
            // The outer catch turns any failure, including the wrapped undo failure, into
            // SaveStatus and returns before Saved.
            try
            {
                var startupSet = false;
                try
                {
                    if (startupChanged)
                    {
                        _setStartupPreference(LaunchAtStartup);
                        startupSet = true;
                    }
                    // Writes the object built above; on this path no CloudConfig validation runs.
                    _store.Save(s);
                }
                catch (Exception ex)
                {
                    // Do not leave the registry or shortcut partially changed when the
                    // settings write fails after the startup registration succeeded.
                    if (startupSet)
                    {
                        try { _setStartupPreference(previousStartup); }
                        catch
                        {
                            throw new IOException(
                                Platform.LocalizationService.T(
                                    "保存失败，开机启动设置也未能恢复。请重新检查启动设置。",
                                    "Save failed and the startup preference could not be restored. Check startup settings."),
                                ex);
                        }
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                SaveStatus = ex.Message;
                return;
            }
        }
        // Raised only after every check passed and the write returned.
        Saved?.Invoke();
    }

    /// <summary>NAudio's active capture endpoints, listed again on each refresh; the
    /// first row follows the system default microphone.</summary>
    [RelayCommand]
    private void RefreshMicrophones()
    {
        // Rebuilt from scratch each time. MicrophoneIndex is not restored here; Load reselects the
        // saved device after calling this.
        Microphones.Clear();
        Microphones.Add(new MicrophoneOption(null, Platform.LocalizationService.T("跟随系统默认麦克风", "Default system microphone")));
        try
        {
            // Off Windows the list comes from WavFileCaptureSource.Microphones, added after the
            // default row.
            if (!OperatingSystem.IsWindows())
            {
                // No WASAPI off Windows: the recorder's stand-in microphone is listed instead.
                foreach (var (id, name) in Dallavel.Stubs.AudioDevices.WavFileCaptureSource.Microphones())
                    Microphones.Add(new MicrophoneOption(id, name));
                return;
            }
            // The enumerator is disposed when the method leaves. Each device is disposed right
            // after its ID and name are copied, so no device object is kept.
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(
                         NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
            {
                using (device)
                {
                    Microphones.Add(new MicrophoneOption(device.ID, device.FriendlyName));
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the rows added so far, including the default row, stay, and the error is
            // shown with a prefix.
            SaveStatus = Platform.LocalizationService.T("麦克风列表：" + ex.Message, "Microphone list: " + ex.Message);
        }
    }
}
