using System;
using System.Collections.Generic;

namespace Dallavel.Core.Logic
{
    public readonly record struct LiveUtteranceEvent(
        LiveUtteranceEventKind Kind,
        int Start,
        int End);

    /// <summary>Splits a continuous recording into live utterances.</summary>
    public sealed class LiveUtteranceTracker
    {
        readonly LiveUtteranceOptions _o;
        readonly int _frame;
        readonly float[] _pending;
        int _pendingCount;
        readonly System.Collections.Generic.List<double> _recent = new System.Collections.Generic.List<double>();
        int _recentNext;
        readonly int _recentCapacity;
        double[] _sorted = System.Array.Empty<double>();

        readonly System.Collections.Generic.List<float> _levels = new System.Collections.Generic.List<float>();
        int _levelsStart;

        bool _speaking;
        int _start;           // where the utterance in progress began (including pre-roll) -- kept until it is dealt with
        int _lastSound;       // end of the last frame that was loud enough
        int _loudFrames;
        int _nextInterim;     // time at which the next draft preview is due
        int _spokeAt;         // Position when the current speech run began; drafts come quickly near its start

        public LiveUtteranceTracker(LiveUtteranceOptions options = null)
        {
            _o = options ?? new LiveUtteranceOptions();
            // One frame is this many samples, at least one. For example, 0.02 s at 16000 Hz gives
            // 320.
            _frame = System.Math.Max(1, Round(_o.FrameSeconds * _o.SampleRate));
            // The noise history holds this many frame readings. For example, 10 s of 0.02 s frames
            // gives 500.
            _recentCapacity = System.Math.Max(1, Round(_o.NoiseWindowSeconds / _o.FrameSeconds));
            _pending = new float[_frame];
            InterimSeconds = _o.InterimSeconds;
        }

        /// <summary>Total samples seen (the position of the end of the last frame).</summary>
        public int Position { get; private set; }
        /// <summary>Whether an utterance is in progress right now.</summary>
        public bool IsSpeaking { get { return _speaking; } }
        /// <summary>Where the utterance in progress begins, or <c>null</c> when nothing is being said.</summary>
        public int? UtteranceStart { get { return _speaking ? (int?)_start : null; } }
        /// <summary>How often, in seconds, to send a text preview.</summary>
        public double InterimSeconds { get; set; }

        /// <summary>
        /// The earliest sample that must not be discarded yet.
        /// While someone is speaking this is the start of the utterance being assembled;
        /// otherwise it is as far back as we could need if one were to begin now.
        /// Keeping audio only from this point bounds memory without losing any words.
        /// </summary>
        public int KeepFrom
        {
            get { return _speaking ? _start : System.Math.Max(0, Position - Samples(_o.PrerollSeconds)); }
        }

        static int Round(double value) { return (int)System.Math.Round(value, System.MidpointRounding.AwayFromZero); }
        int Samples(double seconds) { return Round(seconds * _o.SampleRate); }

        // ---- feeding -------------------------------------------------------

        /// <summary>Feed the next chunk of audio and collect any events it produces.</summary>
        public List<LiveUtteranceEvent> Feed(System.ReadOnlySpan<float> audio)
        {
            var events = new System.Collections.Generic.List<LiveUtteranceEvent>();
            int offset = 0;
            // A chunk may end mid-frame. The leftover samples stay in _pending for the next call,
            // and Position moves only by whole frames.
            while (offset < audio.Length)
            {
                // Complete a partial frame if one is pending.
                int take = System.Math.Min(_frame - _pendingCount, audio.Length - offset);
                audio.Slice(offset, take).CopyTo(_pending.AsSpan(_pendingCount));
                _pendingCount += take;
                offset += take;
                if (_pendingCount < _frame) break;
                // One complete frame.
                float sumSquares = 0;
                for (int i = 0; i < _frame; i++) sumSquares += _pending[i] * _pending[i];
                _pendingCount = 0;
                // The frame's RMS level.
                Step(System.MathF.Sqrt(sumSquares / _frame), events);
            }
            return events;
        }

