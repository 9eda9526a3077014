using System.Runtime.InteropServices;
using NAudio.Wave;
using Dallavel.Audio.Windows.Interop;
using static Dallavel.Audio.Windows.Interop.ProcessLoopbackInterop;

namespace Dallavel.Audio.Windows.Capture;

/// <summary>
/// Per-process loopback capture via <c>ActivateAudioInterfaceAsync</c>. Requires
/// Windows 10 2004 (build 19041) or newer; callers should fall through to
/// <see cref="DeviceLoopbackCapture"/> when constructing this raises.
///
/// By default the target's whole process tree is included, so audio played by
/// helper processes the target spawns is captured too.
///
/// Event-driven WASAPI pump: activation passes
/// <c>AUDCLNT_STREAMFLAGS_EVENTCALLBACK</c> plus a wait handle via <c>SetEventHandle</c>,
/// so the pump blocks in <c>WaitHandle.WaitOne</c> and wakes only when the OS has a
/// buffer ready. The wait uses a 500 ms timeout so <see cref="Stop"/> still reacts promptly.
///
/// Activation steps:
/// • Crafting an <c>AUDIOCLIENT_ACTIVATION_PARAMS</c> struct with PID + tree mode.
/// • Wrapping the struct in a <c>PropVariantBlob</c> with VARTYPE <c>VT_BLOB</c> (0x41).
/// • Implementing <c>IActivateAudioInterfaceCompletionHandler</c> + <c>IAgileObject</c>
///   so the activation is asynchronous without blocking our caller.
/// • Blocking on a <see cref="ManualResetEvent"/> with a 5-second timeout while the
///   activation completes on a system thread.
/// </summary>
public sealed class ProcessLoopbackCapture : IAudioCaptureSource
{
    /// <summary>
    /// These fields are assigned only after every activation and initialisation call in Start() has
    /// succeeded.
    /// </summary>
    private IAudioClient? _audioClient;
    private IAudioCaptureClient? _captureClient;
    private EventWaitHandle? _bufferEvent;
    private Thread? _pumpThread;
    private volatile bool _running;
    /// <summary>
    /// Set by Stop and polled by the pump; separate from _running, which the pump clears on exit.
    /// </summary>
    private volatile bool _stopRequested;
    private readonly uint _targetPid;
    private readonly bool _includeTree;

    /// <summary>
    /// Fixed 48 kHz / 16-bit / stereo PCM. Start() initialises the stream with exactly this format,
    /// and downstream consumers see it as Format.
    /// </summary>
    public WaveFormat Format { get; } = new WaveFormat(48_000, 16, 2);
    public bool IsRunning => _running;
    public string SourceName { get; }

    public event Action<AudioChunk>? DataAvailable;
    public event Action<Exception?>? Stopped;

    /// <summary>
    /// Construct against the process whose PID is supplied. Setting
    /// <paramref name="includeTree"/> to false captures audio ONLY from that
    /// process, not from its child processes.
    /// </summary>
    public ProcessLoopbackCapture(int targetPid, bool includeTree = true)
    {
        // The activation API is Windows 10 2004 only, so fail fast at the call
        // site rather than getting a confusing async failure later.
        if (Environment.OSVersion.Version.Build < 19041)
            throw new PlatformNotSupportedException(
                "Process loopback requires Windows 10 2004 (build 19041) or newer.");

        _targetPid = (uint)targetPid;
        _includeTree = includeTree;
        SourceName = $"process-loopback pid={targetPid} ({(includeTree ? "include" : "exclude")}-tree)";
    }

