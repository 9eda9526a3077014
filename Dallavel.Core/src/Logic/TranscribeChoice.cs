namespace Dallavel.Core.Logic;

/// One transcription engine as the Settings picker sees it. Qwen and Whisper
/// use different identifier spaces, hence the engine-scoped Id.
public sealed record TranscribeChoice(
    string Id, TranscribeChoice.EngineKind Engine, string Title, string Trait, long Bytes, bool Downloaded,
    bool Recommended = false, bool SlowHere = false)
{
    /// <summary>
    /// CanTranslate holds only for Whisper, so any added kind cannot translate.
    /// </summary>
    public enum EngineKind { Qwen, Whisper }

    /// Only Whisper can translate.
    public bool CanTranslate => Engine == EngineKind.Whisper;
}