        /// <summary>Call when recording stops to deliver any utterance still in progress.</summary>
        public List<LiveUtteranceEvent> Finish()
        {
            if (!_speaking) return new List<LiveUtteranceEvent>();
            return End(System.Math.Min(Position, _lastSound + Samples(_o.TailSeconds)));
        }

        // ---- the state machine --------------------------------------------

        double Background(double db)
        {
            // Ring buffer. It fills by appending, then overwrites the oldest reading once it is
            // full.
            if (_recent.Count < _recentCapacity)
            {
                _recent.Add(db);
            }
            else
            {
                _recent[_recentNext] = db;
                _recentNext = (_recentNext + 1) % _recentCapacity;
            }
            if (_sorted.Length != _recent.Count) _sorted = new double[_recent.Count];
            _recent.CopyTo(_sorted);
            System.Array.Sort(_sorted);
            // A low quantile represents silence but not complete digital silence.
            return _sorted[_sorted.Length / 20];
        }

        void Step(float level, List<LiveUtteranceEvent> events)
        {
            // Clamping at 1e-6 keeps a silent frame at -120 dB instead of taking the log of zero.
            double db = 20 * System.Math.Log10(System.Math.Max(level, 1e-6f));
            // The opening threshold sits AboveNoiseDb over the background and is clamped to
            // [LowestOpenDb, HighestOpenDb]. If the bounds cross, HighestOpenDb wins.
            double floor = System.Math.Min(
                _o.HighestOpenDb,
                System.Math.Max(_o.LowestOpenDb, Background(db) + _o.AboveNoiseDb));
            int after = Position + _frame;

            if (!_speaking)
            {
                if (db >= floor)
                {
                    _speaking = true;
                    // Level readings start at this frame, not at the pre-rolled _start. That is
                    // why _levelsStart is set separately.
                    _start = System.Math.Max(0, Position - Samples(_o.PrerollSeconds)); // a little before, so no word is clipped
                    _lastSound = after;
                    _nextInterim = Position + Samples(_o.FirstInterimSeconds);
                    _spokeAt = Position;
                    _levels.Clear();
                    _levels.Add(level);
                    _levelsStart = Position;
                    _loudFrames = 1;
                }
                // Position advances on every frame, whether or not speech began.
                Position = after;
                return;
            }

            _levels.Add(level);

            // Hysteresis: staying in speech needs only floor minus HoldBelowOpenDb, so brief dips
            // do not end the utterance.
            if (db >= floor - _o.HoldBelowOpenDb)
            {
                _lastSound = after;
                _loudFrames++;
            }
            Position = after;

            if (Position - _lastSound >= Samples(_o.EndpointSeconds))
            {
                // The final event ends TailSeconds after the last loud frame, but never past
                // Position.
                events.AddRange(End(System.Math.Min(Position, _lastSound + Samples(_o.TailSeconds))));
                return;
            }

            if (Position - _start >= Samples(_o.MaxSeconds))
            {
                // Split at the quietest point so words are not cut in half.
                int end = _levels.Count - 1 - System.Math.Max(1, (int)(0.5 / _o.FrameSeconds));
                // The index stays at least 1 because QuietStretch reads the neighbour at i - 1.
                int first = System.Math.Max(1, end - (int)(_o.CutSearchSeconds / _o.FrameSeconds));
                var stretch = QuietStretch(first, end);
                // With no usable dip, everything up to Position goes out as one Cut.
                int cut = stretch.HasValue ? stretch.Value.Item1 : Position;
                events.AddRange(CutAt(cut));
                _nextInterim = Position + Samples(InterimSeconds);
                return;
            }

            if (Position >= _nextInterim)
            {
                // Within EarlySeconds of the speech run's start, drafts come every InterimSeconds
                // × EarlyShare. _spokeAt is not moved by a cut.
                bool early = Position - _spokeAt < Samples(_o.EarlySeconds);
                _nextInterim = Position + Samples(InterimSeconds * (early ? _o.EarlyShare : 1));
                events.Add(new LiveUtteranceEvent(LiveUtteranceEventKind.Interim, _start, Position));
            }
        }

