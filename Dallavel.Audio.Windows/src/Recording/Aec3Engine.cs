/*
 * Cancels echo from the microphone signal, using system audio as the reference, by calling a
 * native AEC3 library through P/Invoke. TryCreate makes one 48 kHz mono native handle and sets a
 * fixed stream delay on it. AnalyzeReference and ProcessCapture each downmix incoming 48 kHz
 * stereo PCM16 into their own sample queue. Each passes whole 480-sample frames to the native side
 * and keeps the remainder for the next call. Capture output is expanded back to stereo in a reused
 * array, and after Dispose both methods return without processing.
 */
using System.Runtime.InteropServices;

namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// Raw P/Invoke surface over webrtc_aec3.dll。
/// </summary>
internal static partial class Aec3Native
{
    /// <summary>
    /// Shared by every import below; the runtime's native library probing supplies the platform
    /// file extension.
    /// </summary>
    private const string Dll = "webrtc_aec3";

    // 生命周期：create（失败返回 null） / destroy
    [LibraryImport(Dll, EntryPoint = "aec3_create")]
    internal static partial nint aec3_create(int sampleRate, int numChannels);

    [LibraryImport(Dll, EntryPoint = "aec3_destroy")]
    internal static partial void aec3_destroy(nint handle);

    // 回环延迟提示——详见 Aec3Engine（默认 100 ms）
    [LibraryImport(Dll, EntryPoint = "aec3_set_stream_delay_ms")]
    internal static partial void aec3_set_stream_delay_ms(nint handle, int delayMs);

    // 10 ms 帧（480 个采样 @ 48 kHz）、单声道 int16，原位处理。
    [LibraryImport(Dll, EntryPoint = "aec3_process_reverse_int16")]
    internal static partial int aec3_process_reverse_int16(
        nint handle, ReadOnlySpan<short> data, int frames, int channels);

    /// <summary>
    /// Unlike the reverse call, this takes a writable span: the cancelled samples come back in the
    /// same frame, and ProcessCapture then reads them from fr.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "aec3_process_capture_int16")]
    internal static partial int aec3_process_capture_int16(
        nint handle, Span<short> data, int frames, int channels);
}

/// <summary>
/// 麦克风侧 AEC3：系统音频作为参考，从麦克风信号中消除回声。
/// </summary>
public sealed class Aec3Engine : IAec3Engine, IDisposable
{
    /// <summary>
    /// Set to zero by Dispose; both processing methods check it first.
    /// </summary>
    private nint _handle;

    private const int SampleRate = 48_000;
    private const int FrameSamples = 480; // 10 ms
    // 麦克风收到的回声比回环参考晚约 100 ms。
    private const int DefaultDelayMs = 100;
    /// <summary>
    /// Mono sample queues, one per direction, that hold samples short of a full frame between
    /// calls.
    /// </summary>
    private readonly System.Collections.Generic.List<short> _refBuf = new(), _capBuf = new();
    /// <summary>
    /// Returned by reference from ProcessCapture, so its contents hold only until the next call; it
    /// is replaced with a larger array when a call produces more output.
    /// </summary>
    private byte[] _outScratch = new byte[15360];

    private Aec3Engine(nint handle) => _handle = handle;

    /// <summary>
    /// fail-open：原生创建返回 null → 返回 null（调用方原样直通）。故意抓窄
    /// 异常 —— 只有"库不存在/无法加载" 才是受控的禁用原因；诸如 AccessViolation 之类
    /// 的崩溃需要报出来，而不是悄悄变成"AEC 被禁用"。
    /// </summary>
    public static Aec3Engine? TryCreate(Action<string>? log = null)
    {
        try
        {
            // One channel, because both directions are downmixed to mono before reaching the
            // native side.
            nint h = Aec3Native.aec3_create(SampleRate, 1);
            if (h == nint.Zero) { log?.Invoke("aec3_create failed — running without AEC"); return null; }
            Aec3Native.aec3_set_stream_delay_ms(h, DefaultDelayMs);
            log?.Invoke($"AEC3 engine created (48 kHz mono, delay={DefaultDelayMs} ms)");
            return new Aec3Engine(h);
        }
        catch (DllNotFoundException) { log?.Invoke("webrtc_aec3.dll not found — running without AEC"); return null; }
    }

