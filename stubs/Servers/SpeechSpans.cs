// Stand-in of a speech recogniser for the AWS Transcribe and DashScope stand-ins: it finds the voiced
// spans in 16 kHz mono s16le audio (20 ms frames above an energy floor) and writes one word per
// syllable-like energy peak, the word chosen by that peak's zero-crossing rate. The text is computed
// from the samples received; there is no fixed sentence.
namespace Dallavel.Stubs.Servers;

public sealed class SpeechSpans
{
    public sealed record Word(double Start, double End, string Text);

    public sealed record Span(double Start, double End, double Crossings, IReadOnlyList<Word> Words)
    {
        public string Text(bool chinese) => string.Join(chinese ? "" : " ", Words.Select(w => w.Text)) + (chinese ? "。" : ".");
    }

    private const int Rate = 16000;
    private const int Frame = 320;              // 20 ms
    private const double VoicedDb = -42;        // frame level that counts as voice
    private const int HangFrames = 15;          // 300 ms of quiet ends a span
    private const int MinFrames = 5;            // spans under 100 ms are noise

    private static readonly string[] Latin = ["ba", "da", "ga", "ka", "la", "ma", "na", "pa", "sa", "ta", "sha", "fa"];
    private static readonly string[] Han = ["八", "大", "嘎", "卡", "拉", "妈", "那", "怕", "萨", "他", "沙", "发"];

    private readonly bool _chinese;
    private readonly List<short> _pending = [];
    private readonly List<(double Db, double Zcr)> _frames = [];   // frames of the open span
    private long _frameIndex;
    private long _spanStart = -1;
    private int _quiet;
    private double _lastPartial;            // Seconds when DuePartial last gave a span

    public SpeechSpans(bool chinese) => _chinese = chinese;

    /// <summary>Seconds of audio taken in so far.</summary>
    public double Seconds => _frameIndex * Frame / (double)Rate;

    /// <summary>The open span with the words it has so far, at most every 0.5 s of audio; else null.</summary>
    public Span? DuePartial()
    {
        if (Seconds - _lastPartial < 0.5 || _spanStart < 0 || _frames.Count < MinFrames) return null;
        _lastPartial = Seconds;
        return Build(_spanStart, _frames);
    }

    /// <summary>Adds s16le bytes; returns the spans this audio closed.</summary>
    public List<Span> Add(ReadOnlySpan<byte> pcm)
    {
        var closed = new List<Span>();
        for (var i = 0; i + 1 < pcm.Length; i += 2) _pending.Add((short)(pcm[i] | pcm[i + 1] << 8));
        var used = 0;
        while (_pending.Count - used >= Frame)
        {
            double sum = 0;
            var crossings = 0;
            for (var k = 0; k < Frame; k++)
            {
                double s = _pending[used + k] / 32768.0;
                sum += s * s;
                if (k > 0 && (_pending[used + k] >= 0) != (_pending[used + k - 1] >= 0)) crossings++;
            }
            used += Frame;
            var db = 10 * Math.Log10(sum / Frame + 1e-12);
            var zcr = crossings / (double)Frame;
            if (db > VoicedDb)
            {
                if (_spanStart < 0) _spanStart = _frameIndex;
                _quiet = 0;
                _frames.Add((db, zcr));
            }
            else if (_spanStart >= 0)
            {
                _frames.Add((db, zcr));
                if (++_quiet >= HangFrames && Close() is { } span) closed.Add(span);
            }
            _frameIndex++;
        }
        _pending.RemoveRange(0, used);
        return closed;
    }

    /// <summary>Ends the audio: closes an open span.</summary>
    public Span? Flush() => _spanStart >= 0 ? Close() : null;

    private Span? Close()
    {
        var frames = _frames.Take(_frames.Count - _quiet).ToList();
        var span = frames.Count >= MinFrames ? Build(_spanStart, frames) : null;
        _frames.Clear();
        _spanStart = -1;
        _quiet = 0;
        return span;
    }

    private Span Build(long startFrame, List<(double Db, double Zcr)> frames)
    {
        double start = startFrame * Frame / (double)Rate;
        var words = new List<Word>();
        // A syllable: a run of frames within 8 dB of the span's loudest level.
        var peak = frames.Max(f => f.Db);
        int? runStart = null;
        for (var i = 0; i <= frames.Count; i++)
        {
            var loud = i < frames.Count && frames[i].Db > peak - 8;
            if (loud && runStart is null) runStart = i;
            if (!loud && runStart is { } from)
            {
                var zcr = frames.Skip(from).Take(i - from).Average(f => f.Zcr);
                var index = Math.Min(Latin.Length - 1, (int)(zcr * 24));
                words.Add(new(start + from * 0.02, start + i * 0.02, _chinese ? Han[index] : Latin[index]));
                runStart = null;
            }
        }
        return new Span(start, start + frames.Count * 0.02, frames.Average(f => f.Zcr), words);
    }

    /// <summary>The spans of a whole recording (any format ffmpeg reads), decoded to 16 kHz mono.</summary>
    public static List<Span> OfFile(string path, bool chinese)
    {
        var info = new System.Diagnostics.ProcessStartInfo("ffmpeg")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var a in new[] { "-v", "error", "-nostdin", "-i", path, "-f", "s16le", "-ac", "1", "-ar", "16000", "pipe:1" })
            info.ArgumentList.Add(a);
        using var process = System.Diagnostics.Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        using var memory = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(memory);
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidDataException("The media could not be decoded: " + error.Result.Trim());
        var spans = new SpeechSpans(chinese);
        var all = spans.Add(memory.ToArray());
        if (spans.Flush() is { } last) all.Add(last);
        return all;
    }
}
