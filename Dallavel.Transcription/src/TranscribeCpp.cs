using System.Runtime.InteropServices;
using System.Text;
using static Dallavel.Transcription.TranscribeCpp;

namespace Dallavel.Transcription;

/// <summary>
/// transcribe.cpp's C API, called through DllImport.
///
/// Which compute backends the library runs on is decided once, for the whole process,
/// by transcribe_init_backends_ex, before any model is loaded.
/// </summary>
public static class TranscribeCpp
{
    /// <summary>
    /// One lock for every call into the library and for all static state here, since the backends
    /// and the log hook are process-wide.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Folder holding transcribe.dll and the backend libraries ggml loads at run time.</summary>
    public static string NativeDirectory { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "transcribe-cpp");

    /// <summary>The release the call shapes below were written against.</summary>
    public const string SupportedVersion = "0.4.2";
    const string Library = "transcribe";
    static bool _loaded;
    static string? _loadError;
    static uint _backends;
    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable and is not
    /// collected while the library can still call it.
    /// </summary>
    static Native.LogCallback? _logCallback;
    static Action<string> _log = _ => { };

    /// <summary>True when the native library is in place. Nothing is loaded by asking.</summary>
    public static bool IsInstalled => File.Exists(Path.Combine(NativeDirectory, "transcribe.dll"));

    /// <summary>Why loading the native library failed, null until it does.</summary>
    public static string? LoadError { get { lock (Gate) return _loadError; } }

    /// <summary>True when the set of backends transcribe.cpp was started with includes Vulkan.</summary>
    public static bool GpuLoaded { get { lock (Gate) return (_backends & Native.BackendMaskVulkan) != 0; } }

    /// <summary>
    /// The backends are started once, for the whole process, and the first one to
    /// ask wins. A CPU start that happens to come first decides it for a GPU setting
    /// chosen later, which then only takes effect after a restart.
    /// </summary>
    public static bool GpuNeedsRestart { get; private set; }

    /// <summary>
    /// Loads transcribe.dll and starts its compute backends. Safe to call any number of times; the
    /// backends are only started once. {gpu} asks for Vulkan along with the CPU: the backend is then
    /// chosen per model load.
    /// </summary>
    public static void Initialize(bool gpu, Action<string>? log = null)
    {
        lock (Gate)
        {
            // A later caller's log sink replaces the earlier one for all native log lines.
            if (log != null) _log = log;
            // A failed load is remembered, and every later call throws the same message without
            // retrying.
            if (_loadError != null) throw new TranscribeCppException(-1, _loadError);

            if (!_loaded)
            {
                try
                {
                    if (!IsInstalled) throw new DllNotFoundException($"{Library}.dll is not in {NativeDirectory}");
                    // The resolver has to be in place before the first DllImport call below, or
                    // the runtime would look for the library by its default search.
                    Native.EnsureResolver();
                    var version = Marshal.PtrToStringUTF8(Native.transcribe_version()) ?? "";
                    // Checked before the layouts, so a library of another release is reported by
                    // version rather than by a struct size.
                    if (!version.StartsWith(SupportedVersion, StringComparison.Ordinal))
                        throw new NotSupportedException($"transcribe.cpp {version} found, {SupportedVersion} expected");
                    Native.VerifyLayouts();
                    // Assigned to the field before registering it, so the delegate is rooted from
                    // the moment native code holds it.
                    _logCallback = OnNativeLog;
                    Native.transcribe_log_set(_logCallback, IntPtr.Zero);
                    // Set only after every check passed; any throw above leaves it false and
                    // records the message instead.
                    _loaded = true;
                    _log($"transcribe.cpp {version} loaded from {NativeDirectory}");
                }
                catch (Exception ex)
                {
                    _loadError = ex.Message;
                    throw new TranscribeCppException(-1, ex.Message);
                }
            }

            // Backends already started: nothing here can change them, so a GPU request on a
            // CPU-only start is flagged and logged once.
            if (_backends != 0)
            {
                if (gpu && (_backends & Native.BackendMaskVulkan) == 0 && !GpuNeedsRestart)
                {
                    GpuNeedsRestart = true;
                    _log("transcribe.cpp stays on the CPU until the app restarts: it was set up without the GPU backend");
                }
                return;
            }

            // Vulkan is included when either this caller or the global GPU setting wants it, so a
            // later GPU load does not fall into the restart case.
            var wantGpu = gpu || GpuAcceleration.Enabled;
            // A bit mask with the CPU always in it: 1 for CPU only, 1 | 4 = 5 with Vulkan.
            var allowed = Native.BackendMaskCpu | (wantGpu ? Native.BackendMaskVulkan : 0);
            // Pinned, NUL-terminated bytes so the pointer stored in the struct stays valid for the
            // whole native call; freed in the finally below.
            var artifacts = GCHandle.Alloc(Utf8(NativeDirectory), GCHandleType.Pinned);
            // Loading the runtime can touch the adapter: a driver hiccup would kill
            // the process outright instead of skipping one frame. Hold it off.
            using var _ = wantGpu ? GpuAcceleration.BeginStart() : null;
            try
            {
                var parameters = new Native.BackendInitParams();
                // The struct gets its size and defaults from the library first; only the two
                // fields below are then overridden.
                Native.transcribe_backend_init_params_init(ref parameters);
                parameters.ArtifactDir = artifacts.AddrOfPinnedObject();
                parameters.AllowedBackends = allowed;
                Check(Native.transcribe_init_backends_ex(ref parameters), "loading compute backends");
                // Recorded only after the call succeeded. A failed start leaves it 0, so the next
                // call tries to start the backends again.
                _backends = allowed;
            }
            finally { artifacts.Free(); }
        }
    }