    /// <summary>
    /// 远端（系统）音频 → 参考。输入为 48 kHz PCM16 立体声；
    /// 降混成单声道，按 10 ms 整帧送入 process_reverse。
    /// 不足 10 ms 的部分留待下次凑整。
    /// </summary>
    public void AnalyzeReference(byte[] pcm, int bytes)
    {
        if (_handle == nint.Zero) return;
        DownmixInto(_refBuf, pcm, bytes);
        Span<short> fr = stackalloc short[FrameSamples];
        // Example: 960 bytes of stereo (240 frames) into an empty queue leaves 240 samples and the
        // loop does not run; a second such call reaches 480 and feeds one frame.
        while (_refBuf.Count >= FrameSamples)
        {
            // Taken afresh on each pass because RemoveRange shifts the remaining samples and
            // shortens the list.
            Span<short> all = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_refBuf);
            all[..FrameSamples].CopyTo(fr);
            _refBuf.RemoveRange(0, FrameSamples);
            Aec3Native.aec3_process_reverse_int16(_handle, fr, FrameSamples, 1);
        }
    }

    /// <summary>
    /// 麦克风侧 → 返回 AEC 后的 stereo int16 bytes。每凑满一帧调用
    /// aec3_process_capture_int16，输出写回 scratch 缓冲。调用方通过 outputBytes 取出
    /// 实际输出长度。凑不满帧则返回 null。
    /// </summary>
    public byte[]? ProcessCapture(byte[] pcm, int bytes, out int outputBytes)
    {
        outputBytes = 0;
        if (_handle == nint.Zero) return null;
        DownmixInto(_capBuf, pcm, bytes);
        // Leftover samples stay queued for the next call.
        if (_capBuf.Count < FrameSamples) return null;
        int frames = _capBuf.Count / FrameSamples;
        // Each mono sample becomes 4 bytes (the same value in L and R). Example: 1000 queued
        // samples give 2 frames and 3840 bytes, and 40 samples stay queued.
        outputBytes = frames * FrameSamples * 4; // stereo int16
        if (_outScratch.Length < outputBytes) _outScratch = new byte[outputBytes];
        Span<short> fr = stackalloc short[FrameSamples];
        int off = 0;
        for (int f = 0; f < frames; f++)
        {
            Span<short> all = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_capBuf);
            all[..FrameSamples].CopyTo(fr);
            _capBuf.RemoveRange(0, FrameSamples);
            Aec3Native.aec3_process_capture_int16(_handle, fr, FrameSamples, 1);
            for (int i = 0; i < FrameSamples; i++)
            {
                // Each sample is written little-endian (low byte, then high byte) twice, once for
                // each channel.
                short s = fr[i];
                _outScratch[off]     = (byte)s;
                _outScratch[off + 1] = (byte)(s >> 8);
                _outScratch[off + 2] = (byte)s;
                _outScratch[off + 3] = (byte)(s >> 8);
                off += 4;
            }
        }
        return _outScratch;
    }

    private static void DownmixInto(System.Collections.Generic.List<short> target, byte[] pcm, int bytes)
    {
        // 4 bytes per stereo PCM16 frame; trailing bytes that do not fill a frame are dropped, not
        // carried over.
        int frames = bytes / 4;
        for (int f = 0; f < frames; f++)
        {
            int l = BitConverter.ToInt16(pcm, f * 4);
            int r = BitConverter.ToInt16(pcm, f * 4 + 2);
            // The sum is done in int, so two loud samples cannot overflow; for example 30000 and
            // 30000 give 30000.
            target.Add((short)((l + r) / 2));
        }
    }

    public void Dispose()
    {
        // Zeroing the handle makes a repeated Dispose do nothing.
        if (_handle != nint.Zero) { Aec3Native.aec3_destroy(_handle); _handle = nint.Zero; }
    }
}
