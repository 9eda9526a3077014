using System;
using System.Text.Json;

namespace Dallavel.Core.Logic;

/// One entry of the provider list shown in settings: what the provider is, its endpoint, a default
/// model, and how requests to it must be shaped.
public sealed record AIServicePreset(string Label, string BaseUrl, string Model, string Format, string AuthStyle, string ApiVersion);

/// The endpoint a request actually goes to.
public sealed record AIServiceSettings(
    string Provider,
    string BaseUrl,
    string Model,
    string Format,
    string AuthStyle,
    string ApiVersion);

/// Switching the service behind AI summary in settings, without losing anything the user
/// typed under another provider. Picking a preset fills its defaults, and what the user typed after
/// that (base URL, model, version) is the settling of those fields, not a separate provider.
public static class AIServiceSwitch
{
    /// <summary>
    /// Blank or whitespace counts as not typed, so the ?? chains fall through to the next source.
    /// </summary>
    private static string? Filled(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// The service settings after the user picks a preset. Everything they last typed under that
    /// provider comes back: the per-provider memory holds base URL and model, and while the preset is
    /// the one already filled the live fields count too, because they persist only on save.
    public static AIServiceSettings Settings(AIServicePreset preset, Saved saved, AIServiceSettings current)
    {
        bool sameProvider = preset.Label == current.Provider;
        string label = preset.Label;
        // The last fallback keeps the current base URL, so the result can still be blank when
        // nothing anywhere is filled.
        string baseUrl = (sameProvider ? Filled(current.BaseUrl) : null)
            ?? Filled(saved.BaseUrl) ?? Filled(preset.BaseUrl) ?? current.BaseUrl;
        // For the model the remembered value beats the live field, even when re-picking the
        // provider already filled; for the base URL the order is the other way round.
        string model = Filled(saved.Model)
            ?? (sameProvider ? Filled(current.Model) : null) ?? Filled(preset.Model) ?? current.Model;
        // Format and auth style always follow the preset; they are never remembered or typed.
        string format = preset.Format;
        string authStyle = preset.AuthStyle;
        // A saved version is taken even when blank; the preset's version applies only when nothing
        // was saved (null), unlike base URL and model, which skip blanks.
        string apiVersion = (sameProvider ? Filled(current.ApiVersion) : null)
            ?? saved.ApiVersion ?? preset.ApiVersion;
        return new AIServiceSettings(label, baseUrl, model, format, authStyle, apiVersion);
    }

    /// What leaving a provider should remember so coming back doesn't reset it. Without a provider or
    /// a base URL nothing is remembered at all.
    public static (string BaseUrl, string? ApiVersion)? ToRemember(AIServiceSettings current) =>
        current.Provider.Length == 0 || string.IsNullOrWhiteSpace(current.BaseUrl)
            ? null
            : (current.BaseUrl, current.ApiVersion);

    /// Whether summarising can be offered at all: a local model needs the address typed (or a model name
    /// remembered), a cloud preset needs a key, and one without a real endpoint of its own a typed one too.
    public static bool CanOffer(AIServicePreset preset, bool hasKey, bool isLocal, Saved saved) =>
        isLocal
            ? Filled(saved.Model) is not null || Filled(saved.BaseUrl) is not null
            : preset.BaseUrl.Length > 0 && !preset.BaseUrl.Contains('<')
                ? hasKey
                : hasKey && Filled(saved.BaseUrl) is string url && !url.Contains('<');

    /// The model name stripped of a dotted prefix: the part after the last dot, when that part
    /// contains a hyphen; otherwise the name as it is.
    public static string ShortModel(string model)
    {
        int index = model.LastIndexOf('.');
        // "acme.chat-v2" gives "chat-v2"; "chat-1.5" stays whole because "5" has no hyphen; a
        // trailing dot leaves the name unchanged.
        return index >= 0 && model[(index + 1)..].Contains('-') ? model[(index + 1)..] : model;
    }

    /// What was typed before: per provider, for the fields a preset only fills in rather than fixing.
    public sealed record Saved(string? BaseUrl = null, string? Model = null, string? ApiVersion = null);
}