    /// <summary>
    /// Lists the devices the started backends see, skipping any whose handle or info the library
    /// cannot supply. Empty until the library is loaded.
    /// </summary>
    public static IReadOnlyList<TranscribeCppDevice> Devices()
    {
        var devices = new List<TranscribeCppDevice>();
        lock (Gate)
        {
            // Before a successful load no native call is made at all.
            if (!_loaded) return devices;
            var count = Native.transcribe_device_count();
            for (var i = 0; i < count; i++)
            {
                var device = Native.transcribe_device_get(i);
                if (device == IntPtr.Zero) continue;
                var info = new Native.DeviceInfo();
                Native.transcribe_device_info_init(ref info);
                // Non-zero is a failure for this device only; the rest are still listed.
                if (Native.transcribe_device_get_info(device, ref info) != 0) continue;
                devices.Add(new TranscribeCppDevice(
                    Text(info.Name), Text(info.Description), Text(info.Kind),
                    (long)info.MemoryTotal, (long)info.MemoryFree,
                    info.DeviceType is Native.DeviceGpu or Native.DeviceIntegratedGpu,
                    info.DeviceType == Native.DeviceIntegratedGpu)
                { Handle = device });
            }
        }
        return devices;
    }

    /// <summary>
    /// Picks the device a model is loaded onto. Takes the devices as an argument so the
    /// ordering is testable without a GPU, and because every call into the library needs
    /// {lock(Gate)} around it anyway.
    /// </summary>
    public static TranscribeCppDevice? PickGpu(IReadOnlyList<TranscribeCppDevice> devices, string? adapterName)
    {
        var gpus = devices.Where(d => d.IsGpu).ToList();
        // Adapter names come back as free text, so match them loosely
        if (!string.IsNullOrWhiteSpace(adapterName))
        {
            // && binds tighter than ||: the length guard applies only to the reverse match. A
            // description of 3 characters or fewer never matches just by appearing inside the
            // adapter name.
            var named = gpus.FirstOrDefault(d =>
                d.Description.Contains(adapterName, StringComparison.OrdinalIgnoreCase) ||
                adapterName.Contains(d.Description, StringComparison.OrdinalIgnoreCase) && d.Description.Length > 3);
            if (named != null) return named;
        }
        // Fallback: discrete before integrated (false sorts first), then the most total memory.
        // Null when no device is a GPU.
        return gpus.OrderBy(d => d.IsIntegrated).ThenByDescending(d => d.MemoryTotal).FirstOrDefault();
    }

