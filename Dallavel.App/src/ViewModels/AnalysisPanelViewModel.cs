using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Core.Logic;

namespace Dallavel.App.ViewModels;

/// <summary>
/// What the AI-analysis panel shows: the state of the cloud service, the configured services, the
/// current label and model, and the local model.
/// </summary>
public sealed record AnalysisPanelInput(AiServiceState State, IReadOnlyList<AiServiceChoice> Services,
    string CurrentLabel, string CurrentModel, string LocalModel);

/// <summary>
/// Display names for the AI services.
/// <para>
/// The wording lives in <see cref="AiServiceLabelText"/> in the core, so a non-UI test holds
/// the same words.
/// </para>
/// </summary>
public static class AiServiceNames
{
    /// <summary>Display name for a service label, with no model.</summary>
    public static string Display(string label) => AiServiceLabelText.Display(label, LocalizationService.IsEnglish);

    /// <summary>The label joined with the short model name.</summary>
    public static string WithModel(string label, string model)
        => string.IsNullOrWhiteSpace(model)
            ? Display(label)
            : Display(label) + " · " + AIServiceSwitch.ShortModel(model.Trim());
}

/// <summary>
/// A row of the service menu: its label for the switching callback, its display text, and whether
/// it is the current choice.
/// </summary>
public sealed record AiServiceMenuItem(string Label, string Text, bool IsCurrent);

/// <summary>
/// The AI-analysis panel as data, so its behaviour can be tested without a window.
/// <para>
/// The input is read through a callback when the panel is created and again after a service switch.
/// </para>
/// </summary>
public partial class AnalysisPanelViewModel : ObservableObject
{
    private readonly IAnalysisPanelHost _host;
    private readonly Func<AnalysisPanelInput> _read;
    private readonly Func<string, bool> _activate;
    private readonly Func<Task<bool>>? _probeLocal;
    private AnalysisPanelInput _input;

    public event Action? CloseRequested;

    /// <summary>
    /// The codes offered in the language choice, in the order drawn. "system" follows the system
    /// language. The code is the stored value.
    /// </summary>
    private static readonly string[] LanguageCodes = ["system", "zh", "en"];

    public AnalysisPanelViewModel(IAnalysisPanelHost host, Func<AnalysisPanelInput> read, Func<string, bool> activate,
        Func<Task<bool>>? probeLocal = null)
    {
        _host = host;
        _read = read;
        _activate = activate;
        _probeLocal = probeLocal;
        // The input is read once here and again only after a successful switch. A later change to
        // the settings is not seen while the panel is open.
        _input = read();
        // IndexOf gives -1 for a stored code not in the list, which becomes 0 ("system"). Setting
        // the field rather than the property raises no change, so opening the panel never writes
        // the language back to the host.
        _languageIndex = Math.Max(0, Array.IndexOf(LanguageCodes, host.AnalysisLanguage));
    }

    public string Title => LocalizationService.T("AI 分析", "AI analysis");
    public string CloudTitle => LocalizationService.T("云端分析", "In the cloud");

    public AiServiceState State => _input.State;
    public bool CloudReady => State == AiServiceState.Ready;
    public bool CloudNotConfigured => State == AiServiceState.NotConfigured;
    public bool CloudPaused => State == AiServiceState.Disabled;

    /// <summary>
    /// The configured service with its model, or what is missing.
    /// </summary>
    public string CloudDetail
    {
        get
        {
            var label = _input.CurrentLabel.Length == 0 ? "" : AiServiceNames.Display(_input.CurrentLabel);
            return State switch
            {
                AiServiceState.Ready => AiServiceNames.WithModel(_input.CurrentLabel, _input.CurrentModel),
                AiServiceState.Disabled => label + " · " + LocalizationService.T("已暂停", "Paused"),
                _ => label.Length > 0 && _input.Services.Count > 1
                    ? label + " · " + LocalizationService.T("未配置", "Not configured")
                    : LocalizationService.T("未配置", "Not configured"),
            };
        }
    }

    /// <summary>
    /// Whether the choice opens to a list: more than one service, or at least one while the service
    /// is not missing its setup. Otherwise it is shown as text.
    /// </summary>
    public bool CloudIsMenu => _input.Services.Count > 1 || (State != AiServiceState.NotConfigured && _input.Services.Count >= 1);
    public bool CloudIsText => !CloudIsMenu;

    public IReadOnlyList<AiServiceMenuItem> Services =>
        [.. _input.Services.Select(service => new AiServiceMenuItem(
            service.Label, AiServiceNames.WithModel(service.Label, service.Model), service.IsCurrent))];

    public string SwitchHint =>
        LocalizationService.T("换一个 AI 服务（分析和 AI 对话都用它）", "Change the AI service (used for analysis and AI chat alike)");

    /// <summary>The menu's last row: leave the panel for the dialog with every service in it.</summary>
    public string MoreServicesText => LocalizationService.T("配置更多服务…", "Set up more services…");

    public bool CloudButtonVisible => State != AiServiceState.Disabled;
    public string CloudButtonText => State == AiServiceState.Ready
        ? LocalizationService.T("开始分析", "Analyse")
        : LocalizationService.T("去配置", "Configure now");

