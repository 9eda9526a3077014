using System.Collections.ObjectModel;
using Dallavel.App.Platform;
using Dallavel.Application;
using Dallavel.Cloud;
using Dallavel.Core.Logic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallavel.App.ViewModels;

/// <summary>Cloud AI connection settings plus connection testing.</summary>
public partial class CloudConfigViewModel : ObservableObject
{
    public IReadOnlyList<string> ProviderNames =>
        ProviderCatalog.Presets.Select(p => AiServiceNames.Display(p.Label)).ToArray();
    public string InUseTitle =>
        LocalizationService.T("当前使用", "In use now");

    public string InUseHint =>
        LocalizationService.T("这里显示的是已保存、正在生效的设置；下面改过的内容保存后才会生效。",
            "This shows the saved settings that are in effect; changes made below take effect when saved.");

    /// <summary>Facts about what the app really does right now (selected provider/format/model/key, what
    /// transcription will use, and whether the model is on disk). Computed, not observed properties,
    /// so the panel can never show a value the rest of the app isn't using.</summary>
    public IReadOnlyList<CloudInUseLine> InUse { get; private set; } = Array.Empty<CloudInUseLine>();

    private void RefreshInUse()
    {
        // This reads the store and the credential store, not the form fields, so it shows what is
        // saved and in effect.
        InUse = CloudInUse.Read(_store.Load(), new AiServiceSwitcher(_store, _credentials).State(),
            _credentials, ModelOnDisk);
        OnPropertyChanged(nameof(InUse));
        OnPropertyChanged(nameof(InUseTitle));
        OnPropertyChanged(nameof(InUseHint));
    }

    /// <summary>Whether a model file is present in the default model directory; used by the
    /// "currently using" panel.</summary>
    public Func<string, bool> ModelOnDisk { get; set; } =
        model => WhisperModelManager.IsPresent(WhisperModelManager.DefaultDirectory, model);

    // Protocol/format choice belongs to the advanced (Custom) path, not the default setup flow.
    public string ProtocolLabel => LocalizationService.T("请求协议", "API protocol");
    public string TestHint => LocalizationService.T(
        "测试连接会先保存当前云服务配置，并发送一个简短测试请求。",
        "Connection testing saves this configuration, then sends a short test request.");

    public IReadOnlyList<string> FormatChoices { get; } =
        new[] { "Chat Completions", "Responses", "Anthropic Messages" };
    public IReadOnlyList<string> AuthChoices { get; } = new[] { "Bearer", "Azure API key", "Anthropic API key" };
    public IReadOnlyList<string> BedrockApiChoices { get; } = new[] { "Converse (runtime)", "Responses (Mantle)" };

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private int _providerIndex;
    [ObservableProperty] private ModelChoice? _modelSuggestion;

    private string _currentLabel = "";
    private Dictionary<string, ProviderProfile> _profiles = new();
    private Dictionary<string, string> _keys = new();
    partial void OnProviderIndexChanged(int value)
    {
        if (_loading || value < 0 || value >= ProviderCatalog.Presets.Count) return;
        // This runs while _currentLabel still names the outgoing service, so its edits are kept
        // under that label before switching.
        RememberProfile();
        var preset = ProviderCatalog.Presets[value];
        _currentLabel = preset.Label;
        KindIndex = (int)preset.Kind;
        // A service not yet visited starts from its preset defaults.
        var profile = _profiles.GetValueOrDefault(preset.Label) ?? new()
        {
            BaseUrl = preset.BaseUrl,
            Model = preset.Model,
            Format = preset.Format,
            AuthStyle = preset.AuthStyle,
            ApiVersion = preset.ApiVersion
        };
        OpenAiBaseUrl = profile.BaseUrl;
        OpenAiModel = profile.Model;
        // The OpenAI fields are always replaced; the Bedrock and Ollama fields change only for
        // their own kind.
        if (preset.Kind == ProviderKind.Bedrock) BedrockModel = profile.Model;
        if (preset.Kind == ProviderKind.Ollama)
        {
            OllamaEndpoint = profile.BaseUrl;
            OllamaModel = profile.Model;
        }
        Format = profile.Format;
        AuthStyle = profile.AuthStyle;
        ApiVersion = profile.ApiVersion;
        // This restores a key typed earlier this session for this service; otherwise the box is
        // blank.
        OpenAiKeyInput = _keys.GetValueOrDefault(preset.Label, "");
        RefreshChoices();
        RefreshSavedKeys();
        StatusText = LocalizationService.T("选择完成，保存后生效", "Selected. It takes effect when you save.");
    }
    partial void OnModelSuggestionChanged(ModelChoice? value)
    {
        // RefreshChoices sets this to null before rebuilding the list. Returning here keeps the
        // model text from being cleared.
        if (value is null) return;
        if (KindIndex == (int)ProviderKind.Bedrock) BedrockModel = value.Id;
        else if (KindIndex == (int)ProviderKind.Ollama) OllamaModel = value.Id;
        else OpenAiModel = value.Id;
    }

