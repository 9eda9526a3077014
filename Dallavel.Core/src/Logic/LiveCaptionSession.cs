namespace Dallavel.Core.Logic;

/// <summary>
/// Joins the utterances of one conversation into a read stream.
/// Finals feed the recognizer as context, so a continuing sentence
/// reads as a continuing sentence.
/// </summary>
public sealed class LiveCaptionSession
{
    /// <summary>
    /// Which counter a cut is tallied under. Window means the tracker cut on its own, mid-word, so
    /// it counts as forced.
    /// </summary>
    private enum Cut { Window, Sentence, Clause }

    private readonly LiveCaptionOptions _o;
    private readonly LiveUtteranceTracker _tracker;
    private readonly InterimStabilizer _stabilizer;

    public LiveCaptionSession(LiveCaptionOptions? options = null)
    {
        _o = options ?? new LiveCaptionOptions();
        _tracker = new LiveUtteranceTracker(_o.Utterance);
        _stabilizer = new InterimStabilizer(_o.Agreement, _o.HoldBack);
    }

    // One entry per sentence still worth offering as context.
    private readonly Dictionary<int, string> _texts = [];

    private int _sentence;
    private bool _followsCut;

    /// <summary>Utterances cut where the speaker paused.</summary>
    public int Pauses { get; private set; }
    /// <summary>Utterances cut at a finished sentence, mid-talk.</summary>
    public int SentenceCuts { get; private set; }
    /// <summary>Utterances cut at a comma, mid-sentence.</summary>
    public int ClauseCuts { get; private set; }
    /// <summary>Utterances cut mid-word because nothing fit either.</summary>
    public int ForcedCuts { get; private set; }

    /// <summary>First sample the next decode needs. Everything before
    /// it is safe to throw away.</summary>
    public int KeepFrom => _tracker.KeepFrom;

    public bool IsSpeaking => _tracker.IsSpeaking;

    /// <summary>Index of the sentence now being spoken.</summary>
    public int Sentence => _sentence;

    /// <summary>How much audio a preview currently shows.</summary>
    public double InterimSeconds
    {
        get => _tracker.InterimSeconds;
        set => _tracker.InterimSeconds = value;
    }

    public List<LiveCaptionRequest> Feed(ReadOnlySpan<float> samples) =>
        Requests(_tracker.Feed(samples), Cut.Window);

    public List<LiveCaptionRequest> Finish() =>
        Requests(_tracker.Finish(), Cut.Window);

    /// <summary>
    /// The agreed part of a preview, plus any cut at a sentence end or
    /// a comma that a quiet stretch in the audio allows.
    /// </summary>
    public (List<LiveCaptionOutput> Outputs, List<LiveCaptionRequest> Cuts) InterimResult(
        LiveCaptionRequest request, string text)
    {
        // A reading for a sentence already cut or finished is stale. Feeding it would disturb the
        // agreement for the current sentence. Empty text gives the stabilizer nothing to agree on.
        if (request.Kind != LiveCaptionRequestKind.Interim ||
            request.Sentence != _sentence || text.Length == 0)
            return ([], []);

        var (agreed, settled) = _stabilizer.Add(text);
        var outputs =
            new List<LiveCaptionOutput> { new LiveCaptionOutput.Interim(agreed, settled) };

        // A sentence end is preferred; a comma is the fallback.
        var sentence = SentenceEnd(text, request);
        var end = sentence ?? ClauseEnd(text, request);
        if (end is not { } cut) return (outputs, []);

        var cuts = Requests(_tracker.CutAt(cut.Cut),
            sentence.HasValue ? Cut.Sentence : Cut.Clause);
        // Only the last cut request carries the remainder: the words after the cut, which belong
        // to the audio that continues.
        if (cuts.Count > 0) cuts[^1] = cuts[^1] with { Carry = cut.Remainder };
        return (outputs, cuts);
    }

    public List<LiveCaptionOutput> FinalResult(LiveCaptionRequest request, string text)
    {
        if (request.Kind != LiveCaptionRequestKind.Final) return [];

        // An empty final still replaces the entry, so the next prompt sees nothing rather than
        // older text.
        _texts[request.Sentence] = text;
        // Keeps this sentence and the three before it. At sentence 10, entries 7 to 10 stay.
        foreach (var key in _texts.Keys.Where(k => k < request.Sentence - 3).ToList())
            _texts.Remove(key);

        return text.Length == 0
            ? []
            : [new LiveCaptionOutput.Final(text, request.Start, request.End)];
    }

    private List<LiveCaptionRequest> Requests(List<LiveUtteranceEvent> events, Cut cut)
    {
        var requests = new List<LiveCaptionRequest>(events.Count);
        foreach (var e in events)
        {
            switch (e.Kind)
            {
                case LiveUtteranceEventKind.Interim:
                    requests.Add(new LiveCaptionRequest(
                        LiveCaptionRequestKind.Interim, _sentence, e.Start, e.End, Prompt));
                    break;

                case LiveUtteranceEventKind.Final:
                    Pauses++;
                    requests.Add(new LiveCaptionRequest(
                        LiveCaptionRequestKind.Final, _sentence, e.Start, e.End, Prompt)
                        { AfterPause = true });
                    // Next runs after the request is built, so the request carries the old index
                    // and that sentence's prompt.
                    Next(followsCut: false);
                    break;

                default:
                    switch (cut)
                    {
                        case Cut.Sentence: SentenceCuts++; break;
                        case Cut.Clause: ClauseCuts++; break;
                        default: ForcedCuts++; break;
                    }
                    requests.Add(new LiveCaptionRequest(
                        LiveCaptionRequestKind.Final, _sentence, e.Start, e.End, Prompt));
                    Next(followsCut: true);
                    break;
            }
        }
        return requests;
    }

