using System.Globalization;

namespace Dallavel.App.Platform;

/// <summary>
/// The UI language: Chinese or English. Texts are written in both and <see cref="T"/> picks one.
/// "system" follows the OS UI culture (Chinese for zh, English otherwise).
/// </summary>
public static class LocalizationService
{
    /// <summary>Raised after <see cref="Apply"/> switched the language; not raised when it stayed.</summary>
    public static event Action? LanguageChanged;

    public static bool IsEnglish { get; private set; } = !IsChineseCulture();

    /// <summary>The text for the current language.</summary>
    public static string T(string zh, string en) => IsEnglish ? en : zh;

    /// <summary>Sets the language from the setting ("system" | "zh" | "en"); Core's texts follow.</summary>
    public static void Apply(string uiLanguage)
    {
        bool english = uiLanguage switch
        {
            "zh" => false,
            "en" => true,
            _ => !IsChineseCulture(),
        };
        Dallavel.Core.Logic.Bilingual.English = english;
        if (english == IsEnglish) return;
        IsEnglish = english;
        LanguageChanged?.Invoke();
    }

    static bool IsChineseCulture() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
}