    /// <summary>Compatibility protocol choice; "Chat Completions" is the OpenAI-compatible default.
    /// The combo box index follows this value.</summary>
    [ObservableProperty] private string _format = "openai";

    private static readonly string[] Formats = { "openai", "responses", "anthropic" };

    /// <summary>Bound to the Format combo box. Ignored while a (possibly saved) selection is loaded.</summary>
    [ObservableProperty] private int _formatIndex;

    /// <summary>
    /// An unknown format string gives IndexOf -1, which shows index 0, while the Format string
    /// itself is kept. For example, "foo" displays as "Chat Completions".
    /// </summary>
    partial void OnFormatChanged(string value) => FormatIndex = Math.Max(0, Array.IndexOf(Formats, value));

    partial void OnFormatIndexChanged(int value)
    {
        // During Load the index change caused by setting Format must not write a default back over
        // it. The range 0..2 matches Formats.
        if (value is >= 0 and < 3 && !_loading) Format = Formats[value];
    }

    /// <summary>Auth header style; same projection as Format.</summary>
    private static readonly string[] AuthStyles = { "bearer", "azure", "anthropic" };

    [ObservableProperty] private string _authStyle = "bearer";
    [ObservableProperty] private string _apiVersion = "";

    [ObservableProperty] private int _authStyleIndex;

    partial void OnAuthStyleChanged(string value) => AuthStyleIndex = Math.Max(0, Array.IndexOf(AuthStyles, value));

    partial void OnAuthStyleIndexChanged(int value)
    {
        // Same guard and range as FormatIndex, for AuthStyles.
        if (value is >= 0 and < 3 && !_loading) AuthStyle = AuthStyles[value];
    }

    /// <summary>Bedrock credential form: an API key, or an IAM pair. Visibility is
    /// bound to the selected style.</summary>
    [ObservableProperty] private int _bedrockAuthIndex;   // 0 = API key, 1 = IAM
    [ObservableProperty] private int _bedrockApiIndex;

    // The two credential fields compose into the single account:secret string the store takes.
    [ObservableProperty] private string _bedrockAccessKeyInput = "", _bedrockSecretKeyInput = "";

    /// <summary>The placeholder shown in place of a saved key. Secrets aren't readable back,
    /// so this says "a key is saved" — never the key itself.</summary>
    public const string SavedKeyMask = "••••••••••••";

    // Whether a key is already saved in this account. Tracked, rather than read off the textbox,
    // so opening the panel doesn't look as if no key is there.
    private bool _bedrockKeySaved, _bedrockIamSaved, _openAiKeySaved,
        _awsAccessKeySaved, _awsSecretKeySaved, _awsSessionTokenSaved;

    public string BedrockKeyHint => KeyHint(_bedrockKeySaved);
    public string BedrockIamHint => KeyHint(_bedrockIamSaved);
    public string OpenAiKeyHint => KeyHint(_openAiKeySaved);
    public string AwsAccessKeyHint => KeyHint(_awsAccessKeySaved);
    public string AwsSecretKeyHint => KeyHint(_awsSecretKeySaved);
    public string AwsSessionTokenHint => KeyHint(_awsSessionTokenSaved, optional: true);

