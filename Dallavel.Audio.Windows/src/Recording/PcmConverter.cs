/*
 * Turns device capture buffers in any supported PCM or float layout into 48 kHz stereo 16-bit
 * little-endian. The constructor validates the format and precomputes the ratio of source rate to
 * 48 kHz. To48kS16Stereo reads each frame as a float L/R pair on the 16-bit scale through
 * ReadFrame and ReadSample. It copies that pair straight through or resamples it by linear
 * interpolation, and WriteFrame clamps it into a reused scratch buffer. Phase and the previous
 * frame persist across calls, so one instance must be fed a single stream's buffers in order.
 */
using NAudio.Wave;

namespace Dallavel.Audio.Windows.Recording;

/// <summary>
/// 把设备原生 PCM（任意采样率 / 位深 / 声道数）原始缓冲块转换成
/// 稳定的写出格式（PCM 48 kHz stereo s16le）。在系统（回环）和麦克风采集线程上运行。
///
/// 声道处理：单声道复制成 L/R；立体声原样保留；
/// 更多声道（例如 5.1 USB 设备）→ 全部声道平均成单声道、再复制成双声道。
/// 支持 float32（IEEE754）和 s16/s24/s32；其他格式在构造时拒绝。
/// 采样率不同时用线性插值重采样，相位跨块保留。
/// </summary>
public sealed class PcmConverter
{
    private const int TargetRate = 48_000;

    public int SourceRate { get; }
    /// <summary>
    /// Reused output buffer, replaced with a larger one when a call needs more; the returned array
    /// is overwritten by the next call.
    /// </summary>
    private byte[] _scratch = new byte[192_000];
    private readonly bool _isFloat;
    private readonly int _channels, _bytesPerSample;
    private readonly double _step;
    private double _phase;            // [0,1) 跨块保留的重采样相位
    // 上一输入帧的值，用于跨块线性插值。
    private float _prevL, _prevR;
    /// <summary>
    /// The first frame seen on the resampling path seeds the previous frame, so early output is not
    /// interpolated from zero.
    /// </summary>
    private bool _hasPrev;

    public PcmConverter(WaveFormat source)
    {
        // Media Foundation 在一些 Windows 机器上会把同一硬件输出格式报告成
        // WAVE_FORMAT_EXTENSIBLE（子类型 GUID 中编码了实际的编码方式）。
        // 这保留了支持的 PCM 子类型，同时继续拒绝未知的扩展编码。
        if (source is WaveFormatExtensible extensible) source = extensible.ToStandardWaveFormat();
        if (source.SampleRate < 8000 || source.SampleRate > 192_000)
            throw new NotSupportedException($"Implausible capture rate {source.SampleRate} Hz.");
        _isFloat = source.Encoding == WaveFormatEncoding.IeeeFloat;
        if (!_isFloat && (source.Encoding != WaveFormatEncoding.Pcm ||
                          source.BitsPerSample is not (16 or 24 or 32)))
            throw new NotSupportedException($"Unsupported bit depth {source.BitsPerSample}.");
        if (_isFloat && source.BitsPerSample != 32)
            throw new NotSupportedException($"Unsupported bit depth {source.BitsPerSample}.");
        _channels = source.Channels;
        if (_channels is < 1 or > 32) throw new NotSupportedException($"Unsupported channel count {_channels}.");
        // For example, 24-bit samples give 3.
        _bytesPerSample = source.BitsPerSample / 8;
        // Rejects padded layouts, such as 24-bit samples in 4-byte containers, since ReadFrame
        // assumes tightly packed samples.
        if (source.BlockAlign != _bytesPerSample * _channels)
            throw new NotSupportedException($"Unsupported capture block alignment.");
        SourceRate = source.SampleRate;
        // Example: a 44100 Hz source gives 0.91875, about 1.088 output frames per input frame.
        _step = SourceRate / (double)TargetRate;
    }

