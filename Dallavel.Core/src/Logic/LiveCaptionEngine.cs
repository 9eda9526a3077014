namespace Dallavel.Core.Logic;

/// <summary>
/// The live captioner's choice of model and mode. It is pure logic, so the
/// choice can be tested without any engine behind it.
/// </summary>
public static class LiveCaptionEngine
{
    /// <summary>The small Qwen3-ASR model used for live captions.</summary>
    public const string SmallQwen = "qwen3-asr-0.6b";

    /// <summary>
    /// A case-insensitive prefix match, so every Qwen3-ASR variant counts.
    /// </summary>
    public static bool IsQwen(string model) =>
        model.StartsWith("qwen3-asr", StringComparison.OrdinalIgnoreCase);

    /// <summary>The model a live session runs on. This is
    /// <paramref name="selected"/>, except that another Qwen3-ASR model
    /// gives way to <see cref="SmallQwen"/> when that one is on
    /// disk.</summary>
    public static string ModelForLive(string selected, Func<string, bool> isOnDisk)
    {
        // Non-Qwen models and the small model stay as selected. isOnDisk is asked only about a
        // different Qwen3-ASR model, and if the small model is missing the selection stays.
        if (!IsQwen(selected) || selected.Equals(SmallQwen, StringComparison.OrdinalIgnoreCase) ||
            !isOnDisk(SmallQwen))
            return selected;
        return SmallQwen;
    }

    /// <summary>A Qwen3-ASR model on the GPU uses
    /// <see cref="LocalLiveMode.Rolling"/>. Anything else uses
    /// <see cref="LocalLiveMode.Window"/>, whose hypotheses are steadied by
    /// <see cref="InterimStabilizer"/>.</summary>
    public static LocalLiveMode ModeFor(string model, bool runsOnGpu) =>
        IsQwen(model) && runsOnGpu ? LocalLiveMode.Rolling : LocalLiveMode.Window;
}
