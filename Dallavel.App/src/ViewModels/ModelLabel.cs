using System.Text.RegularExpressions;

namespace Dallavel.App.ViewModels;

/// <summary>
/// How a model's catalogue label reads in English: notes in Chinese, set in brackets after the
/// name, are left out; a label with no such note stays as it is.
/// </summary>
static partial class ModelLabel
{
    [GeneratedRegex(@"\s*[（(\[【][^）)\]】]*\p{IsCJKUnifiedIdeographs}[^）)\]】]*[）)\]】]")]
    private static partial Regex ChineseNote();

    public static string English(string label)
    {
        var english = ChineseNote().Replace(label, "").Trim();
        return english.Length > 0 ? english : label;
    }
}
