/*
 * Exercises PcmConverter's conversion of 16-bit input in an NAudio WaveFormat to 48 kHz stereo
 * s16. It checks downmixing of more than two channels, resampling by frame count, and refusal of
 * buffers that end partway through a frame.
 */
using Dallavel.Audio.Windows.Recording;
using NAudio.Wave;

namespace Dallavel.Tests.Audio;

public class PcmConverterTests
{
    [Fact]
    public void MoreThanTwoChannelsAreAveragedIntoBothSides()
    {
        // One 48 kHz s16 frame of four channels: 100, 200, 300, 400 → 250 on L and R.
        var input = new byte[8];
        short[] samples = [100, 200, 300, 400];
        Buffer.BlockCopy(samples, 0, input, 0, 8);

        // Eight bytes is one frame of four 16-bit channels, so the output is one stereo frame of 4
        // bytes.
        var pcm = new PcmConverter(new WaveFormat(48000, 16, 4)).To48kS16Stereo(input, 8, out var bytes);

        Assert.Equal(4, bytes);
        Assert.Equal(250, BitConverter.ToInt16(pcm, 0));
        Assert.Equal(250, BitConverter.ToInt16(pcm, 2));
    }

    [Fact]
    public void MonoAt24kHzIsResampledToTwiceTheFrames()
    {
        var input = new byte[480 * 2];
        var pcm = new PcmConverter(new WaveFormat(24000, 16, 1)).To48kS16Stereo(input, input.Length, out var bytes);

        // 480 mono frames at 24 kHz become 960 frames at 48 kHz. At 4 bytes per stereo frame that
        // is 3840 bytes.
        Assert.Equal(960 * 4, bytes);
    }

    [Fact]
    public void PartialFramesAreRejected()
    {
        var converter = new PcmConverter(new WaveFormat(48000, 16, 2));
        // Six bytes is one and a half 4-byte stereo frames, so the converter must reject it.
        Assert.Throws<ArgumentException>(() => converter.To48kS16Stereo(new byte[6], 6, out _));
    }
}
