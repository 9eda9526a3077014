/*
 * Reads the cloud provider settings, names the active AI service with its model and address, lists
 * which catalog presets can be offered for switching, and rates whether the active service is
 * ready to use. Activate saves the outgoing service's connection into Profiles under its label. It
 * then fills the flat per-kind fields from the chosen preset merged with what was remembered for
 * it, saves, and raises Changed. Every public call reloads settings from the store, so nothing is
 * cached between calls. API keys are looked up under "aiAPIKey::" plus the label, and a failing
 * lookup counts as no key.
 */
using System.Linq;
using Dallavel.Core.Logic;

namespace Dallavel.Application;

public sealed class AiServiceSwitcher
{
    public const string Disabled = "未启用";

    private readonly SettingsStore _store;
    private readonly Dallavel.Cloud.ICredentialStore _credentials;

    public event System.Action? Changed;

    public AiServiceSwitcher(SettingsStore store, Dallavel.Cloud.ICredentialStore? credentials = null)
    {
        _store = store;
        // Without an injected store the default credential store is used, so tests can supply
        // their own.
        _credentials = credentials ?? Dallavel.Cloud.CredentialStore.Default;
    }

    public static string CurrentLabel(CloudProviderConfig cfg)
    {
        // None has no label; a stored label wins unless it is empty or the Disabled marker, so an
        // unlabelled OpenAICompat config falls through to the custom name.
        if (cfg.Kind == ProviderKind.None) return "";
        if (cfg.ProviderLabel.Length > 0 && cfg.ProviderLabel != Disabled) return cfg.ProviderLabel;
        return cfg.Kind switch
        {
            ProviderKind.Bedrock => "AWS Bedrock",
            ProviderKind.Ollama => "Ollama (本地)",
            _ => "自定义",
        };
    }

    public static string CurrentModel(CloudProviderConfig cfg) => cfg.Kind switch
    {
        ProviderKind.Bedrock => cfg.BedrockModel,
        ProviderKind.Ollama => cfg.OllamaModel,
        ProviderKind.OpenAICompat => cfg.OpenAiModel,
        _ => "",
    };

    private static string CurrentAddress(CloudProviderConfig cfg) => cfg.Kind switch
    {
        ProviderKind.Bedrock => BedrockAddress(cfg),
        ProviderKind.Ollama => cfg.OllamaEndpoint,
        ProviderKind.OpenAICompat => cfg.OpenAiBaseUrl,
        _ => "",
    };

    private static string BedrockAddress(CloudProviderConfig cfg)
        => $"https://bedrock-runtime.{cfg.BedrockRegion}.amazonaws.com";

    private static AIServiceSettings Current(CloudProviderConfig cfg)
        => new(CurrentLabel(cfg), CurrentAddress(cfg), CurrentModel(cfg),
               cfg.Format, cfg.AuthStyle, cfg.ApiVersion);

    /// <summary>
    /// For Bedrock the preset's own BaseUrl is replaced by the region-derived address.
    /// </summary>
    private static AIServicePreset Shipped(ProviderPreset preset, CloudProviderConfig cfg)
        => new(preset.Label,
               preset.Kind == ProviderKind.Bedrock ? BedrockAddress(cfg) : preset.BaseUrl,
               preset.Model, preset.Format, preset.AuthStyle, preset.ApiVersion);

    private static AIServiceSwitch.Saved Remembered(CloudProviderConfig cfg, string label)
    {
        // A label with no saved profile yields all-null values.
        if (!cfg.Profiles.TryGetValue(label, out var profile))
            return new AIServiceSwitch.Saved(null, null, null);
        return new AIServiceSwitch.Saved(profile.BaseUrl, profile.Model, profile.ApiVersion);
    }

    private static bool IsLocal(ProviderPreset preset, AIServiceSwitch.Saved saved)
    {
        if (preset.Kind == ProviderKind.Ollama) return true;
        // A blank remembered address falls back to the preset's, so an unsaved preset is judged by
        // its shipped URL.
        var address = string.IsNullOrWhiteSpace(saved.BaseUrl) ? preset.BaseUrl : saved.BaseUrl;
        return PrivacyPolicy.IsLocalEndpoint(address);
    }

    private bool HasKey(string label)
    {
        try
        {
            // Any exception from the credential store is treated as a missing key rather than
            // propagated.
            return _credentials.Get("aiAPIKey::" + label).Length > 0;
        }
        catch (System.Exception) { return false; }
    }

