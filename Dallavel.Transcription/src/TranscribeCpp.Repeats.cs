namespace Dallavel.Transcription;

/// <summary>
/// A failed native call.
/// </summary>
public sealed class TranscribeCppException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>One compute device reported by transcribe.cpp's own backend registry.</summary>
public sealed record TranscribeCppDevice(
    string Name, string Description, string Kind,
    long MemoryTotal, long MemoryFree, bool IsGpu, bool IsIntegrated)
{
    /// <summary>
    /// Records compare every property, so two devices that differ only in Handle are unequal.
    /// </summary>
    internal IntPtr Handle { get; init; }
}
