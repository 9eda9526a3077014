using System.Runtime.InteropServices;

namespace Dallavel.Transcription;

/// <summary>One physical graphics device, in the shape DXGI reports them in.</summary>
public sealed record GpuAdapter(
    string Name,
    long DedicatedBytes,
    long SharedBytes,
    // DXGI marks the reference rasteriser "software" so callers never mistake it for acceleration.
    bool Software = false
);

/// <summary>
/// The machine's display adapters, read through dxgi.dll and cached for the life of the process.
/// </summary>
public static class GpuAdapters
{
    /// <summary>The adapters on this machine, including ones with no usable graphics.</summary>
    public static IReadOnlyList<GpuAdapter> List() => Cached.Value;

    /// <summary>
    /// Lazy is thread-safe by default, so concurrent callers share one enumeration per process.
    /// Enumerate catches its own failures, so the cached value is an empty list rather than an
    /// exception.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<GpuAdapter>> Cached = new(Enumerate);

    private static IReadOnlyList<GpuAdapter> Enumerate()
    {
        var found = new List<GpuAdapter>();
        // dxgi.dll exists only on Windows, so every other platform gets the stand-in's adapter (stubs/Gpu).
        if (!OperatingSystem.IsWindows()) return StandInGpu.List();
        try
        {
            // This interface id has to match the vtable slots used below, or the slot numbers
            // would point at other methods.
            var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            // A negative HRESULT means failure.
            if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory == IntPtr.Zero) return found;
            try
            {
                // Slot 12 is EnumAdapters1, after IUnknown's three, IDXGIObject's four and
                // IDXGIFactory's five.
                var enumerate = Method<EnumAdapters1>(factory, 12);
                // Indices run until one comes back empty; sixteen is far more than any sane machine has.
                for (uint index = 0; index < 16; index++)
                {
                    // Past the last adapter the call fails and returns no pointer, which ends the
                    // loop.
                    if (enumerate(factory, index, out var adapter) < 0 || adapter == IntPtr.Zero) break;
                    try
                    {
                        // A description that can't be read skips only this adapter. The finally
                        // still releases it.
                        if (Method<GetDesc1>(adapter, 10)(adapter, out var desc) < 0) continue;
                        found.Add(new GpuAdapter(
                            desc.Description.Trim(),
                            (long)desc.DedicatedVideoMemory,
                            (long)desc.SharedSystemMemory,
                            (desc.Flags & SoftwareAdapter) != 0));
                    }
                    finally { Method<Release>(adapter, 2)(adapter); }
                }
            }
            finally { Method<Release>(factory, 2)(factory); }
        }
        catch (Exception)
        {
            // Without DXGI there is nothing to list; the result stays empty.
        }
        return found;
    }

    // The vtable slots used below are IDXGIFactory1's and IDXGIAdapter1's (IUnknown's three first).
    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid interfaceId, out IntPtr factory);

    /// <summary>
    /// The object's first word points to its vtable, and the slot times the pointer size is the
    /// byte offset into it. For example, slot 12 on 64-bit is 96.
    /// </summary>
    private static T Method<T>(IntPtr comObject, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), slot * IntPtr.Size));

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1(IntPtr self, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1(IntPtr self, out AdapterDescription description);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint Release(IntPtr self);

    /// <summary>DXGI_ADAPTER_DESC1, field for field.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        /// <summary>
        /// nuint matches SIZE_T, so the layout holds for 32-bit and 64-bit processes alike.
        /// </summary>
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public long AdapterLuid;
        public uint Flags;
    }

    private const uint SoftwareAdapter = 2; // DXGI_ADAPTER_FLAG_SOFTWARE
}
