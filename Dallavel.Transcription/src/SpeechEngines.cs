namespace Dallavel.Transcription;

/// <summary>Picks the engine a model needs: Qwen3-ASR models get the Qwen3-ASR
/// transcriber, all others Whisper.</summary>
public static class SpeechEngines
{
    public static bool IsQwen3Asr(string model) =>
        model.StartsWith("qwen3-asr", StringComparison.OrdinalIgnoreCase);

    public static bool IsGguf(string path) => path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Qwen3-ASR models go to the GPU only in GGUF form, and only if the file size passes the GPU
    /// check.
    /// </summary>
    public static bool WouldUseGpu(string model, string path) =>
        File.Exists(path) && (!IsQwen3Asr(model) || IsGguf(path)) &&
        GpuAcceleration.CanRun(new FileInfo(path).Length);

    public static async Task<ISpeechTranscriber> CreateAsync(string model, string path,
        Action<string>? log = null, bool allowGpu = true)
    {
        // The GPU is tried first where the model allows it; if that fails, the
        // failure is recorded and the CPU is used instead.
        if (allowGpu && WouldUseGpu(model, path))
        {
            var gpu = GpuAcceleration.Adapter?.Name;
            // The start scope is disposed whether creation succeeds or throws.
            try { using var starting = GpuAcceleration.BeginStart(); return await Task.Run(() => Create(model, path, true, gpu, log)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { GpuAcceleration.Fail(ex.Message); }
        }
        return await Task.Run(() => Create(model, path, false, null, log));
    }

    static async Task<ISpeechTranscriber> Create(
        string model, string path, bool gpu, string? gpuName, Action<string>? log)
    {
        if (IsQwen3Asr(model))
        {
            return IsGguf(path)
                ? Qwen3AsrTranscriber.CreateGguf(path, gpu, gpuName, log: log)
                : Qwen3AsrTranscriber.Create(path, log: log, device: "cpu");
        }
        var whisper = await WhisperTranscriber.CreateAsync(path, log, gpu, gpuName);
        // A GPU context can still fail on its first encode, so a Whisper model
        // not on the CPU is warmed up here and disposed if that fails.
        if (whisper.Device == "CPU") return whisper;
        try { await whisper.WarmUpAsync(); return whisper; }
        catch { whisper.Dispose(); throw; }
    }
}