    /// <summary>
    /// Opens a model file and a session on it, on the CPU or on the GPU picked from the devices.
    /// The caller owns the returned model and must dispose it.
    /// </summary>
    public static TranscribeCppModel LoadModel(string path, bool gpu, string? adapterName = null, int threads = 0)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Download the speech model from Settings > AI first.", path);
        lock (Gate)
        {
            var parameters = new Native.ModelLoadParams();
            Native.transcribe_model_load_params_init(ref parameters);
            var device = "cpu";
            if (gpu)
            {
                // Asking for the GPU with no GPU device is an error, never a silent CPU load.
                var pick = PickGpu(Devices(), adapterName)
                    ?? throw new TranscribeCppException(Native.ErrBackend, "transcribe.cpp found no GPU on this machine");
                parameters.Backend = Native.BackendVulkan;
                parameters.Device = pick.Handle;
                // A blank description falls back to the device name for the label.
                device = pick.Description.Length > 0 ? pick.Description : pick.Name;
            }
            else parameters.Backend = Native.BackendCpu;

            Check(Native.transcribe_model_load_file(Utf8(path), ref parameters, out var model), $"loading {Path.GetFileName(path)}");
            // A success status with no model handle is still treated as a failure.
            if (model == IntPtr.Zero) throw new TranscribeCppException(-1, $"loading {Path.GetFileName(path)} returned nothing");
            // Zero until the session exists, so the catch below knows whether there is a session to
            // free.
            var session = IntPtr.Zero;
            try
            {
                var sessionParams = new Native.SessionParams();
                Native.transcribe_session_params_init(ref sessionParams);
                sessionParams.Threads = threads;
                Check(Native.transcribe_session_init(model, ref sessionParams, out session), "starting a session");
                var loaded = new TranscribeCppModel(model, session, Text(Native.transcribe_model_backend(model)), device);
                // Inside the try, so a failure reading capabilities still frees the session and the
                // model.
                loaded.ReadCapabilities();
                return loaded;
            }
            catch
            {
                // The session is freed before the model it was created from.
                if (session != IntPtr.Zero) Native.transcribe_session_free(session);
                Native.transcribe_model_free(model);
                throw;
            }
        }
    }

    internal static void Check(int status, string doing)
    {
        if (status == Native.Ok) return;
        // The library's text for the status may be missing; the message then ends after the colon.
        var detail = Marshal.PtrToStringUTF8(Native.transcribe_status_string(status)) ?? "";
        throw new TranscribeCppException(status, $"transcribe.cpp failed while {doing}: {detail}");
    }

    internal static string Text(IntPtr utf8) =>
        utf8 == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(utf8) ?? "";

    /// <summary>
    /// The library takes C strings: UTF-8 with a trailing NUL, passed as a byte array.
    /// </summary>
    internal static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");

    /// <summary>
    /// Called from native code on the library's threads. Only warnings and errors are passed on,
    /// and no exception may unwind back into the native caller.
    /// </summary>
    static void OnNativeLog(int level, IntPtr text, IntPtr user)
    {
        if (level is not Native.LogWarn and not Native.LogError) return;
        try
        {
            var line = Text(text).Trim();
            if (line.Length == 0) return;
            _log("transcribe.cpp: " + line);
        }
        catch (Exception) { }
    }


    /// <summary>The library's calls and structs, with the struct sizes checked against the library's own.</summary>
    internal static class Native
    {
        public const int Ok = 0;
        /// <summary>TRANSCRIBE_INPUT_TOO_SHORT: silence and clicks. Nothing to show, nothing to raise.</summary>
        public const int ErrInputTooShort = 21;
        public const int ErrBackend = 8;
        /// <summary>Generation stopped with text in hand: show the partial.</summary>
        public const int ErrOutputTruncated = 18;
        public const int ErrOutputRepetition = 19;
        public const int BackendCpu = 1;
        public const int BackendVulkan = 3;
        /// <summary>
        /// Bit flags for transcribe_init_backends_ex, not the single backend ids above that a model
        /// load takes.
        /// </summary>
        public const uint BackendMaskCpu = 1u;
        public const uint BackendMaskVulkan = 4u;
        public const int DeviceGpu = 1;
        public const int DeviceIntegratedGpu = 2;
        public const int LogWarn = 2;
        public const int LogError = 3;
        public const int FeatureVocabulary = 7;
        public const int FeatureContextPrompt = 8;

        const string LibName = Library;
        static int _resolver;

        /// <summary>Routes the DllImport below to {NativeDirectory}, whatever the binary is called.</summary>
        public static void EnsureResolver()
        {
            // SetDllImportResolver throws if a resolver is already set for the assembly, so it is
            // registered exactly once.
            if (Interlocked.Exchange(ref _resolver, 1) == 1) return;
            // Returning IntPtr.Zero for other names leaves them to the runtime's default search.
            NativeLibrary.SetDllImportResolver(typeof(TranscribeCpp).Assembly, (name, _, __) =>
                name == LibName ? NativeLibrary.Load(Path.Combine(NativeDirectory, "transcribe.dll")) : IntPtr.Zero);
        }

        /// <summary>
        /// Name, the library's struct id for transcribe_abi_struct_size, the size in the header,
        /// and the size of the managed struct.
        /// </summary>
        public static (string Name, int Id, int Expected, int Actual)[] Layouts => new[]
        {
            ("backend_init_params", 15, 24, Marshal.SizeOf<BackendInitParams>()),
            ("device_info", 13, 64, Marshal.SizeOf<DeviceInfo>()),
            ("model_load_params", 0, 32, Marshal.SizeOf<ModelLoadParams>()),
            ("session_params", 1, 24, Marshal.SizeOf<SessionParams>()),
            ("run_params", 2, 104, Marshal.SizeOf<RunParams>()),
        };

        /// <summary>Compares the managed structs with what the library was built with.</summary>
        public static void VerifyLayouts()
        {
            // Both sides must match the header: the managed struct here first, then the library's
            // own size.
            foreach (var (name, id, expected, actual) in Layouts)
            {
                if (actual != expected)
                    throw new NotSupportedException($"transcribe_{name} is {actual} bytes here, {expected} in the header");
                var size = (int)transcribe_abi_struct_size(id);
                if (size != expected)
                    throw new NotSupportedException($"transcribe_{name} is {size} bytes in the library, {expected} expected");
            }
        }

        /// <summary>
        /// 8 + 8 + 4, padded to 24 with 64-bit pointers. With 4-byte pointers these sizes differ
        /// and VerifyLayouts throws.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BackendInitParams
        {
            /// <summary>
            /// The first field of every struct here; filled by the matching _init call.
            /// </summary>
            public ulong StructSize;
            public IntPtr ArtifactDir;
            public uint AllowedBackends;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogCallback(int level, IntPtr text, IntPtr user);

        /// <summary>
        /// 8 + 3 × 8 + 8 + 2 × 8 + 4, padded to 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInfo
        {
            public ulong StructSize;
            public IntPtr Name, Description, Kind;
            public IntPtr DeviceId;
            public ulong MemoryTotal, MemoryFree;
            public int DeviceType;
        }

        /// <summary>
        /// 8 + 4, 4 bytes of padding, 8 for the pointer, 1 byte, padded to 32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ModelLoadParams
        {
            public ulong StructSize;
            public int Backend;
            public IntPtr Device;
            public byte NoMmap;
        }

        /// <summary>
        /// 8 + 3 × 4 = 20, padded to 24.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SessionParams
        {
            public ulong StructSize;
            public int Threads;
            public int KvType;
            public int Context;
        }

        /// <summary>
        /// 8 + 5 × 4 = 28, padded to 32; 2 pointers make 48; the byte pads to 56; pointer 64; int
        /// padded to 72; pointer 80; int padded to 88; two pointers reach 104.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RunParams
        {
            public ulong StructSize;
            public int Task, Timestamps, Punctuation, Normalization, Diarize;
            public IntPtr Language, TargetLanguage;
            public byte KeepSpecialTags;
            public IntPtr Family;
            public int SpeculativeDrafts;
            public IntPtr Vocabulary;
            public int VocabularyCount;
            public IntPtr Prompt;
            public IntPtr Prefix;
        }

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nuint transcribe_abi_struct_size(int id);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr transcribe_version();
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr transcribe_status_string(int status);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_log_set(LogCallback callback, IntPtr user);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_backend_init_params_init(ref BackendInitParams parameters);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_init_backends_ex(ref BackendInitParams parameters);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_device_count();
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr transcribe_device_get(int index);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_device_info_init(ref DeviceInfo info);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_device_get_info(IntPtr device, ref DeviceInfo info);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_model_load_params_init(ref ModelLoadParams parameters);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_model_load_file(byte[] path, ref ModelLoadParams parameters, out IntPtr model);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr transcribe_model_backend(IntPtr model);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_model_free(IntPtr model);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_session_params_init(ref SessionParams parameters);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_session_init(IntPtr model, ref SessionParams parameters, out IntPtr session);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_session_free(IntPtr session);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void transcribe_run_params_init(ref RunParams parameters);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_run(IntPtr session, float[] samples, int count, ref RunParams parameters);
        /// <summary>A span straight out of the caller's buffer: the library reads {count} floats from it.</summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int transcribe_run(IntPtr session, ref float samples, int count, ref RunParams parameters);
        /// <summary>The committed text, for multi-segment audio as much as a clip: the library accumulates it.</summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr transcribe_full_text(IntPtr session);
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr transcribe_detected_language(IntPtr session);
        /// <summary>False where the model cannot use the feature.</summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool transcribe_model_supports(IntPtr model, int feature);
    }
}

