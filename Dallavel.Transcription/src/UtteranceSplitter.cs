namespace Dallavel.Transcription;

public sealed record UtteranceOptions(
    double MaxSeconds = 15,       // a cut always lands somewhere
    double MinSeconds = 2,        // a pause this early is not worth cutting at
    double PauseSeconds = 0.4,    // quieter than this for at least this long
    double FloorDb = -50,         // but never be fooled by the faintest passage
    double AboveNoiseDb = 6,      // cut at this far above the room once it is calm
    double PadSeconds = 0.2,      // keep a breath on both ends
    double FrameSeconds = 0.05);

// Splits a span into utterances no longer than MaxSeconds, so Whisper is never
// asked for more than its attention window at a time.
//
// Cuts prefer the quiet between words. When there is no pause at all, the cut
// falls at the quietest frame in the second half of the window and the span is
// split anyway.
public static class UtteranceSplitter
{
    public static List<AudioSpan> Split(
        ReadOnlySpan<float> samples, AudioSpan span,
        int sampleRate = 16000,
        UtteranceOptions? options = null)
    {
        var o = options ?? new UtteranceOptions();
        // At the defaults a frame is 0.05 s × 16000 = 800 samples; never fewer than one.
        int frame = Math.Max(1, (int)Math.Round(o.FrameSeconds * sampleRate));
        int frames = span.Length / frame;
        var cuts = new List<AudioSpan>();

        // Every branch appends through Emit, which drops anything that
        // covers no audio at all.
        void Emit(int fromFrame, int toFrame)
        {
            int start = span.Start + fromFrame * frame;
            // The piece reaching the last frame also takes the unmeasured remainder up to
            // span.End.
            int end = toFrame >= frames ? span.End : span.Start + toFrame * frame;
            if (end > start) cuts.Add(new AudioSpan(start, end - start));
        }

        if (frames == 0) // under one frame, nothing to find a pause in
        {
            if (span.Length > 0) cuts.Add(span);
            return cuts;
        }

        // RMS level of each frame.
        var level = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            var slice = samples.Slice(span.Start + f * frame, frame);
            foreach (var s in slice) sum += s * (double)s;
            level[f] = Math.Sqrt(sum / frame);
        }

        // The noise floor (10th percentile) plus a margin over it, capped
        // at a quarter of the median so a mostly loud span cannot push the
        // threshold up to speech, and never below FloorDb.
        var sorted = (double[])level.Clone();
        Array.Sort(sorted);
        // E.g. a 10th percentile of 0.002 × 2 (about 6 dB) = 0.004 and a median of 0.1 / 4 = 0.025
        // give 0.004; the floor, 10^-2.5 ≈ 0.0032, is lower, so 0.004 is the threshold.
        double quiet = Math.Min(
            sorted[frames / 10] * Math.Pow(10, o.AboveNoiseDb / 20),
            sorted[frames / 2] / 4);
        double threshold = Math.Max(Math.Pow(10, o.FloorDb / 20), quiet);

        // Defaults give 300 frames max, 40 min, 8 for a pause and 4 of padding; min stays below
        // max so each window has frames to search.
        int maxFrames = Math.Max(2, (int)Math.Round(o.MaxSeconds / o.FrameSeconds));
        int minFrames = Math.Min(maxFrames - 1,
            Math.Max(1, (int)Math.Round(o.MinSeconds / o.FrameSeconds)));
        int pauseFrames = Math.Max(1, (int)Math.Round(o.PauseSeconds / o.FrameSeconds));
        int pad = (int)Math.Round(o.PadSeconds / o.FrameSeconds);

        int from = 0;
        while (from < frames)
        {
            int to = Math.Min(frames, from + maxFrames);
            int mid = -1, midEnd = -1;

            for (int f = from + minFrames; f < to && mid < 0; f++)
            {
                if (level[f] >= threshold) continue;
                int e = f;
                while (e < frames && level[e] < threshold) e++;
                // Shorter quiet runs are skipped whole; a pause may run past the window end.
                if (e - f >= pauseFrames) { mid = f; midEnd = e; break; }
                f = e;
            }

            if (mid >= 0)
            {
                Emit(from, Math.Min(midEnd, mid + pad));
                // The next piece starts pad frames before the pause ends, never before this one's
                // end; a pause reaching the span's end finishes the split.
                from = midEnd >= frames ? frames : Math.Max(mid + pad, midEnd - pad);
            }
            else if (to >= frames)
            {
                Emit(from, frames);
                break;
            }
            else
            {
                int at = from + maxFrames / 2;
                for (int f = at; f < to; f++)
                    if (level[f] < level[at]) at = f;
                // Guarantees the loop advances at least one frame.
                at = Math.Max(at, from + 1);
                Emit(from, at);
                from = at;
            }
        }
        return cuts;
    }
}
