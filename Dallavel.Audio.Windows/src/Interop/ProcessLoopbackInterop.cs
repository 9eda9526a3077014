/*
 * Declares the constants, structs and COM interfaces for capturing the audio of one process tree
 * through WASAPI. In the Windows API these fit together as follows. AUDIOCLIENT_ACTIVATION_PARAMS
 * is wrapped in a PropVariantBlob tagged VT_BLOB and passed with the virtual device path to
 * ActivateAudioInterfaceAsync. The completion handler then reads an IAudioClient from
 * GetActivateResult. That client is initialized with a WAVEFORMATEX and stream flags, and its
 * GetService yields an IAudioCaptureClient that drains packets.
 */
using System;
using System.Runtime.InteropServices;

namespace Dallavel.Audio.Windows.Interop;

// P/Invoke and COM declarations for process-loopback capture.
internal static class ProcessLoopbackInterop
{
    /// <summary>
    /// This is a virtual device path, not an endpoint ID: activation targets process loopback
    /// instead of a physical device.
    /// </summary>
    public const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = @"VAD\Process_Loopback";

    public const int AUDCLNT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;
    /// <summary>
    /// INCLUDE captures the target process and its children; EXCLUDE captures every process except
    /// that tree.
    /// </summary>
    public const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
    public const int PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1;

    public const int AUDCLNT_SHAREMODE_SHARED = 0;

    public const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
    /// <summary>
    /// With the event-callback flag, SetEventHandle must be given an event before Start so the
    /// client can signal when packets are ready.
    /// </summary>
    public const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;

    /// <summary>
    /// These bits are combined in the bufferFlags output of GetBuffer; with SILENT set, the packet
    /// is to be treated as zeros whatever the buffer holds.
    /// </summary>
    public const uint AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY = 0x00000001;
    public const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x00000002;
    public const uint AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR = 0x00000004;

    public const ushort VT_BLOB = 65;

    /// <summary>
    /// These are static but not readonly because they are passed as ref Guid, and C# rejects a ref
    /// to a readonly field outside a constructor.
    /// </summary>
    public static Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    public static Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    // Asynchronous activation: the result is delivered through the completion handler.
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    [StructLayout(LayoutKind.Sequential)]
    public struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;

        public static WAVEFORMATEX Pcm(int sampleRate, int bits, int channels)
        {
            // For 48000 Hz, 16 bits and 2 channels: blockAlign = 2*16/8 = 4 bytes per frame, and
            // nAvgBytesPerSec = 48000*4 = 192000. Tag 1 is plain PCM, so cbSize is 0.
            var blockAlign = (ushort)(channels * bits / 8);
            return new WAVEFORMATEX
            {
                wFormatTag = 1,
                nChannels = (ushort)channels,
                nSamplesPerSec = (uint)sampleRate,
                nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
                nBlockAlign = blockAlign,
                wBitsPerSample = (ushort)bits,
                cbSize = 0,
            };
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        public int ActivationType;
        public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
    {
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// The out activateResult is a separate HRESULT for the activation itself and must be
        /// checked; the call can succeed while activation failed.
        /// </summary>
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    /// <summary>COM marker: the object may be called from any apartment.</summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgileObject
    {
    }

    /// <summary>
    /// Methods must stay in native vtable order, because COM calls them by slot; reordering or
    /// removing one calls the wrong native method.
    /// </summary>
    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioCaptureClient
    {
        void GetBuffer(out IntPtr dataBuffer, out uint numFramesToRead, out uint bufferFlags, out ulong devicePosition, out ulong qpcPosition);
        /// <summary>
        /// Each GetBuffer must be matched by ReleaseBuffer with the number of frames consumed
        /// before the next GetBuffer.
        /// </summary>
        void ReleaseBuffer(uint numFramesRead);
        void GetNextPacketSize(out uint numFramesInNextPacket);
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioClient
    {
        void Initialize(int shareMode, uint streamFlags, long hnsBufferDuration, long hnsPeriodicity, ref WAVEFORMATEX pFormat, IntPtr audioSessionGuid);
        void GetBufferSize(out uint bufferFrameCount);
        void GetStreamLatency(out long hnsLatency);
        void GetCurrentPadding(out uint padding);
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so an unsupported format does not throw and S_FALSE
        /// with a closest match stays distinguishable from S_OK.
        /// </summary>
        [PreserveSig]
        int IsFormatSupported(int shareMode, ref WAVEFORMATEX pFormat, out IntPtr closestMatch);
        /// <summary>
        /// The returned pointer is a WAVEFORMATEX allocated by COM, to be released with
        /// CoTaskMemFree.
        /// </summary>
        void GetMixFormat(out IntPtr deviceFormatPointer);
        void GetDevicePeriod(out long defaultDevicePeriod, out long minimumDevicePeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(IntPtr eventHandle);
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetService(ref Guid interfaceId);
    }

    /// <summary>
    /// Mirrors a PROPVARIANT that holds a BLOB: an 8-byte header, cbSize, then the data pointer;
    /// _pad places pBlobData at offset 16 as in a 64-bit PROPVARIANT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PropVariantBlob
    {
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        public uint cbSize;
        private uint _pad;
        public IntPtr pBlobData;
    }
}