/// <summary>A compute device transcribe.cpp found by probing, from any vendor.</summary>
public sealed class TranscribeCppDevice
{
    public TranscribeCppDevice(string name, string description, string kind, long memoryTotal, long memoryFree,
                               bool isGpu, bool isIntegrated)
    {
        Name = name; Description = description; Kind = kind;
        MemoryTotal = memoryTotal; MemoryFree = memoryFree;
        IsGpu = isGpu; IsIntegrated = isIntegrated;
    }

    public string Name { get; }
    public string Description { get; }
    public string Kind { get; }
    public long MemoryTotal { get; }
    public long MemoryFree { get; }
    public bool IsGpu { get; }
    public bool IsIntegrated { get; }
    /// <summary>The library's handle for the device.</summary>
    public IntPtr Handle { get; init; }
}

/// <summary>A native call failed or the library itself rejected the model.</summary>
public sealed class TranscribeCppException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>
/// One loaded model and the session used to decode audio with it. A session is single-
/// threaded, so every call into it is serialised here.
/// </summary>
public sealed class TranscribeCppModel : IDisposable
{
    /// <summary>
    /// Serialises Recognize and Dispose on this one session.
    /// </summary>
    readonly object _gate = new();
    IntPtr _model, _session;

    /// <summary>Language found in the last clip when the model was asked to detect it, empty otherwise.</summary>
    public string DetectedLanguage { get; private set; } = "";