        List<LiveUtteranceEvent> End(int end)
        {
            int start = _start;
            // This counts loud frames since speech began, not the span length. Too few loud
            // frames, or an empty span, resets the state without any event.
            bool keep = _loudFrames * _frame >= Samples(_o.MinimumSeconds) && end > start;
            _speaking = false;
            _levels.Clear();
            _loudFrames = 0;
            return keep
                ? new System.Collections.Generic.List<LiveUtteranceEvent> { new LiveUtteranceEvent(LiveUtteranceEventKind.Final, start, end) }
                : new System.Collections.Generic.List<LiveUtteranceEvent>();
        }

        /// <summary>Cut the utterance at a specific sample (as though it had run too long).</summary>
        public List<LiveUtteranceEvent> CutAt(int sample)
        {
            // A sample outside (_start, Position] produces nothing and changes nothing.
            if (!_speaking || sample <= _start || sample > Position) return new System.Collections.Generic.List<LiveUtteranceEvent>();
            var piece = new LiveUtteranceEvent(LiveUtteranceEventKind.Cut, _start, sample);
            _start = sample;
            // Only whole frames before the sample are dropped, so _levelsStart stays on a frame
            // boundary. For example, 1000 samples in with 320-sample frames drops 3 readings and
            // moves _levelsStart by 960.
            int drop = System.Math.Max(0, (sample - _levelsStart) / _frame);
            _levels.RemoveRange(0, System.Math.Min(drop, _levels.Count));
            _levelsStart += drop * _frame;
            return new System.Collections.Generic.List<LiveUtteranceEvent> { piece };
        }

        /// <summary>The quietest sustained dip around a point in the current utterance — where a cut is safest. Returns <c>null</c> when nothing is being said.</summary>
        public System.ValueTuple<int, double>? QuietStretch(int sample, double seconds)
        {
            if (!_speaking) return null;
            // Work in frame indexes relative to the utterance's saved loudness readings.
            int index = (sample - _levelsStart) / _frame;
            // Searches at least one frame either side. A negative index is clamped by the overload
            // below.
            int half = System.Math.Max(1, (int)(seconds / _o.FrameSeconds));
            return QuietStretch(index - half, index + half);
        }

        System.ValueTuple<int, double>? QuietStretch(int first, int last)
        {
            first = System.Math.Max(1, first);
            // Both neighbours of every candidate stay in range. Fewer than 3 readings gives null.
            last = System.Math.Min(_levels.Count - 2, last);
            if (last < first) return null;

            // The quietest centre point whose two neighbours are also quiet enough --
            // i.e. a genuine stretch of silence rather than a single quiet frame.
            int bestIndex = first;
            float bestValue = float.MaxValue;
            for (int i = first; i <= last; i++)
            {
                // A window scores by its loudest of three frames, so a single quiet frame cannot
                // win.
                float worst = System.MathF.Max(_levels[i - 1], System.MathF.Max(_levels[i], _levels[i + 1]));
                if (worst < bestValue) { bestValue = worst; bestIndex = i; }
            }

            float[] sorted = _levels.ToArray();
            System.Array.Sort(sorted);
            // The reference is the 70th percentile of the utterance's readings. Depth is how far
            // below it the dip is; for example, 0.1 against 0.01 gives 20 dB.
            float reference = sorted[sorted.Length * 7 / 10];
            double depth = 20 * System.Math.Log10(
                (double)System.Math.Max(reference, 1e-6f) /
                System.Math.Max(bestValue, 1e-6f));
            // Returns the middle sample of the chosen frame.
            return System.ValueTuple.Create(_levelsStart + bestIndex * _frame + _frame / 2, depth);
        }
    }
}
