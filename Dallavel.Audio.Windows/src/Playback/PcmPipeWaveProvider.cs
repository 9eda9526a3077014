using NAudio.Wave;

namespace Dallavel.Audio.Windows.Playback;

/// <summary>
/// NAudio wave provider that reads PCM from a stream and only ever returns whole
/// frames. The end of the stream ends playback. The stream is borrowed: this type
/// never disposes it.
/// </summary>
public sealed class PcmPipeWaveProvider : IWaveProvider
{
    private Stream _source;

    public PcmPipeWaveProvider(Stream source, WaveFormat format)
    {
        _source = source;
        WaveFormat = format;
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (offset > buffer.Length - count) throw new ArgumentException("Invalid buffer range");
        // The whole-frame rule applies to requests as well as results, so count must be a multiple
        // of BlockAlign.
        if (count % WaveFormat.BlockAlign != 0) throw new ArgumentException("PCM buffer must contain whole frames");

        int total = 0;
        while (total < count)
        {
            // A pipe can return fewer bytes than asked for, so reading repeats until the request
            // is full or the stream ends.
            int read = _source.Read(buffer, offset + total, count - total);
            if (read == 0) break; // end of stream
            total += read;
        }

        // A partial frame at the end of the stream is dropped. With BlockAlign 4, 10 bytes read
        // return 8.
        return total - (total % WaveFormat.BlockAlign);
    }
}
