/*
 * Cuts a sample source into fixed windows that overlap by a carried tail. Each window is stamped
 * with its start time and a KeepUntil time, and the following window takes over the text after
 * that point.
 */
using System.Runtime.CompilerServices;

namespace Dallavel.Transcription;

public readonly record struct PcmChunk(float[] Samples, int Length, TimeSpan Start, TimeSpan KeepUntil, bool IsLast);

/// <summary>
/// Streams bounded PCM windows with overlap. Transcript ownership follows the original stride, so each
/// boundary is recognized twice but emitted once — lower memory without losing text.
/// </summary>
public sealed class PcmChunker
{
    readonly int _chunkSamples;
    readonly int _overlapSamples;
    readonly int _sampleRate;
    public PcmChunker(int chunkSeconds = 600, int overlapSeconds = 1, int sampleRate = 16000)
    {
        if (overlapSeconds >= chunkSeconds) throw new ArgumentException("overlap must be shorter than the chunk");
        _chunkSamples = chunkSeconds * sampleRate;
        _overlapSamples = overlapSeconds * sampleRate;
        _sampleRate = sampleRate;
    }
    public async IAsyncEnumerable<PcmChunk> ChunksAsync(IPcmSampleSource source, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // One buffer is reused for every window, so a consumer must finish with a yielded Samples
        // array before asking for the next one.
        var buffer = new float[_chunkSamples];
        var carry = new float[_overlapSamples];
        var carryLength = 0;
        long consumed = 0;
        var finished = false;
        while (!finished)
        {
            ct.ThrowIfCancellationRequested();
            Array.Copy(carry, buffer, carryLength);
            var filled = carryLength;
            while (filled < buffer.Length)
            {
                var n = await source.ReadSamplesAsync(buffer.AsMemory(filled), ct).ConfigureAwait(false);
                if (n == 0) break;
                filled += n;
            }
            // No new samples after the carry means the source ended exactly at a window edge. The
            // carried overlap is then sent as the last window, because the previous window kept
            // only text before it.
            if (filled <= carryLength && consumed > 0)
            {
                if (filled > 0) yield return new PcmChunk(buffer, filled, TimeSpan.FromSeconds(consumed / (double)_sampleRate), TimeSpan.MaxValue, true);
                break;
            }
            if (filled == 0) { finished = true; break; }
            var last = filled < buffer.Length;
            var start = TimeSpan.FromSeconds(consumed / (double)_sampleRate);
            // With the defaults the stride is 599 s, so the first window starts at 0 and keeps
            // text up to 599 s, and the next window starts at 599 s.
            var keep = last ? TimeSpan.MaxValue : start + TimeSpan.FromSeconds((_chunkSamples - _overlapSamples) / (double)_sampleRate);
            yield return new PcmChunk(buffer, filled, start, keep, last);
            if (last) finished = true;
            else
            {
                Array.Copy(buffer, buffer.Length - _overlapSamples, carry, 0, _overlapSamples);
                carryLength = _overlapSamples;
                consumed += _chunkSamples - _overlapSamples;
            }
        }
    }
}