    public void Start()
    {
        if (_running) return;
        // Reset so a Start after an earlier Stop runs the pump loop again.
        _stopRequested = false;

        var client = ActivateProcessLoopbackClient(_targetPid, _includeTree);

        // Initialize a 48 kHz / 16-bit / stereo shared-mode loopback stream.
        var fmt = WAVEFORMATEX.Pcm(Format.SampleRate, Format.BitsPerSample, Format.Channels);
        // The buffer duration is in 100 ns units: 200 × 10,000 = 2,000,000 units = 200 ms.
        client.Initialize(
            AUDCLNT_SHAREMODE_SHARED,
            AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK,
            200 * 10_000L,               // 200 ms
            0,
            ref fmt,
            IntPtr.Zero);

        // Event-driven pump: the OS signals this handle whenever a buffer is ready.
        var bufferEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        // The event handle is registered before client.Start(), since an event-callback stream
        // signals through it from the start.
        client.SetEventHandle(bufferEvent.SafeWaitHandle.DangerousGetHandle());

        var iid = ProcessLoopbackInterop.IID_IAudioCaptureClient;
        var capture = (IAudioCaptureClient)client.GetService(ref iid);

        client.Start();

        // Fields are published before _running and the pump thread start, so PumpLoop can
        // dereference them without null checks.
        _audioClient = client;
        _captureClient = capture;
        _bufferEvent = bufferEvent;
        _running = true;

        // A background thread does not keep the process alive. Highest priority helps the pump
        // drain packets before the 200 ms buffer fills.
        _pumpThread = new Thread(PumpLoop)
        {
            Name = "veldalio-process-loopback",
            IsBackground = true,
            Priority = ThreadPriority.Highest,
        };
        _pumpThread.Start();
    }

    private void PumpLoop()
    {
        Exception? err = null;
        var capture = _captureClient!;
        var bufferEvent = _bufferEvent!;
        // 2 channels × 2 bytes = 4 bytes per frame, so 480 frames become 1,920 bytes. The starting
        // scratch size is 192,000 B/s ÷ 2 = 96,000 bytes.
        int frameBytes = Format.BlockAlign;
        // 0.5 s scratch buffer, grown when a packet is larger.
        byte[] scratch = new byte[Format.AverageBytesPerSecond / 2];
        try
        {
            while (!_stopRequested)
            {
                // On timeout the loop only re-checks _stopRequested. This bounds how long the pump
                // can ignore a stop to about 500 ms.
                if (!bufferEvent.WaitOne(500)) continue;     // timeout 500 ms, recheck stop flag
                capture.GetNextPacketSize(out uint packetSize);
                // Drains every queued packet per wake, since one auto-reset signal can stand for
                // several packets.
                while (packetSize > 0)
                {
                    // Every GetBuffer is matched by ReleaseBuffer(frames) below, even when it
                    // yields zero bytes.
                    capture.GetBuffer(out var srcPtr, out uint frames, out uint flags, out _, out ulong qpc);
                    int bytes = (int)frames * frameBytes;
                    if (bytes > 0)
                    {
                        // The scratch buffer only grows, and it is reused for every packet.
                        if (scratch.Length < bytes)
                            scratch = new byte[bytes];
                        // The OS may flag a buffer as silent. When it's silent we copy
                        // zeros — the underlying capture buffer may still contain
                        // stale content.
                        if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                            Array.Clear(scratch, 0, bytes);
                        else
                            Marshal.Copy(srcPtr, scratch, 0, bytes);

                        bool discontinuity = (flags & AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY) != 0;
                        // The scratch buffer is reused, so a chunk's contents are valid only until
                        // the handler returns.
                        DataAvailable?.Invoke(new AudioChunk(
                            buffer: scratch,
                            bytes: bytes,
                            qpcPosition: (long)qpc,
                            discontinuity: discontinuity));
                    }
                    capture.ReleaseBuffer(frames);
                    capture.GetNextPacketSize(out packetSize);
                }
            }
        }
        catch (Exception ex)
        {
            // Any COM failure ends the pump and is reported through Stopped rather than thrown.
            err = ex;
        }
        finally
        {
            // This runs once per pump run, on the pump thread: the client is stopped and Stopped
            // is raised with null on a clean exit.
            _running = false;
            try { _audioClient?.Stop(); } catch { /* idempotent */ }
            Stopped?.Invoke(err);
        }
    }

