/*
 * Turns live audio from several channels into captions using one background thread that runs a
 * speech recognizer. Append assembles six-channel PCM16 bytes into whole frames and mixes them to
 * mono floats. AppendSamples then buffers the floats per channel in a Track and feeds a
 * LiveCaptionSession, whose interim and final requests are queued under _gate. The worker loads
 * the model, takes jobs through Next, cuts their audio inside the lock and recognizes it outside,
 * then raises Caption and Interim events. DisposeAsync drains pending finals before aborting, and
 * repeated failures or slow finals raise GaveUp once.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Dallavel.Core.Logic;
using Dallavel.Core.Models;

namespace Dallavel.Transcription;

/// <summary>
/// Offline-ASR live captions, one worker shared by all recorded tracks.
/// Each track cuts pause-bounded sentence units that the worker transcribes in sequence, showing
/// the newest audio a growing local interim and making the utterance official at its next pause.
/// </summary>
public sealed class LiveRollingSession : IAsyncDisposable
{
    /// <summary>
    /// Sample rate that every sample index is measured in; dividing by it gives seconds, so 32,000
    /// samples are 2 s.
    /// </summary>
    private const int Rate = 16_000;

    /// <summary>
    /// Awaited synchronously on the worker thread; the transcriber it returns must also implement
    /// IUtteranceRecognizer.
    /// </summary>
    private readonly Func<Task<ISpeechTranscriber>> _load;
    private readonly LiveRollingOptions _o;

    /// <summary>
    /// Asked is the clock time when the job was queued, later used to measure how long a final
    /// waited.
    /// </summary>
    private sealed record Job(Track Track, LiveCaptionRequest Request, double Asked);

    /// <summary>
    /// Keeps one channel's audio addressed by absolute sample index: Base is the index of
    /// _audio[0], so Received counts every sample ever added, dropped ones included.
    /// </summary>
    private sealed class Track(Channel channel, LiveCaptionSession session)
    {
        /// <summary>
        /// 256,000 samples hold 16 s at Rate before the first resize.
        /// </summary>
        private float[] _audio = new float[256_000];
        private int _count;
        /// <summary>
        /// Clock time of the latest Add, the anchor from which HeardAt counts back.
        /// </summary>
        private double _heardAt;

        public Channel Channel { get; } = channel;
        public LiveCaptionSession Session { get; } = session;
        public int Base { get; private set; }
        public int Received => Base + _count;
        /// <summary>
        /// At most one interim per track waits; a newer one replaces it and a final clears it.
        /// </summary>
        public Job? Waiting { get; set; }
        /// <summary>
        /// -1 means nothing is shown yet, so the first final, with sentence 0, passes the
        /// ShownSentence check in Run.
        /// </summary>
        public int ShownSentence { get; set; } = -1;
        public string ShownText { get; set; } = "";
        public int ShownSettled { get; set; }

        public void Add(ReadOnlySpan<float> samples, double now)
        {
            if (_count + samples.Length > _audio.Length)
                Array.Resize(ref _audio, Math.Max(_audio.Length * 2, _count + samples.Length));
            samples.CopyTo(_audio.AsSpan(_count));
            _count += samples.Length;
            _heardAt = now;
        }

        public void DropBefore(int sample)
        {
            // The clamp makes an index at or before Base a no-op and one past Received drop
            // everything held.
            var cut = Math.Clamp(sample - Base, 0, _count);
            Array.Copy(_audio, cut, _audio, 0, _count - cut);
            _count -= cut;
            Base += cut;
        }

        public float[]? Slice(int start, int end)
        {
            // Returns null when the start is already dropped or the range is empty after clamping;
            // with Base 16,000, a start of 8,000 yields null.
            if (start < Base) return null;
            end = Math.Min(end, Received);
            if (end <= start) return null;
            return _audio.AsSpan(start - Base, end - start).ToArray();
        }

        /// <summary>When a sample was heard, so recognition delay measures the source rather than decode speed.</summary>
        public double HeardAt(int sample) => _heardAt - (Received - sample) / (double)Rate;
    }

    /// <summary>
    /// Guards the tracks, the final queue, the echo trace, the load tracker and all counters and
    /// stat lists.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The worker waits on this for up to 200 ms; releases signal new work or a stop.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly Dictionary<Channel, Track> _tracks = [];
    /// <summary>
    /// Per-channel bytes left over from an incomplete 12-byte frame, locked separately from _gate.
    /// </summary>
    private readonly Dictionary<Channel, byte[]> _carry = [];
    private readonly Queue<Job> _finals = [];
    /// <summary>
    /// Holds system audio and system captions so microphone audio can be checked for echo.
    /// </summary>
    private readonly LiveSystemTrace _trace = new(30);
    /// <summary>
    /// Receives the worker's busy time; its load drives the interim interval of every track.
    /// </summary>
    private readonly LiveLoad _load10 = new(10);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<double> _interimLags = [];
    private readonly List<double> _finalDelays = [];
    private readonly List<double> _afterSpeech = [];
    /// <summary>
    /// Completed when the worker exits; asynchronous continuations keep DisposeAsync from resuming
    /// on the worker thread.
    /// </summary>
    private readonly TaskCompletionSource _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _worker;
    /// <summary>
    /// Volatile because Append and the worker read these flags outside the lock.
    /// </summary>
    private volatile bool _stopping, _aborted, _gaveUp;
    private bool _running, _loaded;
    private Channel? _lastInterim;
    /// <summary>
    /// _lateFinals counts consecutive finals slower than LateFinalSeconds; _failures counts
    /// consecutive recognition errors. Both are touched only by the worker.
    /// </summary>
    private int _failures, _lateFinals;

    private int _interimsReplaced, _interims, _finalsDone, _finalsDropped, _echoesSkipped,
        _suspectsKept;
    private double _busy;

    public event Action<LocalCaption>? Caption;
    public event Action<LiveInterimCaption>? Interim;
    public event Action<string>? Status;
    public event Action<string>? GaveUp;

    /// <summary>
    /// Set by the worker once the model loads; stays null if loading fails.
    /// </summary>
    public string? Device { get; private set; }

    public LiveRollingSession(Func<Task<ISpeechTranscriber>> load, LiveRollingOptions? options = null)
    {
        _load = load;
        _o = options ?? new LiveRollingOptions();
    }

    public void Start()
    {
        // A background thread does not keep the process alive.
        _worker = new Thread(Work) { IsBackground = true, Name = "Live captions" };
        _worker.Start();
    }

    /// <summary>Feed six-channel PCM16 frames.</summary>
    public void Append(Channel channel, byte[] pcm, int bytes)
    {
        if (_stopping || _gaveUp) return;
        byte[] frames;
        lock (_carry)
        {
            _carry.TryGetValue(channel, out var previous);
            previous ??= [];
            // Frames never split, so the decoder never meets a partial frame.
            var take = (previous.Length + bytes) / 12 * 12;
            frames = new byte[take];
            // Carried bytes go first so frame order is kept across calls.
            var fromPrevious = Math.Min(previous.Length, take);
            previous.AsSpan(0, fromPrevious).CopyTo(frames);
            pcm.AsSpan(0, take - fromPrevious).CopyTo(frames.AsSpan(fromPrevious));
            // The leftover is any unused carried bytes followed by the unused tail of pcm; in the
            // example above, 0 carried plus 11 from pcm.
            var rest = new byte[previous.Length + bytes - take];
            previous.AsSpan(fromPrevious).CopyTo(rest);
            pcm.AsSpan(take - fromPrevious, bytes - (take - fromPrevious))
                .CopyTo(rest.AsSpan(previous.Length - fromPrevious));
            _carry[channel] = rest;
        }

        var samples = new float[frames.Length / 12];
        for (var i = 0; i < samples.Length; i++)
        {
            var sum = 0;
            // Six channels are summed into one mono channel; no channel is picked as primary.
            var offset = i * 12;
            for (var ch = 0; ch < 6; ch++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(frames.AsSpan(offset + ch * 2));
            // Dividing by 32768 × 6 keeps the mixed sum within [-1, 1].
            samples[i] = sum / (32768f * 6);
        }
        AppendSamples(channel, samples);
    }

    public void AppendSamples(Channel channel, ReadOnlySpan<float> samples)
    {
        if (_stopping || _gaveUp || samples.Length == 0) return;
        var notify = false;
        lock (_gate)
        {
            // Tracks are created lazily on the first samples, each with its own caption session.
            if (!_tracks.TryGetValue(channel, out var track))
                _tracks[channel] = track = new Track(channel, new LiveCaptionSession(_o.Caption));
            track.Add(samples, _clock.Elapsed.TotalSeconds);
            // System audio is logged by its own sample position so echo checks can align
            // microphone times with it.
            if (channel == Channel.System) _trace.Heard(samples, track.Received / (double)Rate);
            notify = Enqueue(track, track.Session.Feed(samples));
            // Trim runs after Enqueue so newly queued finals already pin the start of their audio.
            Trim(track);
        }
        // Released outside the lock so the woken worker can take _gate at once.
        if (notify) _wake.Release();
    }

    public void Abort()
    {
        // Unlike DisposeAsync, this requests no pending finals; the worker leaves at the top of
        // its loop.
        _aborted = true;
        _stopping = true;
        _wake.Release();
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first graceful stop asks each session to Finish, queuing its last finals for
        // the worker to drain.
        if (!_stopping)
        {
            var notify = false;
            lock (_gate)
            {
                _stopping = true;
                foreach (var track in _tracks.Values) notify |= Enqueue(track, track.Session.Finish());
            }
            _wake.Release();
        }
        // A bounded wait lets the worker drain finals; if it is still running, _aborted forces it
        // out and a second bounded wait follows.
        if (_worker is not null) await BoundedWait.WaitAsync(_done.Task, 3).ConfigureAwait(false);
        _aborted = true;
        _wake.Release();
        if (_worker is not null) await BoundedWait.WaitAsync(_done.Task, 2).ConfigureAwait(false);
    }

    internal bool IsIdle
    {
        get
        {
            // True only once the model has loaded and no job is running, no final is queued and no
            // interim waits.
            lock (_gate) return _loaded && !_running && _finals.Count == 0 && _tracks.Values.All(t => t.Waiting is null);
        }
    }

    public LiveRollingStats Stats
    {
        get
        {
            lock (_gate)
            {
                // A snapshot taken under the lock; the stat lists are copied into arrays, and
                // InterimSeconds falls back to 0.8 when no track exists.
                return new LiveRollingStats
                {
                    Pauses = _tracks.Values.Sum(t => t.Session.Pauses),
                    SentenceCuts = _tracks.Values.Sum(t => t.Session.SentenceCuts),
                    ClauseCuts = _tracks.Values.Sum(t => t.Session.ClauseCuts),
                    ForcedCuts = _tracks.Values.Sum(t => t.Session.ForcedCuts),
                    Interims = _interims,
                    InterimsReplaced = _interimsReplaced,
                    Finals = _finalsDone,
                    FinalsDropped = _finalsDropped,
                    EchoesSkipped = _echoesSkipped,
                    SuspectsKept = _suspectsKept,
                    InterimLags = new Distribution<double>(_interimLags.ToArray()),
                    FinalDelays = new Distribution<double>(_finalDelays.ToArray()),
                    AfterSpeech = new Distribution<double>(_afterSpeech.ToArray()),
                    BusySeconds = _busy,
                    RunSeconds = _clock.Elapsed.TotalSeconds,
                    InterimSeconds = _tracks.Values.Select(t => t.Session.InterimSeconds).DefaultIfEmpty(.8).Max()
                };
            }
        }
    }

    /// <summary>
    /// An interim and its final are the same utterance. The newer request supersedes the older;
    /// a final is never dropped, because each names where its sentence begins and the oldest live
    /// final pins the backlog kept for correction.
    /// </summary>
    private bool Enqueue(Track track, List<LiveCaptionRequest> requests)
    {
        var now = _clock.Elapsed.TotalSeconds;
        foreach (var request in requests)
        {
            if (request.Kind == LiveCaptionRequestKind.Final)
            {
                _finals.Enqueue(new Job(track, request, now));
                // The final covers the same audio as the waiting interim, so the interim is
                // dropped and counted as replaced.
                if (track.Waiting is not null)
                {
                    track.Waiting = null;
                    _interimsReplaced++;
                }
            }
            else
            {
                if (track.Waiting is not null) _interimsReplaced++;
                track.Waiting = new Job(track, request, now);
            }
        }
        // Tells the caller whether to release _wake.
        return requests.Count > 0;
    }

    /// <summary>Finals always win. Among interims the tracks alternate, so one track cannot
    /// starve the other.</summary>
    private Job? Next()
    {
        if (_finals.Count > 0) return _finals.Dequeue();
        // While stopping, only finals are served; waiting interims are ignored.
        if (_stopping) return null;
        var waiting = _tracks.Values.Where(t => t.Waiting is not null).ToList();
        if (waiting.Count == 0) return null;
        // Prefers a track other than the one served last: if both channels wait and the microphone
        // went last, the system track is chosen.
        var track = waiting.FirstOrDefault(t => t.Channel != _lastInterim) ?? waiting[0];
        var job = track.Waiting!;
        track.Waiting = null;
        _lastInterim = track.Channel;
        return job;
    }

    private void Trim(Track track)
    {
        // Keeps audio from the earliest of the session's KeepFrom and every queued final's start
        // on this track.
        var keep = track.Session.KeepFrom;
        foreach (var job in _finals)
            if (job.Track == track) keep = Math.Min(keep, job.Request.Start);
        // The backlog cap overrides both; with BacklogSeconds 30 and Received 800,000, keep is at
        // least 320,000. The cut happens only once keep is over 16,000 samples past Base.
        keep = Math.Max(keep, track.Received - (int)(_o.BacklogSeconds * Rate));
        // Batch the cut: every cut shifts the array, so small trims would be quadratic.
        if (keep - track.Base > Rate) track.DropBefore(keep);
    }

    private void Work()
    {
        ISpeechTranscriber? transcriber = null;
        try
        {
            Status?.Invoke(Text("本地实时字幕：模型加载中…", "Local live captions: loading the model…"));
            try
            {
                // Blocking wait is acceptable here because this runs on the dedicated worker
                // thread.
                transcriber = _load().GetAwaiter().GetResult();
                if (transcriber is not IUtteranceRecognizer)
                    throw new InvalidOperationException("the model does not recognize single utterances");
                Device = transcriber.Device;
            }
            catch (Exception ex)
            {
                // A load failure gives up unless aborted; the outer finally still completes _done.
                if (!_aborted) GiveUp(ex.Message);
                return;
            }
            var recognizer = (IUtteranceRecognizer)transcriber;
            Status?.Invoke(Text("本地实时字幕 · 千问", "Local live captions · Qwen"));

            // A graceful stop ends inside the loop once no job remains and _stopping is set.
            while (!_aborted && !_gaveUp)
            {
                Job? job;
                float[]? samples = null;
                var done = false;
                lock (_gate)
                {
                    // Setting this here keeps IsIdle false until the model is ready.
                    _loaded = true;
                    job = Next();
                    // Cut the audio inside the lock: no add can move the span from under the job.
                    if (job is not null)
                        samples = job.Track.Slice(job.Request.Start, job.Request.End);
                    else
                        done = _stopping;
                    // Set under the same lock as the dequeue, so IsIdle never sees a job that is
                    // neither queued nor running.
                    _running = job is not null;
                }
                if (job is null)
                {
                    if (done) return;
                    // The timeout makes the loop recheck the flags even without a release.
                    _wake.Wait(200);
                    continue;
                }
                try
                {
                    Run(recognizer, job, samples);
                }
                finally
                {
                    // Cleared in finally so an exception from Run cannot leave the session looking
                    // busy.
                    lock (_gate) _running = false;
                }
            }
        }
        finally
        {
            // Dispose errors are swallowed so _done is always completed.
            try { transcriber?.Dispose(); } catch { }
            _done.TrySetResult();
        }
    }

    private void Run(IUtteranceRecognizer recognizer, Job job, float[]? samples)
    {
        var track = job.Track;
        var request = job.Request;
        var final = request.Kind == LiveCaptionRequestKind.Final;
        var channel = track.Channel;
        var start = request.Start / (double)Rate;
        var end = request.End / (double)Rate;

        var text = "";
        // Set when the echo screen is unsure; the recognized text is checked afterwards.
        var suspect = false;
        // A final whose audio was already dropped is counted and still passed on with empty text.
        if (samples is null && final)
            lock (_gate) _finalsDropped++;
        // The microphone track is screened for the other side's voice before the recognizer is called.
        if (samples is not null && _o.ScreenEcho && track.Channel == Channel.Microphone)
        {
            EchoVerdict verdict;
            // Read under the lock because AppendSamples writes the trace concurrently.
            lock (_gate) verdict = _trace.Verdict(samples, start, end, _o.Echo);
            switch (verdict)
            {
                // Echo: never sent to the recognizer.
                case EchoVerdict.Echo:
                    samples = null;
                    if (final) lock (_gate) _echoesSkipped++;
                    break;
                // Unsure: only finals are recognized.
                case EchoVerdict.Suspect:
                    // Unsure interims are skipped outright, leaving the session untouched.
                    if (!final) return;
                    suspect = true;
                    break;
            }
        }
        // Interims without audio stop here; finals go on with empty text so the session can still
        // close their sentence.
        if (samples is null && !final) return;

        if (!(samples is null))
        {
            var work = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The prompt is passed only when non-empty.
                var heard = recognizer.RecognizeUtterance(samples, request.Prompt.Length > 0 ? request.Prompt : null);
                // Success resets the streak, so only consecutive failures count toward
                // FailuresToGiveUp.
                _failures = 0;
                text = heard.Text;

                // Empty or non-speech output is treated as no text.
                if (text.Length == 0 || RepeatFilter.IsNonSpeech(text)) text = "";
                else text = ChineseVariant.Normalize(text,
                    channel == Channel.Microphone ? _o.MicLanguage : _o.Language, heard.Language);
            }
            catch (Exception ex)
            {
                // Null marks a failure; it becomes empty text under the lock below.
                text = null;
                if (++_failures >= _o.FailuresToGiveUp) GiveUp(ex.Message);
            }
            var cost = work.Elapsed.TotalSeconds;
            // Time spent counts toward busy time and load even when recognition failed.
            lock (_gate) { _busy += cost; _load10.Worked(cost, _clock.Elapsed.TotalSeconds); }
        }

        var output = new List<LocalCaption>();
        var changes = new List<LiveInterimCaption>();
        var enqueued = false;
        lock (_gate)
        {
            var now = _clock.Elapsed.TotalSeconds;
            if (text is null) text = "";
            // An unsure utterance is dropped only when its text matches what the other side said.
            if (suspect && text.Length > 0)
            {
                if (_trace.IsEchoed(text, start, end, _o.Echo)) { _echoesSkipped++; text = ""; }
                else _suspectsKept++;
            }

            if (final)
            {
                // Only finals that had audio count as done and enter the delay stats.
                if (samples is not null)
                {
                    _finalsDone++;
                    var delay = now - job.Asked;
                    _finalDelays.Add(delay);
                    // AfterSpeech is the time since the utterance's end was heard, plus the
                    // session's tail seconds.
                    if (request.AfterPause) _afterSpeech.Add(now - track.HeardAt(request.End) + _o.Caption.Utterance.TailSeconds);
                    // With LateFinalSeconds 4, delays of 1, 5 and 6 s leave the count at 0, 1,
                    // then 2.
                    _lateFinals = delay > _o.LateFinalSeconds ? _lateFinals + 1 : 0;
                }
                foreach (var result in track.Session.FinalResult(request, text))
                {
                    // FinalResult may return other outputs; only finals become captions.
                    if (result is not LiveCaptionOutput.Final received) continue;
                    // Each final is split into timed sentences.
                    foreach (var sentence in SentenceTiming.Split(received.Text, start, end))
                    {
                        // Offset shifts every sentence start into the caller's timeline.
                        output.Add(new LocalCaption(track.Channel, sentence.Text, _o.Offset + sentence.Start));
                        // System captions become the reference for the microphone's echo check.
                        if (track.Channel == Channel.System) _trace.Said(sentence.Text, sentence.Start);
                    }
                }
                // If the display shows this sentence or an earlier one, it resets to the request's
                // carried text for the next sentence; otherwise a later sentence is showing and is
                // re-sent unchanged.
                if (track.ShownSentence <= request.Sentence)
                    changes.Add(Show(track, request.Carry, 0, request.Sentence + 1));
                else
                    changes.Add(new LiveInterimCaption(track.Channel, track.ShownText, track.ShownSettled));
            }
            else if (text.Length > 0 && !_stopping)
            {
                // Besides display outputs, the session returns follow-up requests (cuts) that are
                // queued below.
                var (outputs, cuts) = track.Session.InterimResult(request, text);
                foreach (var result in outputs)
                {
                    if (result is not LiveCaptionOutput.Interim growing) continue;
                    _interims++;
                    _interimLags.Add(now - track.HeardAt(request.End));
                    changes.Add(Show(track, growing.Text, growing.Settled, request.Sentence));
                }
                // Every track's interim interval follows the current load.
                var load = _load10.Load(now);
                // Every track is adjusted, not just this one, because all share the single worker.
                foreach (var other in _tracks.Values)
                    other.Session.InterimSeconds = LiveInterval.Adjusted(other.Session.InterimSeconds, load);
                // Follow-up requests are queued after the interval is adjusted.
                enqueued = Enqueue(track, cuts);
            }
        }

        // Events are raised outside the lock so handlers can call back into the session.
        if (enqueued) _wake.Release();
        foreach (var caption in output) Caption?.Invoke(caption);
        foreach (var change in changes) Interim?.Invoke(change);
        // Once too many consecutive finals were late, the session gives up.
        if (_lateFinals >= _o.LateFinalsToGiveUp)
            GiveUp(Text("这台电脑跟不上千问实时识别", "this computer cannot keep up with Qwen live recognition"));
    }

    private LiveInterimCaption Show(Track track, string text, int settled, int sentence)
    {
        track.ShownText = text;
        track.ShownSettled = settled;
        track.ShownSentence = sentence;
        // The system track's current interim text is handed to the echo trace.
        if (track.Channel == Channel.System) _trace.SpeakingNow = text;
        return new LiveInterimCaption(track.Channel, text, settled);
    }

    private void GiveUp(string reason)
    {
        // Reports at most once and never during a stop; setting _gaveUp also halts Append and the
        // worker loop.
        if (_gaveUp || _stopping) return;
        _gaveUp = true;
        GaveUp?.Invoke(reason);
    }

    private static string Text(string chinese, string english) => LiveCaptionText.T(chinese, english);
}

/// <summary>
/// StartSeconds already includes the session's Offset.
/// </summary>
public sealed record LocalCaption(Channel Channel, string Text, double StartSeconds);