    /// <summary>
    /// 把 <paramref name="input"/> 原生帧转换成 48 kHz stereo s16le，写入内部缓冲并返回；
    /// 只有整数帧被转换，实际长度由 <paramref name="outputBytes"/> 给出。
    /// </summary>
    public byte[] To48kS16Stereo(byte[] input, int inputBytes, out int outputBytes)
    {
        if (inputBytes < 0 || inputBytes > input.Length) throw new ArgumentOutOfRangeException(nameof(inputBytes));
        int srcBlockAlign = _bytesPerSample * _channels;
        // A partial frame throws rather than being buffered for the next call.
        if (inputBytes % srcBlockAlign != 0) throw new ArgumentException("Capture buffer does not contain whole frames.", nameof(inputBytes));
        int frames = inputBytes / srcBlockAlign;

        if (SourceRate == TargetRate)
        {
            outputBytes = frames * 4;
            if (_scratch.Length < outputBytes) _scratch = new byte[outputBytes];
            for (int i = 0; i < frames; i++)
            {
                ReadFrame(input, i, out float cl, out float cr);
                WriteFrame(i, cl, cr);
            }
        }
        else
        {
            // Upper bound on output frames, with 2 spare for phase carried in. Example: 441 frames
            // at step 0.91875 gives 480 + 2 = 482.
            int est = (int)(frames / _step) + 2;
            if (_scratch.Length < est * 4) _scratch = new byte[est * 4];
            int outIdx = 0;
            for (int i = 0; i < frames; i++)
            {
                ReadFrame(input, i, out float cl, out float cr);
                if (!_hasPrev) { _prevL = cl; _prevR = cr; _hasPrev = true; }
                // 线性插值重采样：每个输出帧相位推进 _step，跨过一个输入帧时相位减 1。
                while (_phase < 1.0)
                {
                    // Outputs lie between the previous and the current input frame at fraction t.
                    // Trace with step 0.91875: phase 0.8375 emits one frame, rises to 1.75625 and
                    // exits; subtracting 1 leaves 0.75625 for the next input.
                    float t = (float)_phase;
                    WriteFrame(outIdx++, _prevL + t * (cl - _prevL), _prevR + t * (cr - _prevR)); _phase += _step;
                }
                // Keeping only the fractional remainder lets the next input frame, or the next
                // call, continue at the right offset.
                _phase -= 1.0; _prevL = cl; _prevR = cr;
            }
            outputBytes = outIdx * 4;
        }
        return _scratch;
    }

    private void ReadFrame(byte[] input, int frame, out float l, out float r)
    {
        int offset = frame * _channels * _bytesPerSample;
        if (_channels <= 2)
        {
            l = ReadSample(input, offset);
            // A mono source is duplicated into both channels.
            r = _channels == 2 ? ReadSample(input, offset + _bytesPerSample) : l;
        }
        else
        {
            // 多于两声道（如 5.1 / 7.1 USB 设备）时全部平均成单声道。
            float sum = 0;
            for (int c = 0; c < _channels; c++) sum += ReadSample(input, offset + c * _bytesPerSample);
            l = r = sum / _channels;
        }
    }

    private float ReadSample(byte[] input, int offset)
    {
        if (_isFloat)
        {
            var value = BitConverter.ToSingle(input, offset);
            // Floats in [-1, 1] map to the 16-bit scale; out-of-range values clip, and NaN or
            // infinity become silence.
            return float.IsFinite(value) ? Math.Clamp(value, -1f, 1f) * 32767f : 0f;
        }
        // The 24-bit case packs three bytes into the low 24 bits, then shifting left and right by
        // 8 sign-extends; dividing by 256 rescales to 16 bits (bytes 00 00 80 give -8388608 / 256
        // = -32768). The 32-bit case divides by 65536.
        return _bytesPerSample switch
        {
            2 => BitConverter.ToInt16(input, offset),
            3 => ((input[offset] | (input[offset + 1] << 8) | (input[offset + 2] << 16)) << 8 >> 8) / 256f,
            _ => BitConverter.ToInt32(input, offset) / 65536f
        };
    }

    private void WriteFrame(int frame, float l, float r)
    {
        short sl = ClampToS16(l), sr = ClampToS16(r);
        int offset = frame * 4;
        _scratch[offset] = (byte)sl; _scratch[offset + 1] = (byte)(sl >> 8);
        _scratch[offset + 2] = (byte)sr; _scratch[offset + 3] = (byte)(sr >> 8);
    }

    /// <summary>
    /// Non-finite values become 0, and the final cast truncates toward zero.
    /// </summary>
    private static short ClampToS16(float v) =>
        !float.IsFinite(v) ? (short)0 : v > 32767 ? (short)32767 : v < -32768 ? (short)-32768 : (short)v;
}
