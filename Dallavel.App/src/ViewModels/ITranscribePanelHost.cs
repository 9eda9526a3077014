using System.Threading.Tasks;

namespace Dallavel.App.ViewModels;

/// <summary>
/// What the Transcribe panel asks its host to do. Mirrors
/// <see cref="IAnalysisPanelHost"/> for the transcript-production responsibility.
/// </summary>
public interface ITranscribePanelHost
{
    /// <summary>Local transcription.</summary>
    Task TranscribeLocallyAsync(string model, bool translateToEnglish, bool overwriteConfirmed);
    /// <summary>
    /// Unlike the local call this returns void, so the panel cannot await completion; it takes
    /// overwriteConfirmed but no model or translation option.
    /// </summary>
    void TranscribeInCloud(bool overwriteConfirmed);
    void ConfigureCloudSpeech();

    /// <summary>
    /// The transcribe language picker index.
    /// </summary>
    int RecordingLanguageIndex { get; set; }

    /// <summary>
    /// The number of the user's manual edits to the current transcript.
    /// </summary>
    int ManualEditCount { get; }

    void RestoreLiveCaptions();
}