    private static string KeyHint(bool saved, bool optional = false) => saved
        ? SavedKeyMask
        : (optional
            ? LocalizationService.T("未设置（可选）", "Not set (optional)")
            : LocalizationService.T("未设置", "Not set"));

    private void RefreshSavedKeys()
    {
        // One place that asks the store, so "is a key saved" always means the same thing in
        // every panel. A credential store that can't be read is treated as "not set".
        string Read(string name)
        {
            // Any read failure counts as "not set", so the hints never throw.
            try { return _credentials.Get(name); }
            catch { return ""; }
        }

        var cloud = _store.Load().Cloud;

        var bedrock = Read("aiAPIKey::AWS Bedrock");
        _bedrockKeySaved = bedrock.Length > 0;
        // An IAM-style account is stored as "account:secret" under the same name, so the style
        // has to match — a "key" written in either place must not light up the other tab.
        _bedrockIamSaved = cloud.BedrockAuthStyle == "iam" && bedrock.IndexOf(':') > 0;

        // Per-service key first; the pre-per-service shared entry as a last resort. Either way
        // it answers "would this service authenticate" — where the key actually came from rarely matters.
        _openAiKeySaved = Read($"aiAPIKey::{_currentLabel}").Length > 0
            || (cloud.ProviderLabel.Length == 0 && Read("aiAPIKey::OpenAI Compatible").Length > 0);

        _awsAccessKeySaved = Read("awsAccessKey").Length > 0;
        _awsSecretKeySaved = Read("awsSecretKey").Length > 0;
        _awsSessionTokenSaved = Read("awsSessionToken").Length > 0;

        foreach (var name in new[] { nameof(BedrockKeyHint), nameof(BedrockIamHint), nameof(OpenAiKeyHint),
                                     nameof(AwsAccessKeyHint), nameof(AwsSecretKeyHint), nameof(AwsSessionTokenHint) })
            OnPropertyChanged(name);
    }

    [ObservableProperty] private string _awsRegion = "us-east-1";
    [ObservableProperty] private string _awsBucket = "";
    [ObservableProperty] private string _awsAccessKeyInput = "";
    [ObservableProperty] private string _awsSecretKeyInput = "";
    [ObservableProperty] private string _awsSessionTokenInput = "";
    [ObservableProperty] private bool _diarization = true;

    [ObservableProperty] private int _kindIndex;          // 0 disabled, 1 Bedrock, 2 Custom, 3 Ollama
    [ObservableProperty] private string _bedrockRegion = "us-east-1";
    [ObservableProperty] private string _bedrockModel = "";
    [ObservableProperty] private string _bedrockKeyInput = "";

    [ObservableProperty] private string _openAiBaseUrl = "";
    [ObservableProperty] private string _openAiModel = "";
    [ObservableProperty] private string _openAiKeyInput = "";

    [ObservableProperty] private string _ollamaEndpoint = "";
    [ObservableProperty] private string _ollamaModel = "";

    partial void OnKindIndexChanged(int value) => OnPropertyChanged(nameof(IsCompatible));
    partial void OnBedrockModelChanged(string value) => SelectCurrentModel();
    partial void OnOpenAiModelChanged(string value) => SelectCurrentModel();
    partial void OnOllamaModelChanged(string value) => SelectCurrentModel();

    public bool IsCompatible => KindIndex == (int)ProviderKind.Compatible;

    private string CurrentModel => KindIndex == (int)ProviderKind.Bedrock ? BedrockModel
        : KindIndex == (int)ProviderKind.Ollama ? OllamaModel : OpenAiModel;

