/*
 * Encodes 48 kHz stereo PCM16 into AAC tracks of a single MP4 file through a Media Foundation sink
 * writer. Start creates the writer and adds one AAC stream for each enabled source. WriteSystem
 * and WriteMic wrap each buffer in a sample stamped from that track's running frame count, and
 * FinalizeFile completes the file. One lock guards every member, and writes before Start or after
 * finalization are ignored.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Dallavel.Audio.Windows.Writer;

/// <summary>
/// 用 Media Foundation 同时写两条 AAC 音轨到一个 .m4a。
///
/// - 输入是 48 kHz stereo PCM16，由 <see cref="PcmConverter"/> 完成格式归一化。
/// - 样本时间戳按连续帧数计算，而不是墙钟时间。
/// - 系统录音和麦克风录音可以按所选来源独立启用，不会因为只录一个来源而写出静默轨。
/// </summary>
public sealed class MfDualTrackWriter(string path, bool includeMic = true, bool includeSystem = true) : IDualTrackWriter
{
    // 及时落盘：让 SinkWriter 不要节流，防止崩溃/强杀丢整段录制。
    // 平均码率限制为 16 kbps，语音够用，文件体积也小。
    private const int AacBytesPerSecond = 16_000;

    private static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new("150FF23F-4ABC-478B-AC4F-E1916FBA1CCA");
    private static readonly Guid MFTranscodeContainerType_FMPEG4 = new("9BA876F1-419F-4B77-A1E0-35959D9D4004");
    private static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08B845D8-2B74-4AFE-9D53-BE16D2D5AE4F");
    private static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1AAB75C8-CFEF-451C-AB95-AC034B8E1731");

    /// <summary>
    /// Both the declared input type and the AAC output parameters come from this format; its
    /// BlockAlign of 4 turns byte counts into frames in Write.
    /// </summary>
    private static readonly WaveFormat PcmFormat = new(48000, 16, 2);

    private readonly string _path = path;
    private readonly bool _includeMic = includeMic;
    private readonly bool _includeSystem = includeSystem;

    private IMFSinkWriter? _writer;
    private long _systemFrames; // 已送入编码器的帧数（48kHz）。
    private long _micFrames;
    private bool _finalized;
    private readonly object _lock = new();
    /// <summary>
    /// -1 marks a track that is not recorded; Write returns early for a negative index, so data for
    /// that source is dropped.
    /// </summary>
    private int _systemStream = -1;
    private int _micStream = -1;

    public (double SystemSeconds, double MicSeconds) WrittenSeconds
    {
        get { lock (_lock) return (_systemFrames / 48000.0, _micFrames / 48000.0); }
    }

    public void Start()
    {
        lock (_lock)
        {
            // A second Start call does nothing.
            if (_writer != null) return;
            // Media Foundation must be started before any of its objects are created below.
            MediaFoundationApi.Startup();

            IMFAttributes? attrs = MediaFoundationApi.CreateAttributes(2);
            attrs.SetGUID(MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_FMPEG4);
            // 禁用 sink writer 的节流，样本一编码就尽快落盘。
            attrs.SetUINT32(MF_SINK_WRITER_DISABLE_THROTTLING, 1);

            MediaFoundationInterop.MFCreateSinkWriterFromURL(_path, null, attrs, out IMFSinkWriter writer);
            Marshal.ReleaseComObject(attrs);

            if (!_includeMic && !_includeSystem)
            {
                throw new InvalidOperationException(Dallavel.Core.Logic.Bilingual.Pick("至少需要一个录音音源", "At least one audio source is needed to record"));
            }
            // Streams are added system first, then mic, so when both are enabled the system track
            // comes first in the file.
            _systemStream = _includeSystem ? AddAacStream(writer) : -1;
            _micStream = _includeMic ? AddAacStream(writer) : -1;

            // _writer is assigned only after BeginWriting, so Write ignores calls until every
            // stream is fully configured.
            writer.BeginWriting();
            _writer = writer;
        }
    }

    private static int AddAacStream(IMFSinkWriter writer)
    {
        MediaType outType = new()
        {
            MajorType = MediaTypes.MFMediaType_Audio,
            SubType = AudioSubtypes.MFAudioFormat_AAC,
            SampleRate = PcmFormat.SampleRate,
            ChannelCount = PcmFormat.Channels,
            BitsPerSample = PcmFormat.BitsPerSample
        };
        // Sets the average output byte rate on the AAC type, here 16000 bytes per second.
        outType.MediaFoundationObject.SetUINT32(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AacBytesPerSecond);
        writer.AddStream(outType.MediaFoundationObject, out int streamIndex);

        IMFMediaType inType = MediaFoundationApi.CreateMediaTypeFromWaveFormat(PcmFormat);
        // Declaring PCM input while the stream's output is AAC makes the sink writer encode each
        // sample it receives.
        writer.SetInputMediaType(streamIndex, inType, null);

        // Released once the writer has been given them; the writer keeps its own references.
        Marshal.ReleaseComObject(outType.MediaFoundationObject);
        Marshal.ReleaseComObject(inType);
        return streamIndex;
    }

    public void WriteSystem(byte[] pcm, int bytes) => Write(_systemStream, ref _systemFrames, pcm, bytes);
    public void WriteMic(byte[] pcm, int bytes) => Write(_micStream, ref _micFrames, pcm, bytes);

    private void Write(int stream, ref long frameCounter, byte[] pcm, int bytes)
    {
        lock (_lock)
        {
            if (_writer == null || _finalized || stream < 0 || bytes <= 0) return;

            int frames = bytes / PcmFormat.BlockAlign;
            // 时间戳由已写入的连续帧数得出，而不是墙钟时间，因此样本时间戳单调递增。
            long sampleTime = frameCounter * 10_000_000L / PcmFormat.SampleRate;
            // Times are in 100 ns units. Example: after 48000 frames the sample time is 10,000,000
            // (1 s), and a 3840-byte buffer is 960 frames, lasting 200,000 (20 ms).
            long duration = (long)frames * 10_000_000L / PcmFormat.SampleRate;

            IMFMediaBuffer buffer = MediaFoundationApi.CreateMemoryBuffer(bytes);
            try
            {
                buffer.Lock(out IntPtr ptr, out _, out _);
                Marshal.Copy(pcm, 0, ptr, bytes);
                buffer.Unlock();
                buffer.SetCurrentLength(bytes);

                IMFSample sample = MediaFoundationApi.CreateSample();
                try
                {
                    sample.AddBuffer(buffer);
                    sample.SetSampleTime(sampleTime);
                    sample.SetSampleDuration(duration);
                    _writer.WriteSample(stream, sample);
                }
                finally { Marshal.ReleaseComObject(sample); }
            }
            finally { Marshal.ReleaseComObject(buffer); }
            // The counter advances only after WriteSample returns, so a throwing write leaves the
            // timeline unchanged.
            frameCounter += frames;
        }
    }

    public void FinalizeFile()
    {
        lock (_lock)
        {
            if (_writer == null || _finalized) return;
            _finalized = true;
            // _finalized is set before this call, so a failed finalize is not retried and later
            // writes are dropped; only the one filtered COM error is swallowed, and any other
            // propagates.
            try { _writer.DoFinalize(); }
            catch (COMException ex) when (ex.HResult == unchecked((int)0xC00D4A44)) { }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_writer != null)
            {
                // Finalizes the file if FinalizeFile never ran, swallowing any error so the COM
                // writer is still released.
                if (!_finalized) { try { _writer.DoFinalize(); } catch { /* 盘满/其他情况也尽量收尾 */ } _finalized = true; }
                Marshal.ReleaseComObject(_writer);
                _writer = null;
            }
        }
    }
}
