namespace Dallavel.App.ViewModels;

/// <summary>
/// What the Analysis panel asks its host to do.
/// </summary>
public interface IAnalysisPanelHost
{
    /// <summary>
    /// The language the analysis panel tells the AI to format its output in.
    /// </summary>
    string AnalysisLanguage { get; }
    /// <summary>
    /// AnalysisLanguage has no setter, so the panel changes the output language only through this
    /// call.
    /// </summary>
    void SetAnalysisLanguage(string code);

    /// <summary>Runs the AI analysis in the cloud (Veldalio Cloud).</summary>
    void AnalyzeInCloud();

    /// <summary>Runs the AI analysis locally.</summary>
    void AnalyzeLocally();
    void ConfigureAi();
}
