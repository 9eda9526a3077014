using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dallavel.Core.Storage;
using Dallavel.Transcription;

namespace Dallavel.Application;

/// <summary>
/// All user preferences. Persisted as versioned JSON; unknown fields are carried through
/// untouched so a newer schema never loses data on a round trip.
/// </summary>
public sealed class AppSettings
{
    /// <summary>This build's schema version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A file with no schemaVersion keeps this initializer value, so such a file loads as the
    /// current version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    // --- General ---
    [JsonPropertyName("uiLanguage")]
    public string UiLanguage { get; set; } = "system";          // system | zh | en | ja | ko | ...
    /// <summary>Transcript language; "system" = follow the UI language.</summary>
    [JsonPropertyName("analysisLanguage")]
    public string AnalysisLanguage { get; set; } = "system";

    /// <summary>Resolved transcript/analysis language — never "system".</summary>
    public string EffectiveAnalysisLanguage =>
        AnalysisLanguage != "system" ? AnalysisLanguage : (UiLanguage != "system" ? UiLanguage : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    [JsonPropertyName("recordingSort")]
    public int RecordingSort { get; set; }
    [JsonPropertyName("appearance")]
    public string Appearance { get; set; } = "system";          // system | dark | light
    [JsonPropertyName("launchAtStartup")]
    public bool LaunchAtStartup { get; set; }
    [JsonPropertyName("automaticUpdateChecks")]
    public bool AutomaticUpdateChecks { get; set; } = true;
    /// <summary>
    /// "__unfiled__" is the default entry in this list.
    /// </summary>
    [JsonPropertyName("expandedFolders")]
    public string[] ExpandedFolders { get; set; } = ["__unfiled__"];

    // --- Recording ---
    [JsonPropertyName("meetingDetection")]
    public bool MeetingDetection { get; set; } = true;
    [JsonPropertyName("backdrop")]
    public string Backdrop { get; set; } = "mica";              // mica | acrylic | none
    [JsonPropertyName("includeMic")]
    public bool IncludeMic { get; set; } = true;
    [JsonPropertyName("includeSystem")]
    public bool IncludeSystem { get; set; } = true;
    /// <summary>Microphone capture device id; empty = follow the system default input.</summary>
    [JsonPropertyName("microphoneDeviceId")]
    public string? MicrophoneDeviceId { get; set; }
    [JsonPropertyName("showRecordingHUD")]
    public bool ShowRecordingHud { get; set; } = true;
    [JsonPropertyName("trayRecordingBadge")]
    public bool TrayRecordingBadge { get; set; } = true;

    // --- Transcription ---
    /// <summary>"ws" uses AWS Transcribe (cloud uplink); "off" disables live preview.</summary>
    [JsonPropertyName("realtimeEngine")]
    public string RealtimeEngine { get; set; } = "off";
    [JsonPropertyName("awsTranscribeRegion")]
    public string AwsTranscribeRegion { get; set; } = "us-east-1";
    [JsonPropertyName("awsTranscribeBucket")]
    public string AwsTranscribeBucket { get; set; } = "";
    [JsonPropertyName("audioLanguage")]
    public string AudioLanguage { get; set; } = "auto";          // both/per-track legacy default; "auto" = detect
    /// <summary>Languages Transcribe identifies from (2–5). Passed as preferred hints; never forced.</summary>
    [JsonPropertyName("awsAutoLanguages")]
    public string[] AwsAutoLanguages { get; set; } = ["zh-CN", "en-US"];
    /// <summary>Per-side language overrides; null = follow <see cref="AudioLanguage"/>.</summary>
    [JsonPropertyName("systemLanguage")]
    public string? SystemLanguage { get; set; }
    [JsonPropertyName("micLanguage")]
    public string? MicLanguage { get; set; }

    /// <summary>
    /// With MicLanguage null and AudioLanguage "auto", LanguageFor(true) returns "auto".
    /// </summary>
    public string LanguageFor(bool mic) => (mic ? MicLanguage : SystemLanguage) ?? AudioLanguage;
    [JsonPropertyName("diarization")]
    public bool Diarization { get; set; } = true;
    [JsonPropertyName("useAec")]
    public bool UseAec { get; set; } = true;
    [JsonPropertyName("echoDedup")]
    public bool EchoDedup { get; set; } = true;
    /// <summary>
    /// This default applies to new installs only. SettingsStore.Load replaces it with "base" when a
    /// stored file has no whisperModel key.
    /// </summary>
    [JsonPropertyName("whisperModel")]
    public string WhisperModel { get; set; } = DefaultModel;

    /// <summary>New installs default to the light model. One that names its own is kept.</summary>
    public const string DefaultModel = "qwen3-asr-0.6b";
    public const string LegacyDefaultModel = "base";
    [JsonPropertyName("gpuAcceleration")]
    public string GpuAcceleration { get; set; } = "auto";       // auto | on | off
    /// <summary>
    /// Any value other than "on" or "off", including null or a typo, maps to Auto.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public GpuMode GpuMode => GpuAcceleration switch
    {
        "on" => GpuMode.On,
        "off" => GpuMode.Off,
        _ => GpuMode.Auto,
    };
    [JsonPropertyName("customVocabulary")]
    public string CustomVocabulary { get; set; } = "";
    [JsonPropertyName("localOnlyMode")]
    public bool LocalOnlyMode { get; set; }

    // --- Global hotkeys (Avalonia key-combo strings, e.g. "Ctrl+Shift+S") ---
    [JsonPropertyName("hotkeyToggleRecord")]
    public string HotkeyToggleRecord { get; set; } = "Ctrl+Shift+S";
    [JsonPropertyName("hotkeyOpenLibrary")]
    public string HotkeyOpenLibrary { get; set; } = "Ctrl+Shift+M";
    [JsonPropertyName("hotkeyOpenChat")]
    public string HotkeyOpenChat { get; set; } = "Ctrl+Shift+A";
    [JsonPropertyName("hotkeyOpenHud")]
    public string HotkeyOpenHud { get; set; } = "Ctrl+Shift+T";

    // --- Meeting workspace ---
    /// <summary>The auto-transcribe choice; null until it was made or onboarding was finished.</summary>
    [JsonIgnore]
    public bool? AutoTranscribeChoice => AutoTranscribeChosen || OnboardingDone ? AutoTranscribe : null;
    [JsonPropertyName("onboardingDone")]
    public bool OnboardingDone { get; set; }
    [JsonPropertyName("autoTranscribeChosen")]
    public bool AutoTranscribeChosen { get; set; }
    [JsonPropertyName("autoTranscribe")]
    public bool AutoTranscribe { get; set; }
    [JsonPropertyName("actionItemOverdueDays")]
    public int ActionItemOverdueDays { get; set; } = 7;
    [JsonPropertyName("actionItemGrouping")]
    public int ActionItemGrouping { get; set; }   // 0 by status · 1 by owner · 2 by context
    [JsonPropertyName("historyWindowWidth")]
    public double HistoryWindowWidth { get; set; } = 1280;
    [JsonPropertyName("historyWindowHeight")]
    public double HistoryWindowHeight { get; set; } = 780;
    [JsonPropertyName("historySidebarWidth")]
    public double HistorySidebarWidth { get; set; } = 280;
    [JsonPropertyName("historySidebarVisible")]
    public bool HistorySidebarVisible { get; set; } = true;
    [JsonPropertyName("historyChatWidth")]
    public double HistoryChatWidth { get; set; } = 320;

    // --- Cloud providers (the Models settings page) ---
    [JsonPropertyName("cloud")]
    public CloudProviderConfig Cloud { get; set; } = new();
    [JsonPropertyName("rememberSpeakers")]
    public bool RememberSpeakers { get; set; } = true;

    public string EffectiveLibraryRoot
    {
        get
        {
            // A null root or the legacy Documents root both resolve to the default root, so the
            // legacy location is never used as the library.
            if (LibraryRoot is null
                || DataFolders.IsLegacyDocumentsRoot(LibraryRoot)) return AppPaths.DefaultLibraryRoot;
            return LibraryRoot;
        }
    }

    /// <summary>Custom library root path; null = the default root.</summary>
    [JsonPropertyName("libraryRoot")]
    public string? LibraryRoot { get; set; }
    [JsonIgnore]
    public bool MirrorFirst =>
        WhisperMirrorChosen || WhisperMirrorCn ? WhisperMirrorCn : Core.Logic.DownloadSources.MirrorFirstByDefault(SystemUiLanguage());
    [JsonPropertyName("whisperMirrorCn")]
    public bool WhisperMirrorCn { get; set; }
    [JsonPropertyName("whisperMirrorChosen")]
    public bool WhisperMirrorChosen { get; set; }
    /// <summary>
    /// A settable hook that returns the full culture name, not the two-letter code used elsewhere
    /// in this class.
    /// </summary>
    [JsonIgnore] public static Func<string> SystemUiLanguage { get; set; } = () => System.Globalization.CultureInfo.CurrentUICulture.Name;

    // --- Panel/menu look ---
    [JsonPropertyName("panelStyle")]
    public string PanelStyle { get; set; } = "tiles";           // tiles | classic
    [JsonPropertyName("menuBarIconStyle")]
    public string MenuBarIconStyle { get; set; } = "fennec";    // fennec | waveform | note

    // --- Schema / migration ---

    /// <summary>Fields this build doesn't know about — round-tripped so downgrades never destroy data.</summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraFields { get; set; }
}