    public System.Collections.Generic.IReadOnlyList<AiServiceChoice> Usable()
    {
        var cfg = _store.Load().Cloud;
        var current = CurrentLabel(cfg);
        var choices = new System.Collections.Generic.List<AiServiceChoice>();

        foreach (var preset in ProviderCatalog.Presets.Where(p => p.Kind != ProviderKind.None))
        {
            var saved = Remembered(cfg, preset.Label);
            var local = IsLocal(preset, saved);
            // The active service is listed, marked current with its live model, without passing
            // through CanOffer.
            if (preset.Label == current)
            {
                choices.Add(new AiServiceChoice(preset.Label, CurrentModel(cfg), true, local));
                continue;
            }
            // A key is only looked up for non-local presets; local ones are offered without one.
            if (!AIServiceSwitch.CanOffer(Shipped(preset, cfg), !local && HasKey(preset.Label), local, saved))
                continue;
            // A remembered model wins over the preset's unless it is blank.
            var model = string.IsNullOrWhiteSpace(saved.Model) ? preset.Model : saved.Model;
            choices.Add(new AiServiceChoice(preset.Label, model, false, local));
        }
        return choices;
    }

    public AiServiceState State()
    {
        var settings = _store.Load();
        var cfg = settings.Cloud;
        if (cfg.Kind == ProviderKind.None) return AiServiceState.NotConfigured;
        var address = CurrentAddress(cfg);
        // Bedrock is never treated as local here, so it always needs a key.
        var local = cfg.Kind == ProviderKind.Ollama
                    || (cfg.Kind == ProviderKind.OpenAICompat && PrivacyPolicy.IsLocalEndpoint(address));
        var hasCredentials = cfg.Kind switch
        {
            ProviderKind.Bedrock => HasKey("AWS Bedrock"),
            ProviderKind.OpenAICompat => HasKey(CurrentLabel(cfg))
                || (cfg.ProviderLabel.Length == 0 && HasSecret("aiAPIKey::OpenAI Compatible")),
            _ => false,
        };
        // Blank address or model, or a remote service with no credential, counts as not
        // configured.
        if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(CurrentModel(cfg))
            || (!local && !hasCredentials))
            return AiServiceState.NotConfigured;
        // Local-only mode pauses a remote service but still treats it as configured.
        if (settings.LocalOnlyMode && !local) return AiServiceState.Paused;
        return AiServiceState.Ready;
    }

    private bool HasSecret(string name)
    {
        try { return _credentials.Get(name).Length > 0; }
        catch (System.Exception) { return false; }
    }

    public bool Activate(string label)
    {
        var preset = ProviderCatalog.Presets.FirstOrDefault(p => p.Label == label && p.Kind != ProviderKind.None);
        if (preset is null) return false;
        var settings = _store.Load();
        var cfg = settings.Cloud;
        var leaving = Current(cfg);
        if (leaving.Provider.Length > 0)
            cfg.Profiles[leaving.Provider] = new ProviderProfile
            {
                BaseUrl = cfg.Kind == ProviderKind.Ollama ? cfg.OllamaEndpoint : cfg.OpenAiBaseUrl,
                Model = leaving.Model,
                Format = cfg.Format,
                AuthStyle = cfg.AuthStyle,
                ApiVersion = cfg.ApiVersion,
            };
        // This read comes after the outgoing profile is written, so re-activating the current
        // label sees what was just saved.
        cfg.Profiles.TryGetValue(preset.Label, out var remembered);
        var target = AIServiceSwitch.Settings(Shipped(preset, cfg), Remembered(cfg, preset.Label), leaving);
        cfg.Kind = preset.Kind;
        cfg.ProviderLabel = preset.Label;
        // Re-activating the same label keeps Format and AuthStyle untouched; otherwise the
        // remembered profile's values win, then the preset's.
        var unchanged = preset.Label == leaving.Provider;
        cfg.Format = unchanged ? cfg.Format : remembered?.Format ?? preset.Format;
        cfg.AuthStyle = unchanged ? cfg.AuthStyle : remembered?.AuthStyle ?? preset.AuthStyle;
        cfg.ApiVersion = target.ApiVersion;
        switch (preset.Kind)
        {
            case ProviderKind.Bedrock:
                cfg.BedrockModel = target.Model;
                break;
            case ProviderKind.Ollama:
                cfg.OllamaEndpoint = target.BaseUrl;
                cfg.OllamaModel = target.Model;
                break;
            default:
                cfg.OpenAiBaseUrl = target.BaseUrl;
                cfg.OpenAiModel = target.Model;
                break;
        }
        // The status is reset only on a real switch, so re-activating keeps the last test result.
        if (!unchanged) cfg.LastStatus = ProviderStatus.SavedUntested;
        // Settings are saved before Changed fires so listeners that reload see the new service.
        _store.Save(settings);
        Changed?.Invoke();
        return true;
    }
}