    /// <summary>The current model with its label; custom or stale IDs simply remain editable text.</summary>
    private void SelectCurrentModel()
    {
        var id = CurrentModel.Trim();
        // A case-insensitive match picks the catalog entry. No match leaves the suggestion null
        // and the typed ID as is.
        ModelSuggestion = id.Length == 0
            ? null
            : ModelChoices.FirstOrDefault(choice => string.Equals(choice.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestConnectionCommand)), NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _testing;
    [ObservableProperty] private string _statusText = "";

    private readonly SettingsStore _store;
    private readonly CloudConfigService _cloud;
    private readonly ICredentialStore _credentials;
    private readonly ModelCatalogService _catalog;
    public ObservableCollection<ModelChoice> ModelChoices { get; } = new();
    private bool _loading;

    private bool CanConfigure => !Testing;

    public CloudConfigViewModel(SettingsStore store, CloudConfigService cloud, ICredentialStore? credentials = null)
    {
        _store = store;
        _cloud = cloud;
        _credentials = credentials ?? CredentialStore.Default;
        _catalog = new(new(() => _store.Load().LocalOnlyMode));
        // The catalog may raise Changed off the UI thread, so the rebuild of the bound collection
        // is posted to the dispatcher.
        _catalog.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshChoices);
        // _loading is raised before the name list changes, so any ProviderIndex change the combo
        // box makes meanwhile is ignored by OnProviderIndexChanged. Load then clears the flag.
        // Unsaved edits are discarded on a language switch.
        LocalizationService.LanguageChanged += () => { _loading = true; OnPropertyChanged(nameof(ProviderNames)); Load(); };
        Load();
    }

    /// <summary>Reloads from the store: discards unsaved edits and clears the inputs
    /// (secrets are written-only — never read back into the UI).</summary>
    public void Load()
    {
        var settings = _store.Load();
        var cloud = settings.Cloud;
        AwsRegion = settings.AwsTranscribeRegion;
        AwsBucket = settings.AwsTranscribeBucket;
        Diarization = settings.Diarization;
        AwsAccessKeyInput = AwsSecretKeyInput = AwsSessionTokenInput = "";

        // Fields set above this line have no index projections, so they need no guard.
        _loading = true; // populate fields without triggering the Format/AuthStyle projections
        KindIndex = (int)cloud.Kind;
        BedrockRegion = cloud.BedrockRegion;
        BedrockModel = cloud.BedrockModel;
        BedrockAuthIndex = cloud.BedrockAuthStyle == "iam" ? 1 : 0;
        BedrockApiIndex = cloud.BedrockApi == "responses" ? 1 : 0;
        BedrockAccessKeyInput = BedrockSecretKeyInput = "";
        OpenAiBaseUrl = cloud.OpenAiBaseUrl;
        OpenAiModel = cloud.OpenAiModel;
        OllamaEndpoint = cloud.OllamaEndpoint;
        OllamaModel = cloud.OllamaModel;
        OpenAiKeyInput = BedrockKeyInput = "";
        // This is a copy, so profile edits don't touch the dictionary in the loaded settings until
        // a save.
        _profiles = new Dictionary<string, ProviderProfile>(cloud.Profiles);
        _keys.Clear();
        _currentLabel = cloud.ProviderLabel.Length == 0
            ? cloud.Kind == ProviderKind.Bedrock ? "AWS Bedrock"
                : cloud.Kind == ProviderKind.Ollama ? "Ollama (本地)"
                : cloud.Kind == ProviderKind.Compatible ? "自定义" : "未启用"
            : cloud.ProviderLabel;
        // This runs while _loading is set, so OnProviderIndexChanged doesn't overwrite the fields
        // just loaded. An unmatched label gives IndexOf -1, and the index becomes 0.
        ProviderIndex = Math.Max(0, ProviderCatalog.Presets.Select(p => p.Label).ToList().IndexOf(_currentLabel));
        Format = cloud.Format;
        AuthStyle = cloud.AuthStyle;
        ApiVersion = cloud.ApiVersion;
        _loading = false;

        RefreshChoices();
        RefreshSavedKeys();
        StatusText = Describe(_cloud.StatusOf(cloud));
        RefreshInUse();
    }

    /// <summary>Saves the configuration without testing it.</summary>
    [RelayCommand(CanExecute = nameof(CanConfigure))] private void Save() => TrySave();

