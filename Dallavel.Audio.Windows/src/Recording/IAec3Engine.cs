namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Seam over the native echo-cancellation core so recording policy can be driven
/// against a fake in tests.
/// </summary>
public interface IAec3Engine : IDisposable
{
    /// <summary>Feed render reference (raw PCM block).
    /// Runs on the render pump thread — keep fast.</summary>
    void AnalyzeReference(byte[] pcm, int bytes);
    /// <summary>Process one capture block, returns the processed buffer and its
    /// length in <paramref name="outputBytes"/>.</summary>
    byte[] ProcessCapture(byte[] pcm, int bytes, out int outputBytes);
}
