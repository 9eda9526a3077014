// Stand-in for the machine's graphics adapter (read through dxgi.dll, which exists only on Windows;
// this machine has no GPU). GpuAdapters lists it off Windows: one discrete card, the same one the
// transcribe.cpp stand-in (stubs/transcribe-cpp) offers as its Vulkan device, so the GPU setting
// (Automatic or On) can choose it and Off leaves everything on the CPU.
namespace Dallavel.Transcription;

internal static class StandInGpu
{
    /// <summary>The name the transcribe.cpp stand-in gives its Vulkan device's description.</summary>
    public const string Name = "Stand-in GPU";

    public static IReadOnlyList<GpuAdapter> List() => [new GpuAdapter(Name, 4L << 30, 8L << 30)];
}
