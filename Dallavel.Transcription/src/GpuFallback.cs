namespace Dallavel.Transcription;

/// <summary>
/// Running a recognition job on the card first, and falling back to the processor if it fails there.
/// </summary>
public static class GpuFallback
{
    /// <summary>
    /// Recognition that failed on the card runs the same work on the processor rather than failing
    /// outright. Cancellation is passed on untouched, and an engine already on the processor has no
    /// fallback at all.
    /// </summary>
    public static async Task RunAsync(
        ISpeechTranscriber engine,
        Func<ISpeechTranscriber, Task> run,
        Func<Task<ISpeechTranscriber>> createOnCpu,
        Action<ISpeechTranscriber> replaced,
        Action<string>? log = null)
    {
        try
        {
            // Only the card run is filtered below. A failure of the processor rerun propagates as
            // is.
            await run(engine);
        }
        catch (Exception exception) when (exception is not OperationCanceledException && engine.Device != "CPU")
        {
            log?.Invoke($"recognition failed on {engine.Device}: {exception.Message}; trying the CPU");
            // The card engine is disposed before the processor one is created, so the two are
            // never held together.
            engine.Dispose();
            var cpu = await createOnCpu();
            // The caller gets the new engine before it runs, so it holds the live engine even if
            // that run throws.
            replaced(cpu);
            await run(cpu);
            // Reached only after the processor run succeeds.
            GpuAcceleration.Fail(exception.Message);
        }
    }
}