    private void Next(bool followsCut)
    {
        _sentence++;
        _followsCut = followsCut;
        // Agreement from the previous sentence must not leak into the next one's interims.
        _stabilizer.Reset();
    }

    private string Prompt
    {
        get
        {
            if (_o.Context == LiveCaptionContext.None) return "";
            // AfterCut gives context only when the previous sentence was cut mid-talk, not ended
            // by a pause.
            if (_o.Context == LiveCaptionContext.AfterCut && !_followsCut) return "";

            var previous = _texts.GetValueOrDefault(_sentence - 1, "");
            if (previous.Length <= _o.ContextCharacters) return previous;

            var from = previous.Length - _o.ContextCharacters;
            // Keeps the last ContextCharacters chars: 250 long with a limit of 200 starts at 50. A
            // low surrogate there is skipped so the prompt never opens with half a pair.
            if (char.IsLowSurrogate(previous[from])) from++;
            return previous[from..];
        }
    }

    /// <summary>
    /// Where the latest reading says a sentence ended: audio after the
    /// end and the rest of it after that. Null when there is no sentence
    /// to find, or it is too late to say so safely.
    /// </summary>
    private (int Cut, string Remainder)? SentenceEnd(string text, LiveCaptionRequest request)
    {
        // Durations here are sample counts over this rate, e.g. 48000 samples at 16000 Hz is 3 s.
        double fs = _o.Utterance.SampleRate;

        // Only for an utterance that began at this request and has run long enough.
        if (!_o.SentenceCuts ||
            _tracker.UtteranceStart != request.Start ||
            request.Count / fs < _o.SentenceCutAfterSeconds)
            return null;

        // Timings on a 0 to 1 scale, so a sentence's Start is a share of the request's audio,
        // which Gap turns into a sample.
        var sentences = SentenceTiming.Split(text, 0, 1);
        if (sentences.Count < 2) return null;

        // Shortest possible tail first, so the cut stays near the back.
        var tailWeight = 0.0;
        int? tailStart = null;
        // Stops at 1, so at least one sentence always stays before the cut.
        for (var i = sentences.Count - 1; i >= 1; i--)
        {
            tailWeight += SentenceTiming.Weight(sentences[i].Text);
            if (tailWeight >= _o.TailWeight) { tailStart = i; break; }
        }
        if (tailStart is not { } tail) return null;

        // What stays before the cut must weigh enough on its own.
        if (sentences.Take(tail).Sum(p => SentenceTiming.Weight(p.Text)) < _o.HeadWeight)
            return null;

        // Where the sentences said to be, unless the voice never fell.
        if (Gap(sentences[tail].Start, request, _o.SentenceCutDepthDb)
            is not { } cut) return null;

        var remainder = "";
        foreach (var s in sentences.Skip(tail))
            remainder = SentenceTiming.Join(remainder, s.Text);
        return (cut, remainder);
    }

    /// <summary>
    /// Same cut at a comma, for the long stretch a speaker can talk
    /// without ever finishing a sentence.
    /// </summary>
    private (int Cut, string Remainder)? ClauseEnd(string text, LiveCaptionRequest request)
    {
        double fs = _o.Utterance.SampleRate;
        if (!_o.ClauseCuts ||
            _tracker.UtteranceStart != request.Start ||
            request.Count / fs < _o.ClauseCutAfterSeconds)
            return null;

        var whole = SentenceTiming.Weight(text);
        if (whole <= 0) return null;

        // The last mark before a tail worth saying. An ASCII comma counts
        // only when a space follows it.
        for (var i = text.Length - 2; i >= 1; i--)
        {
            // Starts at Length - 2 so text[i + 1] stays in range, and stops at 1 so the head is
            // never empty.
            if (text[i] is not ('，' or '：' or '；') &&
                !(text[i] == ',' && text[i + 1] == ' ')) continue;

            var weight = SentenceTiming.Weight(text[..(i + 1)]);
            // Too little after this mark; try an earlier one.
            if (whole - weight < _o.TailWeight) continue;
            // Earlier marks only leave a lighter head, so there is no point going on.
            if (weight < _o.HeadWeight) return null;

            // Text weight stands in for time: a head of weight 3 in a whole of 12 looks for quiet
            // a quarter into the audio.
            return Gap(weight / whole, request, _o.ClauseCutDepthDb) is { } clause
                ? (clause, text[(i + 1)..].Trim(' ', '\t'))
                : null;
        }
        return null;
    }

    /// <summary>
    /// A sustained quiet stretch at a proportion of the audio, far
    /// enough from both ends to be worth cutting there.
    /// </summary>
    private int? Gap(double share, LiveCaptionRequest request, double depthDb)
    {
        double fs = _o.Utterance.SampleRate;
        // E.g. a share of 0.25 over 32000 samples searches from Start + 8000.
        var from = request.Start + (int)(share * request.Count);
        if (_tracker.QuietStretch(from, _o.SentenceCutReachSeconds)
            is not (var cut, var depth) || depth < depthDb)
            return null;
        // The cut must leave at least HeadSeconds before it and TailSeconds after it.
        if ((cut - request.Start) / fs < _o.HeadSeconds) return null;
        if ((request.End - cut) / fs < _o.TailSeconds) return null;
        return cut;
    }
}
