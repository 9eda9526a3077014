/*
 * A view model for the panel that re-transcribes a whole recording, offering a local model list, a
 * cloud path and a restore of the live captions. The constructor builds one row per offered choice
 * and preselects one, and `SelectModel` later changes which choice `_selected` holds; most
 * `Local*` properties are computed from `_selected` and `_input`. `StartLocal`, `StartCloud` and
 * `RestoreLive` each raise `CloseRequested` before doing their work, and both transcribe paths
 * first ask `OverwriteConfirmed`, which reads the host's manual edit count at that moment. The
 * static `BuildChoices` and `ChoicesForThisMachine` produce the choice list that the panel input
 * carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.Application;
using Dallavel.App.Platform;
using Dallavel.Core.Logic;
using Dallavel.Transcription;

namespace Dallavel.App.ViewModels;

/// <summary>
/// 整段转写的操作面板。
///
/// 本机一节可以换模型、换语言、翻译成英文；云端一节把录音送到云端转写；
/// 另外可以恢复录音时的实时字幕。
/// 点「开始」面板即关，转写在后台跑（见 <see cref="ITranscribePanelHost"/>）。
/// </summary>
public partial class TranscribePanelViewModel : ObservableObject
{
    /// <summary>面板的宿主：由它真正开始转写、打开云端配置、恢复实时字幕，并记下转写语种。</summary>
    private readonly ITranscribePanelHost _host;
    /// <summary>
    /// Snapshot of what the panel was opened with: the choice list, stored model, local-only flag,
    /// cloud configuration and whether a live backup exists. It is only read, so the cloud state
    /// shown here does not change while the panel is open.
    /// </summary>
    private readonly TranscribePanelInput _input;
    /// <summary>
    /// The currently selected choice, or null when no choice is preselected. It is not observable,
    /// so every change must be followed by manual property notifications.
    /// </summary>
    private TranscribeChoice? _selected;

    public TranscribePanelViewModel(ITranscribePanelHost host, TranscribePanelInput input)
    {
        _host = host;
        _input = input;
        // One row per offered choice, in the input's order; `Models` is fixed after construction.
        Models = input.Choices.Select(choice => new TranscribeModelRow(choice)).ToList();
        _selected = TranscribeChoices.Preselected(input.StoredModel, input.Choices);
        // Rows are matched to the preselected choice by Id, so no row is marked when `_selected`
        // is null.
        foreach (var row in Models) row.IsSelected = row.Choice.Id == _selected?.Id;
        // `LanguageChoices` is initialized before this body runs and has 11 entries, so the host's
        // stored index is clamped to 0..10. For example, 15 becomes 10 and -3 becomes 0.
        _languageIndex = Math.Clamp(host.RecordingLanguageIndex, 0, LanguageChoices.Count - 1);
    }

    /// <summary>弹层应该关掉：点了面板里的按钮。</summary>
    public event Action? CloseRequested;

    /// <summary>请用户确认（标题, 正文）。手工编辑会在重转时丢失，必须先问。</summary>
    public Func<string, string, Task<bool>>? Confirm { get; set; }

    /// <summary>「本机转写」节里的模型列表是不是展开。</summary>
    [ObservableProperty] private bool _showModels;

    /// <summary>语言下拉的选项，也是 <c>LanguageIndex</c> 的取值范围。</summary>
    public IReadOnlyList<string> LanguageChoices { get; } =
    [
        LocalizationService.T("跟随设置", "Use settings"),
        LocalizationService.T("自动识别", "Auto detect"),
        LocalizationService.T("中文", "Chinese"), "English", LocalizationService.T("日本語", "Japanese"),
        LocalizationService.T("한국어", "Korean"), LocalizationService.T("Deutsch", "German"),
        LocalizationService.T("Français", "French"), LocalizationService.T("Español", "Spanish"),
        LocalizationService.T("中文（繁體）", "Chinese (Traditional)"), LocalizationService.T("Русский", "Russian"),
    ];

    /// <summary>打开面板时从设置预置，选了就记下。</summary>
    [ObservableProperty]
    private int _languageIndex;

    /// <summary>写回设置里「录音时的转写语种」。</summary>
    partial void OnLanguageIndexChanged(int value)
    {
        // Negative indexes are not written back, so the host keeps its previous language setting.
        if (value >= 0) _host.RecordingLanguageIndex = value;
    }

    /// <summary>重转时把整段翻译成英文——只能选有翻译能力的模型（<see cref="TranscribeChoice.CanTranslate"/>）。
    /// 这里是这次的临时选择，不写设置。</summary>
    [ObservableProperty]
    private bool _translate;

    [RelayCommand]
    private void ToggleModels() => ShowModels = !ShowModels;

    [RelayCommand]
    private void SelectModel(TranscribeModelRow? row)
    {
        if (row is null) return;
        _selected = row.Choice;
        // Rows are compared by reference, not by Id, so exactly the clicked row ends up selected.
        foreach (var each in Models) each.IsSelected = ReferenceEquals(each, row);
        // Clears a translate request that the new model cannot honor, so the checkbox never stays
        // on for a model without translation.
        if (!CanTranslate) Translate = false;
        // Every computed property that depends on `_selected` must be raised here by hand; adding
        // a new one without listing it leaves the view stale.
        OnPropertyChanged(nameof(LocalModelName)); OnPropertyChanged(nameof(LocalRecommended));
        OnPropertyChanged(nameof(LocalDownloaded)); OnPropertyChanged(nameof(LocalBlocked));
        OnPropertyChanged(nameof(LocalStateText)); OnPropertyChanged(nameof(LocalButtonText));
        OnPropertyChanged(nameof(LocalButtonVisible)); OnPropertyChanged(nameof(LocalHint));
        OnPropertyChanged(nameof(CanTranslate));
    }

    public string Title => LocalizationService.T("重新转写", "Transcribe again");

    public IReadOnlyList<TranscribeModelRow> Models { get; }
    public bool HasLocalModels => Models.Count > 0;
    public string NoLocalModelsText => LocalizationService.T("这台电脑上没有可用的本地模型",
        "No local model is available on this PC");

    public string LocalTitle => LocalizationService.T("本机转写", "On this PC");

    public string LocalModelName => _selected?.Title ?? "";
    public bool LocalRecommended => _selected?.Recommended ?? false;
    public string RecommendedTag => LocalizationService.T("推荐", "Recommended");
    public bool LocalDownloaded => _selected?.Downloaded ?? false;
    /// <summary>
    /// Blocked only when the chosen model still needs a download and local-only mode forbids
    /// downloading; a model already downloaded stays usable.
    /// </summary>
    public bool LocalBlocked => _selected is { Downloaded: false } && _input.LocalOnly;
    /// <summary>
    /// The size comes from `Size`, which divides by 1000 steps. For example, 1_500_000_000 bytes
    /// gives "1.5 GB" and 466_000_000 gives "466 MB".
    /// </summary>
    public string LocalStateText => _selected is not null
        ? (_selected.Downloaded
            ? "✓ " + LocalizationService.T("已下载", "Downloaded")
            : "ⓘ " + LocalizationService.T("需下载", "needs download") + " " + Size(_selected.Bytes))
        : "";
    public string LocalBlockedText => LocalizationService.T("本地模式下不能下载模型",
        "Models cannot be downloaded in local-only mode");

    public string LocalButtonText => LocalDownloaded
        ? LocalizationService.T("开始转写", "Transcribe")
        : LocalizationService.T("下载并转写", "Download & transcribe");

    /// <summary>
    /// Hidden when nothing is selected or the download is blocked, which matches the early return
    /// in `StartLocal`.
    /// </summary>
    public bool LocalButtonVisible => _selected is not null && !LocalBlocked;

    public string LocalHint => _selected is not null
        ? LocalizationService.T("离线完成，录音不离开这台电脑。", "Offline; the recording stays on this PC. ")
          + _selected.Trait + LocalizationService.T("。", ".")
          + (_selected.SlowHere ? LocalizationService.T("这个模型在这台电脑上较慢。", " This model is slow on this PC.") : "")
        : "";

    public string OtherModelsText => LocalizationService.T("换一个模型", "Other models");
    /// <summary>
    /// The "other models" toggle only makes sense with at least two rows.
    /// </summary>
    public bool CanChangeModel => Models.Count > 1;

    [RelayCommand]
    private async Task StartLocal()
    {
        var choice = _selected;
        if (choice is null || LocalBlocked) return;
        // The panel closes before the confirmation dialog is shown, so the question appears
        // without the popup behind it.
        CloseRequested?.Invoke();
        var overwriting = await OverwriteConfirmed();
        // When the user declines, nothing happens. With no `Confirm` hook set, this check does not
        // stop the call, and transcription proceeds with `overwriting` false.
        if (!overwriting && Confirm is not null) return;   // 点掉提示就什么都不做
        // Translation is sent only when it was requested and the chosen model can translate, even
        // if `Translate` was set some other way.
        await _host.TranscribeLocallyAsync(choice.Id, Translate && choice.CanTranslate, overwriting);
    }

    public string LanguageLabel => LocalizationService.T("语言", "Language");
    public string LanguageHint => LocalizationService.T(
        "跟随设置：用设置里的转写语言；自动识别：由模型判断。",
        "Use settings: the transcription language chosen in Settings. Auto detect: the model decides.");

    public bool CanTranslate => _selected?.CanTranslate ?? false;

    public string TranslateText => LocalizationService.T("翻译成英文", "Translate into English");
    public string TranslateHint => LocalizationService.T(
        "不论说的是什么语言，转写结果都写成英文（只有 Whisper 可以）",
        "Whatever language is spoken, the transcript is written in English (Whisper only)");

    // ── 第二节：云端 ──

    /// <summary>能不能送上云端：本地模式下暂停，没配置时先去配置。</summary>
    public CloudState Cloud => _input.LocalOnly ? CloudState.Paused
        : _input.CloudConfigured ? CloudState.Ready : CloudState.NotConfigured;

    public string CloudTitle => LocalizationService.T("云端转写", "In the cloud");
    public string CloudService => "AWS Transcribe";
    /// <summary>
    /// These three flags mirror `Cloud` one to one, so exactly one of them is true.
    /// </summary>
    public bool CloudReady => Cloud == CloudState.Ready;
    public bool CloudPaused => Cloud == CloudState.Paused;
    public bool CloudNotConfigured => Cloud == CloudState.NotConfigured;

    public string CloudStateText => Cloud switch
    {
        CloudState.Ready => "✓ " + LocalizationService.T("已配置", "Configured"),
        CloudState.NotConfigured => "ⓘ " + LocalizationService.T("未配置", "Not configured"),
        _ => LocalizationService.T("已暂停", "Paused"),
    };

    /// <summary>暂停了就不露这个钮。</summary>
    public bool CloudButtonVisible => Cloud != CloudState.Paused;
    /// <summary>
    /// When not configured, the same button sends the user to the cloud configuration instead of
    /// transcribing.
    /// </summary>
    public string CloudButtonText => Cloud == CloudState.Ready
        ? LocalizationService.T("开始转写", "Transcribe")
        : LocalizationService.T("去配置", "Configure now");

    public string CloudHint => Cloud == CloudState.Paused
        ? LocalizationService.T("已开启本地模式，云端重转暂停。", "Local-only mode is on: cloud transcription is paused.")
        : LocalizationService.T("需要联网，音频会上传到你自己的云账号。能区分每一位说话人。",
                                "Needs the network; the audio is uploaded to your own cloud account. Tells each speaker apart.");

    [RelayCommand]
    private async Task StartCloud()
    {
        // A paused cloud does nothing and does not even close the panel, unlike the other paths.
        if (Cloud == CloudState.Paused) return;
        CloseRequested?.Invoke();
        // An unconfigured cloud opens configuration and never asks about overwriting.
        if (Cloud == CloudState.NotConfigured) { _host.ConfigureCloudSpeech(); return; }
        var overwriting = await OverwriteConfirmed();
        if (!overwriting && Confirm is not null) return;
        _host.TranscribeInCloud(overwriting);
    }

    public enum CloudState { Ready, NotConfigured, Paused }

    /// <summary>
    /// Restoring is offered only when the input reports a live-caption backup.
    /// </summary>
    public bool CanRestoreLive => _input.HasLiveBackup;
    public string RestoreText => LocalizationService.T("恢复实时字幕的版本", "Restore the live captions");
    public string RestoreHint => LocalizationService.T(
        "把录音时的实时字幕换回来；现在这份转写会被丢弃，随时可以再转一次。",
        "Brings back the captions made while recording. The current transcript is discarded; it can be made again at any time.");

    [RelayCommand]
    private void RestoreLive()
    {
        // Repeats the availability check, so invoking the command when no backup exists is a
        // no-op.
        if (!CanRestoreLive) return;
        CloseRequested?.Invoke();
        _host.RestoreLiveCaptions();
    }

    /// <summary>手工编辑的转写段落数会随用户继续编辑而增长，每次问都现读最新值。</summary>
    private async Task<bool> OverwriteConfirmed()
    {
        // Zero edits needs no question and counts as confirmed. With edits present and no
        // `Confirm` hook, the result is false.
        var edits = _host.ManualEditCount;
        if (edits == 0) return true;
        return Confirm is not null && await Confirm(
            LocalizationService.T("将丢失手工编辑", "Manual edits will be lost"),
            LocalizationService.T(
                $"此录音有 {edits} 条手工编辑的转写。继续重转将完全覆盖它们，无法撤销。是否继续？",
                $"This recording has {edits} hand-edited transcript lines. Transcribing again replaces them and cannot be undone. Continue?"));
    }

    /// <summary>列出可选的模型：本地模型按内存筛选，Whisper 里把建议的那个排在最前。</summary>
    public static IReadOnlyList<TranscribeChoice> BuildChoices(
        Func<string, bool> onDisk, int memoryGB, bool gpu, Func<string, long> downloadBytes)
    {
        // Builds one offer, taking its display name, trait, download size and on-disk state from
        // the passed-in functions and helpers.
        TranscribeChoices.Offer Offer(string model, bool slow = false) =>
            new(model, WhisperModelManager.DisplayNameOf(model), TraitOf(model), downloadBytes(model), onDisk(model), slow);

        // Local models are kept if already on disk or if they fit the memory size, in this fixed
        // order: 1.7B before 0.6B.
        var local = new[] { LocalModelSpec.Qwen17, LocalModelSpec.Qwen06 }
            .Where(spec => onDisk(spec.Id) || spec.Fits(memoryGB))
            .Select(spec => Offer(spec.Id))
            .ToList();
        // With 16 GB, "small" is suggested and the Whisper list is small, base, medium, large-v3.
        // "tiny" appears only when it is already on disk. With 4 GB, base comes first.
        var suggested = memoryGB >= 8 ? "small" : "base";
        // "large-v3" is flagged as slow only when there is no GPU acceleration.
        var whisper = new[] { suggested }.Concat(new[] { "tiny", "base", "small", "medium", "large-v3" }
                .Where(model => model != suggested))
            .Where(model => model != "tiny" || onDisk(model))
            .Select(model => Offer(model, slow: model == "large-v3" && !gpu))
            .ToList();
        // The suggested model name is passed on so the combined list can treat it as the Whisper
        // recommendation.
        return TranscribeChoices.List(local, whisper, suggested);
    }

    public static IReadOnlyList<TranscribeChoice> ChoicesForThisMachine(string? modelsDirectory = null)
    {
        // With no directory given, presence is checked in the manager's default model directory.
        var directory = modelsDirectory ?? WhisperModelManager.DefaultDirectory;
        // Memory comes from the GC's total available bytes converted to GB. For a model that wants
        // a GPU format and has one, the download size is that format's size; otherwise it is the
        // plain model's size.
        return BuildChoices(
            model => WhisperModelManager.IsPresent(directory, model),
            LocalModelSpec.MemoryGB(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
            GpuAcceleration.Enabled,
            model => WhisperModelManager.WantsGpuFormat(model)
                ? WhisperModelManager.GpuFormatOf(model) is { } gpuFormat
                    ? WhisperModelManager.BytesOf(gpuFormat)
                    : WhisperModelManager.BytesOf(model)
                : WhisperModelManager.BytesOf(model));
    }

    /// <summary>每个模型一句话的特点。</summary>
    public static string TraitOf(string model) => model switch
    {
        "qwen3-asr-1.7b" => LocalizationService.T("中英混说最准", "Most accurate when Chinese and English are mixed"),
        "qwen3-asr-0.6b" => LocalizationService.T("更快，日常够用", "Faster; fine for everyday use"),
        "tiny" => LocalizationService.T("准确度低", "Low accuracy"),
        "base" => LocalizationService.T("最快，准确度一般", "Fastest; moderate accuracy"),
        "small" => LocalizationService.T("支持的语言多，能翻译成英文", "Many languages; can translate into English"),
        "medium" => LocalizationService.T("比 Small 准，慢一些", "More accurate than Small, and slower"),
        "large-v3" => LocalizationService.T("Whisper 里最准，很慢", "The most accurate Whisper; very slow"),
        _ => "",
    };

    /// <summary>把字节数写成 MB / GB（按 1000 进位）。</summary>
    public static string Size(long bytes) => bytes < 1_000_000_000
        ? (bytes / 1_000_000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB"
        : (bytes / 1_000_000_000.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " GB";
}