    public string CloudHint => State switch
    {
        AiServiceState.Ready => LocalizationService.T("需要联网，转写文字会发给你配置的 AI 服务。", "Needs the network; the transcript text is sent to the AI service you configured."),
        AiServiceState.Disabled => LocalizationService.T("已开启本地模式，云端分析暂停；本机的 Ollama 不受影响，可以从下拉里切过去。", "Local-only mode is on: cloud analysis is paused. Ollama on this PC is not affected; switch to it from the menu."),
        _ => LocalizationService.T("还没有配置 AI 服务。填入你自己的 Key 后就可以写会议纪要。", "No AI service is configured yet. Enter your own key to have meeting notes written."),
    };

    /// <summary>Switches to the service a menu row named, then redraws in place.</summary>
    [RelayCommand]
    private void SwitchService(string label)
    {
        // Choosing the row that is already current does nothing, so it does not re-activate the
        // service or redraw the panel.
        if (string.IsNullOrEmpty(label) || label == _input.CurrentLabel) return;
        // A failed activation leaves the panel showing the previous input.
        if (_activate(label)) Refresh();
    }

    private void Refresh()
    {
        _input = _read();
        // An empty property name tells bindings that every property changed. Almost all of them
        // derive from _input, and Services builds a new list on each read.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void StartCloud()
    {
        // Paused is a no-op, matching the hidden button.
        if (State == AiServiceState.Disabled) return;
        // The panel is asked to close before the host starts analysis or opens configuration.
        CloseRequested?.Invoke();
        // Any state other than Ready, in practice NotConfigured, goes to configuration.
        if (State == AiServiceState.Ready) _host.AnalyzeInCloud();
        else _host.ConfigureAi();
    }

    [RelayCommand]
    private void ConfigureMore()
    {
        CloseRequested?.Invoke();
        _host.ConfigureAi();
    }

    // Local — the on-device Ollama entry.
    public string LocalTitle => LocalizationService.T("本机分析", "On this PC");

    /// <summary>
    /// Tri-state reachability: <c>null</c> = unknown (still probing, or no probe wired), <c>true</c> =
    /// reachable, <c>false</c> = not ready. Set by <see cref="ProbeLocalAsync"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocalDetail), nameof(LocalUnavailable), nameof(LocalButtonVisible), nameof(LocalHint))]
    private bool? _localAvailable;

    /// <summary>
    /// True only when the probe found Ollama unreachable.
    /// </summary>
    public bool LocalUnavailable => LocalAvailable is false;

    public string LocalDetail
    {
        get
        {
            // A blank model name shows just "Ollama".
            var name = string.IsNullOrWhiteSpace(_input.LocalModel) ? "Ollama" : "Ollama · " + _input.LocalModel.Trim();
            return LocalAvailable switch
            {
                true => name + " · ✓ " + LocalizationService.T("已就绪", "ready"),
                false => name + " · " + LocalizationService.T("未就绪", "not ready"),
                _ => name,
            };
        }
    }

    /// <summary>
    /// The button shows while the state is unknown, so it is usable before the probe finishes or
    /// with no probe at all.
    /// </summary>
    public bool LocalButtonVisible => LocalAvailable is not false;
    public string LocalButtonText => LocalizationService.T("开始分析", "Analyse");

    public string LocalHint => LocalAvailable is not false
        ? LocalizationService.T("用这台电脑上的 Ollama 模型，离线完成，内容不离开这台电脑。", "Uses the Ollama model on this PC; offline, nothing leaves this PC.")
        : LocalizationService.T("需要先启动这台电脑上的 Ollama 并下载所选模型。模型在 设置 › 云服务 里选。", "Start Ollama on this PC and download the selected model first. The model is chosen in Settings › Cloud.");

    /// <summary>
    /// Probes whether Ollama is reachable, updating <see cref="LocalAvailable"/>. No probe wired leaves
    /// the state unknown; a probe that throws counts as not ready.
    /// </summary>
    public async Task ProbeLocalAsync()
    {
        // With no probe wired, LocalAvailable stays null, so the button and the offline hint still
        // show.
        if (_probeLocal == null) return;
        // Any exception, cancellation included, counts as not ready. Setting the property also
        // notifies the four dependent properties.
        try { LocalAvailable = await _probeLocal(); }
        catch { LocalAvailable = false; }
    }

    [RelayCommand]
    private void StartLocal()
    {
        CloseRequested?.Invoke();
        _host.AnalyzeLocally();
    }

    // Language of the notes.

    public string LanguageLabel => LocalizationService.T("纪要语言", "Language of the notes");

    /// <summary>The choices, in the order of <see cref="LanguageCodes"/>.</summary>
    public IReadOnlyList<string> LanguageChoices =>
    [
        LocalizationService.T("跟随系统", "Follow system"),
        LocalizationService.T("中文", "Chinese"),
        "English",
    ];

    /// <summary>
    /// This index points into LanguageCodes, so LanguageChoices must keep the same order.
    /// </summary>
    [ObservableProperty]
    private int _languageIndex;

    partial void OnLanguageIndexChanged(int value)
    {
        // Indices outside the list, such as -1 when the selector clears its selection, are
        // ignored, so the host keeps its last language.
        if (value >= 0 && value < LanguageCodes.Length) _host.SetAnalysisLanguage(LanguageCodes[value]);
    }
}