    /// <summary>
    /// If Start never ran, there is no thread or event, so this only sets the flag. The Join waits
    /// at most 3 s, and the thread reference is dropped either way.
    /// </summary>
    public void Stop()
    {
        _stopRequested = true;
        // Signalling before Join lets the pump see the flag at once instead of after up to 500 ms.
        _bufferEvent?.Set();    // break a parked WaitOne so the pump wakes now, not at the timeout
        _pumpThread?.Join(3000);
        _pumpThread = null;
    }

    /// <summary>
    /// Stops the pump before releasing the COM objects it uses. The capture client, obtained from
    /// the audio client, is released first.
    /// </summary>
    public void Dispose()
    {
        Stop();
        if (_captureClient != null)
        {
            Marshal.FinalReleaseComObject(_captureClient);
            _captureClient = null;
        }
        if (_audioClient != null)
        {
            Marshal.FinalReleaseComObject(_audioClient);
            _audioClient = null;
        }
        _bufferEvent?.Dispose();
        _bufferEvent = null;
    }

    // ── Activation ────────────────────────────────────────────────────────────

    private static IAudioClient ActivateProcessLoopbackClient(uint pid, bool includeTree)
    {
        // 1. Build the activation parameters and wrap them in a PropVariantBlob.
        var activationParams = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = AUDCLNT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
            ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
            {
                TargetProcessId = pid,
                ProcessLoopbackMode = includeTree
                    ? PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
                    : PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE,
            },
        };

        // pBlobData points into structPtr, so both allocations stay alive until the activation
        // wait below has ended.
        int structSize = Marshal.SizeOf(typeof(AUDIOCLIENT_ACTIVATION_PARAMS));
        IntPtr structPtr = Marshal.AllocHGlobal(structSize);
        IntPtr pvBlobPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariantBlob)));
        try
        {
            Marshal.StructureToPtr(activationParams, structPtr, fDeleteOld: false);
            var blob = new PropVariantBlob
            {
                vt = VT_BLOB,
                cbSize = (uint)structSize,
                pBlobData = structPtr,
            };
            // Marshals the VT_BLOB PROPVARIANT whose pointer ActivateAudioInterfaceAsync receives.
            Marshal.StructureToPtr(blob, pvBlobPtr, fDeleteOld: false);

            // 2. Kick off async activation. The IAgileObject implementation matters:
            //    the completion callback can land on any apartment.
            var handler = new ActivationHandler();
            var iid = ProcessLoopbackInterop.IID_IAudioClient;
            ProcessLoopbackInterop.ActivateAudioInterfaceAsync(
                VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK,
                ref iid,
                pvBlobPtr,
                handler,
                out _);

            // 3. Wait (5 s ceiling) for the completion event.
            if (!handler.Done.WaitOne(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("ActivateAudioInterfaceAsync did not complete within 5s.");

            // ThrowExceptionForHR ignores non-negative values. A non-zero success code therefore
            // falls through to the null check.
            if (handler.HResult != 0) Marshal.ThrowExceptionForHR(handler.HResult);
            return (IAudioClient)(handler.Activated
                ?? throw new InvalidOperationException("Activation returned no IAudioClient."));
        }
        finally
        {
            Marshal.FreeHGlobal(pvBlobPtr);
            Marshal.FreeHGlobal(structPtr);
        }
    }

    /// <summary>
    /// Fields are written on the completion thread and read only after Done is signalled.
    /// </summary>
    private sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEvent Done = new(false);
        public int HResult;
        public object? Activated;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                // The HRESULT of a thrown exception is stored instead, so the caller rethrows it
                // as a COM error.
                operation.GetActivateResult(out HResult, out var punk);
                Activated = punk;
            }
            catch (Exception ex)
            {
                HResult = ex.HResult;
            }
            finally
            {
                Done.Set();
            }
        }
    }
}