    internal TranscribeCppModel(IntPtr model, IntPtr session, string backend, string device)
    {
        _model = model; _session = session;
        Backend = backend; Device = device;
    }

    /// <summary>Whichever backend owns the memory.</summary>
    public string Backend { get; }
    /// <summary>The GPU's adapter name, or "cpu".</summary>
    public string Device { get; }
    /// <summary>True where recognition may bias toward the terms given to it.</summary>
    public bool TakesVocabulary { get; private set; }
    /// <summary>
    /// True where the model takes a free-text prompt as context.
    /// </summary>
    public bool TakesContext { get; private set; }

    internal void ReadCapabilities()
    {
        TakesVocabulary = Native.transcribe_model_supports(_model, Native.FeatureVocabulary);
        TakesContext = Native.transcribe_model_supports(_model, Native.FeatureContextPrompt);
    }

    public string Recognize(float[] samples) => Recognize(samples.AsSpan(), null, null);

    public string Recognize(ReadOnlySpan<float> samples, IReadOnlyList<string>? vocabulary, string? context)
    {
        // Empty input returns before the lock: no native call, DetectedLanguage unchanged, and no
        // disposed check.
        if (samples.Length == 0) return "";
        lock (_gate)
        {
            // Checked inside the lock, so Dispose cannot free the session while a run is going on.
            ObjectDisposedException.ThrowIf(_session == IntPtr.Zero, this);
            var parameters = new Native.RunParams();
            Native.transcribe_run_params_init(ref parameters);
            // Every string and array handed to the library has to stay alive until the
            // run returns.
            var buffers = new List<IntPtr>();
            // The pointer array is tracked apart from the strings it points to; both are freed
            // once the run has returned.
            var terms = IntPtr.Zero;
            try
            {
                // Only passed through where the library reports the model as able to take them
                if (TakesContext && !string.IsNullOrEmpty(context))
                {
                    parameters.Prompt = Marshal.StringToCoTaskMemUTF8(context);
                    buffers.Add(parameters.Prompt);
                }
                if (TakesVocabulary && vocabulary is { Count: > 0 })
                {
                    // One pointer slot per term: 3 terms take 24 bytes with 8-byte pointers.
                    terms = Marshal.AllocCoTaskMem(IntPtr.Size * vocabulary.Count);
                    for (var i = 0; i < vocabulary.Count; i++)
                    {
                        var term = Marshal.StringToCoTaskMemUTF8(vocabulary[i]);
                        buffers.Add(term);
                        Marshal.WriteIntPtr(terms, i * IntPtr.Size, term);
                    }
                    parameters.Vocabulary = terms;
                    parameters.VocabularyCount = vocabulary.Count;
                }
                // Passes a reference to the first element, so the span is read in place and pinned
                // for the call. The empty-span case never reaches here.
                var status = Native.transcribe_run(_session, ref MemoryMarshal.GetReference(samples), samples.Length, ref parameters);
                // Too-short input gives empty text and clears the language from the previous clip.
                if (status == Native.ErrInputTooShort) { DetectedLanguage = ""; return ""; }
                // The two stops that leave text in the session: what the engine has
                // committed is kept rather than raised as an error.
                if (status is Native.ErrOutputTruncated or Native.ErrOutputRepetition) { }
                else Check(status, "recognizing speech");
                DetectedLanguage = Text(Native.transcribe_detected_language(_session));
                // The accumulated text of the whole clip, not only its last segment
                return Text(Native.transcribe_full_text(_session));
            }
            finally
            {
                // Freed only after transcribe_run has returned, whichever way the run ended.
                foreach (var buffer in buffers) Marshal.FreeCoTaskMem(buffer);
                if (terms != IntPtr.Zero) Marshal.FreeCoTaskMem(terms);
            }
        }
    }

    /// <summary>
    /// Can be called more than once: the handles are zeroed, and later Recognize calls throw
    /// ObjectDisposedException. The session is freed before its model.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_session != IntPtr.Zero) Native.transcribe_session_free(_session);
            if (_model != IntPtr.Zero) Native.transcribe_model_free(_model);
            _session = _model = IntPtr.Zero;
        }
    }
}