    /// <summary>Saves without surfacing Windows protected-store errors as UI crashes. When this panel
    /// is embedded in Settings, the caller supplies an atomic settings transaction covering other fields.</summary>
    public bool TrySave(AppSettings? settings = null, Action<AppSettings>? persist = null)
    {
        // TestConnection sets Testing and then calls SaveCore directly. Going through here would
        // make it refuse.
        if (Testing) return false; // a test has this form frozen
        try { SaveCore(settings, persist); return true; }
        catch (Exception ex) { StatusText = SaveError(ex); return false; }
    }

    private static string SaveError(Exception ex) =>
        LocalizationService.T("保存失败：", "Save failed: ") + (ex is System.ComponentModel.Win32Exception win
            ? LocalizationService.T($"Windows 凭据管理器错误 {win.NativeErrorCode}。请重试，密钥输入已保留。",
                $"Windows Credential Manager error {win.NativeErrorCode}. Please retry; the key input is retained.")
            : ex.Message);

    private void SaveCore(AppSettings? settings = null, Action<AppSettings>? persist = null)
    {
        // The credential is composed from two boxes the first time, so validate them here and
        // nowhere else — Save, Test and the Settings save all call this.
        if (KindIndex == (int)ProviderKind.Bedrock && (string.IsNullOrWhiteSpace(BedrockModel) ||
                !System.Text.RegularExpressions.Regex.IsMatch(BedrockRegion.Trim(), @"^[a-z]{2}(?:-[a-z]+)+-\d+$")))
            throw new ArgumentException(LocalizationService.T(
                "请填写有效的 Bedrock 区域和模型 ID。", "Enter a valid Bedrock region and model ID."));

        // A protocol URL may carry an API secret in userinfo or leak it via a query/fragment. Require
        // HTTPS, except the literal localhost exemption for local services.
        if (KindIndex is (int)ProviderKind.Compatible or (int)ProviderKind.Ollama)
        {
            var raw = KindIndex == (int)ProviderKind.Compatible ? OpenAiBaseUrl : OllamaEndpoint;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var endpoint) ||
                endpoint.UserInfo.Length > 0 || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0 ||
                (endpoint.Scheme != "https" && !(endpoint.Scheme == "http" && endpoint.IsLoopback)))
                throw new ArgumentException(LocalizationService.T(
                    "服务地址应使用 HTTPS；本机服务可使用 localhost HTTP。",
                    "Use HTTPS for remote services, or localhost HTTP for local services."));
            if (string.IsNullOrWhiteSpace(KindIndex == (int)ProviderKind.Compatible ? OpenAiModel : OllamaModel))
                throw new ArgumentException(LocalizationService.T("请填写模型 ID。", "Enter a model ID."));
        }

        // This is checked whatever the kind, so a half-filled IAM pair blocks saving even when
        // Bedrock isn't selected.
        if (BedrockAuthIndex == 1 && (BedrockAccessKeyInput.Length > 0 || BedrockSecretKeyInput.Length > 0))
        {
            if (string.IsNullOrWhiteSpace(BedrockAccessKeyInput) || string.IsNullOrWhiteSpace(BedrockSecretKeyInput))
                throw new ArgumentException(LocalizationService.T(
                    "IAM 的 Access Key 和 Secret Key 必须一起填写。", "Enter both IAM Access Key and Secret Key."));
            // An IAM pair is sent through the same BedrockKeyInput as an API key, as
            // "access:secret". RefreshSavedKeys recognises it by a ':' after the first character.
            // When both IAM boxes are empty, nothing is composed and the saved pair stays.
            BedrockKeyInput = $"{BedrockAccessKeyInput.Trim()}:{BedrockSecretKeyInput.Trim()}";
        }

        // This must run before the settings are built: it stores the current service's edited
        // fields in _profiles and any typed key in _keys, which are then copied into
        // cloud.Profiles and creds.
        RememberProfile();
        settings ??= _store.Load();
        settings.AwsTranscribeRegion = AwsRegion.Trim();
        settings.AwsTranscribeBucket = AwsBucket.Trim();
        settings.Diarization = Diarization;
        var creds = new Dictionary<string, string>();
        // Blank AWS boxes add nothing, so saved keys under those names are left untouched.
        if (AwsAccessKeyInput.Trim().Length > 0) creds["awsAccessKey"] = AwsAccessKeyInput.Trim();
        if (AwsSecretKeyInput.Trim().Length > 0) creds["awsSecretKey"] = AwsSecretKeyInput.Trim();
        if (AwsSessionTokenInput.Trim().Length > 0) creds["awsSessionToken"] = AwsSessionTokenInput.Trim();

        var cloud = settings.Cloud;
        cloud.Kind = (ProviderKind)KindIndex;
        cloud.BedrockRegion = BedrockRegion.Trim();
        cloud.BedrockModel = BedrockModel.Trim();
        cloud.BedrockAuthStyle = BedrockAuthIndex == 1 ? "iam" : "bearer";
        cloud.BedrockApi = BedrockApiIndex == 1 ? "responses" : "converse";
        cloud.OpenAiBaseUrl = OpenAiBaseUrl.Trim();
        cloud.OpenAiModel = OpenAiModel.Trim();
        cloud.OllamaEndpoint = OllamaEndpoint.Trim();
        cloud.OllamaModel = OllamaModel.Trim();
        cloud.LastStatus = ProviderStatus.Saved;
        // With no saved service label and no per-service key, a key found under the shared "OpenAI
        // Compatible" name is copied to this service's name. It is queued before the _keys loop
        // below, so a key typed this session overrides it.
        if (cloud.ProviderLabel.Length == 0 && cloud.Kind == ProviderKind.Compatible
            && _credentials.Get($"aiAPIKey::{_currentLabel}").Length == 0)
        {
            var legacy = _credentials.Get("aiAPIKey::OpenAI Compatible");
            if (legacy.Length > 0) creds[$"aiAPIKey::{_currentLabel}"] = legacy;
        }
        cloud.ProviderLabel = _currentLabel;
        cloud.Profiles = new(_profiles);
        cloud.Format = Format;
        cloud.AuthStyle = AuthStyle;
        cloud.ApiVersion = ApiVersion;
        if (BedrockKeyInput.Trim().Length > 0)
            creds["aiAPIKey::AWS Bedrock"] = BedrockKeyInput.Trim();
        foreach (var (label, key) in _keys) creds[$"aiAPIKey::{label}"] = key;

        // A multi-box first-time credential commits as a small transaction. If writing a later
        // value (or the settings save) fails, restore exactly what was present before this save.
        var originals = creds.Keys.ToDictionary(name => name, _credentials.Get);
        var written = new List<string>();
        try
        {
            // The name is recorded before Set runs, so a Set that throws is also rolled back.
            foreach (var (name, value) in creds) { written.Add(name); _credentials.Set(name, value); }
            if (persist is null) _store.Save(settings);
            else persist(settings);
        }
        catch
        {
            var restored = true;
            // Undo runs in reverse write order. Every name is attempted even after one restore
            // fails. If any restore fails, the original error is replaced by an IOException
            // telling the user to re-enter those keys. Otherwise the original exception is
            // rethrown unchanged.
            foreach (var name in written.AsEnumerable().Reverse())
            {
                try { if (originals[name].Length == 0) _credentials.Delete(name); else _credentials.Set(name, originals[name]); }
                catch { restored = false; }
            }
            if (!restored)
                throw new IOException(LocalizationService.T(
                    "保存失败，部分凭据未能恢复。请重新填写相应密钥；输入内容已保留。",
                    "Save failed and some credentials could not be restored. Re-enter those credentials; input is retained."));
            throw;
        }
        // Per-service keys and every input box are cleared only after both the credentials and the
        // settings are committed. A failed save leaves the typed keys in place for a retry.
        _keys.Clear();

        AwsAccessKeyInput = AwsSecretKeyInput = AwsSessionTokenInput = "";
        BedrockAccessKeyInput = BedrockSecretKeyInput = BedrockKeyInput = "";
        OpenAiKeyInput = "";
        RefreshSavedKeys();
        StatusText = Describe(_cloud.StatusOf(cloud));
        RefreshInUse();
    }

    [RelayCommand] private async Task RefreshModels()
    {
        try
        {
            await _catalog.RefreshAsync();
            RefreshChoices();
            StatusText = LocalizationService.T("模型清单已更新", "Model list updated");
        }
        catch (Exception ex)
        {
            // A fetch failure is shown as status text; the existing choices stay.
            StatusText = LocalizationService.T("模型清单：", "Model list: ") + ex.Message;
        }
    }
    public Task RefreshModelsIfStale() => _catalog.RefreshIfStale();

    // The provider/proxy is the key namespace used by the catalog and by the active status summary.
    private void RefreshChoices()
    {
        // Old choices localize immediately, but never remain selectable beside this
        // provider's different model namespace. Reselection happens after the fetch.
        ModelSuggestion = null;
        ModelChoices.Clear();
        foreach (var choice in _catalog.Choices(_currentLabel))
            ModelChoices.Add(LocalizationService.IsEnglish
                ? choice with { Label = ModelLabel.English(choice.Label) } : choice);
        SelectCurrentModel();
    }

    private void RememberProfile()
    {
        if (_currentLabel.Length == 0) return;
        // Bedrock has no base URL field, so its profile keeps whatever OpenAiBaseUrl holds.
        _profiles[_currentLabel] = new()
        {
            BaseUrl = KindIndex == (int)ProviderKind.Ollama ? OllamaEndpoint : OpenAiBaseUrl,
            Model = KindIndex == (int)ProviderKind.Bedrock ? BedrockModel
                : KindIndex == (int)ProviderKind.Ollama ? OllamaModel : OpenAiModel,
            Format = Format,
            AuthStyle = AuthStyle,
            ApiVersion = ApiVersion
        };
        // A blank box doesn't erase a key typed earlier for this service.
        if (OpenAiKeyInput.Trim().Length > 0) _keys[_currentLabel] = OpenAiKeyInput.Trim();
    }

    /// <summary>Tests the connection. The form freezes while testing; the
    /// result status is persisted because it changes the recording-card summary.</summary>
    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private async Task TestConnection()
    {
        // This stops a second start in the window before CanExecute is re-evaluated.
        if (Testing) return;
        Testing = true;
        try
        {
            // invalid/incomplete configuration never reaches the network
            try { SaveCore(); }
            catch (Exception saveEx) { StatusText = SaveError(saveEx); return; }
            StatusText = LocalizationService.T("测试中…", "Testing…");
            var (isConnected, message) = await _cloud.TestConnectionAsync();
            // Settings are reloaded after the save above, so only LastStatus changes on top of
            // what was just written.
            var settings = _store.Load();
            settings.Cloud.LastStatus = isConnected ? ProviderStatus.Connected : ProviderStatus.Failed;
            _store.Save(settings);
            StatusText = message;
            RefreshInUse();
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.T("测试失败：", "Connection test failed: ") + ex.Message;
        }
        finally
        {
            Testing = false;
        }
    }

    /// <summary>
    /// An unlisted status shows an empty line.
    /// </summary>
    private static string Describe(ProviderStatus status) => status switch
    {
        ProviderStatus.NotConfigured => LocalizationService.T("未配置", "Not configured"),
        ProviderStatus.Saved => LocalizationService.T("已保存，未测试", "Saved, not tested"),
        ProviderStatus.Connected => LocalizationService.T("测试成功 ✓", "Connection succeeded"),
        ProviderStatus.Failed => LocalizationService.T("上次测试失败", "Last test failed"),
        // Conflicts with local-only mode, so it names what to change.
        ProviderStatus.BlockedByLocalOnly => LocalizationService.T(
            "本地模式中暂停（设置→隐私）", "Paused in local-only mode (Settings → Privacy)"),
        _ => "",
    };
}
