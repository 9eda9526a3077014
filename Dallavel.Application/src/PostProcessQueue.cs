/*
 * Runs audio post-processing jobs one at a time on a background worker, with each job keyed by its
 * normalized file path. Enqueue, Cancel and Remove change entries in a shared concurrent
 * dictionary, and the semaphore wakes the worker. The worker picks a Queued job and runs it
 * through the supplied processor. Progress reports flow back through Update into the job's
 * snapshot record and the JobChanged event. While recording is flagged active, queued jobs are
 * parked as PausedForRecording and are requeued once the flag clears; Dispose stops the worker.
 */
namespace Dallavel.Application;

using System.Collections.Concurrent;

public sealed record PostProcessJob(
    string AudioPath,
    JobPhase Phase,
    double ProgressSeconds,
    bool Retryable,
    string Error,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    bool Automatic = false,
    string? Note = null);

public sealed class PostProcessQueue : IDisposable
{
    public delegate Task Processor(string audioPath, Action<JobPhase, double> report, CancellationToken ct);
    /// <summary>
    /// Variant whose returned string becomes the job's Note on completion; ForJobs builds a queue
    /// around this form.
    /// </summary>
    public delegate Task<string?> JobProcessor(PostProcessJob job, Action<JobPhase, double> report, CancellationToken ct);

    /// <summary>
    /// Per-path holder: Snapshot is replaced with a new record on each change, and Cts is set only
    /// while RunJob executes the job, so Cancel can reach it.
    /// </summary>
    private sealed class JobState
    {
        public required PostProcessJob Snapshot;
        public CancellationTokenSource? Cts;
    }

    private readonly JobProcessor _processor;
    private readonly ConcurrentDictionary<string, JobState> _jobs = new();
    /// <summary>
    /// Counts wake-ups for the worker; it starts at zero, so the loop waits until the first
    /// Enqueue, recording change or Dispose.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private volatile bool _recordingActive;

    public event Action<PostProcessJob>? JobChanged;

    /// <summary>
    /// Adapts a processor that returns nothing, so every job it completes gets a null Note.
    /// </summary>
    public PostProcessQueue(Processor processor)
        : this(new JobProcessor(async (job, report, ct) =>
        {
            await processor(job.AudioPath, report, ct);
            return null;
        }))
    {
    }

    private PostProcessQueue(JobProcessor processor)
    {
        _processor = processor;
        _worker = Task.Run(WorkerLoop);
    }

    public static PostProcessQueue ForJobs(JobProcessor processor)
        => new(processor);

    public void SetRecordingActive(bool active)
    {
        _recordingActive = active;
        // Releasing on deactivation wakes an idle worker so it moves PausedForRecording jobs back
        // to Queued.
        if (!active) _wake.Release();
    }

    public IReadOnlyList<PostProcessJob> Jobs =>
        _jobs.Values.Select(j => j.Snapshot).ToList();

    public PostProcessJob? JobFor(string audioPath) =>
        _jobs.TryGetValue(Key(audioPath), out var j) ? j.Snapshot : null;

    public void Enqueue(string audioPath, bool automatic = false)
    {
        var key = Key(audioPath);
        // A new path starts Queued. A finished entry (Completed, Failed or Cancelled) is reset to
        // Queued with progress, error and note cleared. An unstarted automatic entry that is
        // enqueued manually only loses its Automatic flag. Any other entry, such as a running one,
        // is returned unchanged.
        var entry = _jobs.AddOrUpdate(key,
            _ => new JobState
            {
                Snapshot = new PostProcessJob(audioPath, JobPhase.Queued, 0, false, null,
                    Automatic: automatic)
            },
            (_, existing) =>
            {
                if (existing.Snapshot.Phase is JobPhase.Completed or JobPhase.Failed or JobPhase.Cancelled)
                    existing.Snapshot = existing.Snapshot with
                    {
                        Phase = JobPhase.Queued, ProgressSeconds = 0, Error = null,
                        Automatic = automatic, Note = null
                    };
                else if (!automatic && existing.Snapshot.Automatic &&
                         existing.Snapshot.Phase is <= JobPhase.PausedForRecording)
                    existing.Snapshot = existing.Snapshot with { Automatic = false };
                return existing;
            });
        JobChanged?.Invoke(entry.Snapshot);
        // Signals even when nothing was requeued; the worker then finds no Queued job and waits
        // again.
        _wake.Release();
    }

    public void Cancel(string audioPath)
    {
        if (!_jobs.TryGetValue(Key(audioPath), out var j)) return;
        // A running job is stopped through its token and gets marked Cancelled by RunJob's catch;
        // only jobs in phases up to PausedForRecording are marked here.
        j.Cts?.Cancel();
        if (j.Snapshot.Phase is <= JobPhase.PausedForRecording)
            Update(j, p => p with { Phase = JobPhase.Cancelled });
    }

    public void Remove(string audioPath)
    {
        var key = Key(audioPath);
        // Only finished entries are removed, so queued or running jobs stay listed.
        if (_jobs.TryGetValue(key, out var j) &&
            j.Snapshot.Phase is JobPhase.Completed or JobPhase.Cancelled or JobPhase.Failed)
            _jobs.TryRemove(key, out _);
    }

    private async Task WorkerLoop()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try { await _wake.WaitAsync(_shutdown.Token); }
            catch (OperationCanceledException) { break; }

            while (!_shutdown.IsCancellationRequested)
            {
                // Takes whichever Queued entry the dictionary enumerates first; no enqueue order
                // is kept.
                var next = _jobs.Values.FirstOrDefault(j => j.Snapshot.Phase == JobPhase.Queued);
                if (next == null) break;

                // Checked before each job, so a recording that starts mid-drain lets the current
                // job finish and parks the rest.
                if (_recordingActive)
                {
                    foreach (var j in _jobs.Values.Where(j => j.Snapshot.Phase == JobPhase.Queued))
                        Update(j, p => p with { Phase = JobPhase.PausedForRecording });
                    break;
                }

                await RunJob(next);
            }

            // Runs after every drain; requeueing plus releasing the semaphore makes the outer loop
            // pass again and process the formerly paused jobs.
            if (!_recordingActive)
            {
                var paused = _jobs.Values.Where(j => j.Snapshot.Phase == JobPhase.PausedForRecording).ToList();
                if (paused.Count > 0)
                {
                    foreach (var j in paused)
                        Update(j, p => p with { Phase = JobPhase.Queued });
                    _wake.Release();
                }
            }
        }
    }

    private async Task RunJob(JobState job)
    {
        // Linked to shutdown so Dispose also cancels the running job; it is disposed when RunJob
        // returns.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        job.Cts = cts;
        Update(job, p => p with { Phase = JobPhase.Decoding, StartedAt = DateTimeOffset.Now, FinishedAt = null });
        try
        {
            // The report callback may set any phase, overwriting Decoding as the processor
            // advances.
            var note = await _processor(job.Snapshot,
                (phase, progress) => Update(job, p => p with { Phase = phase, ProgressSeconds = progress }),
                cts.Token);
            Update(job, p => p with { Phase = JobPhase.Completed, FinishedAt = DateTimeOffset.Now, Note = note });
        }
        catch (OperationCanceledException)
        {
            Update(job, p => p with { Phase = JobPhase.Cancelled, FinishedAt = DateTimeOffset.Now });
        }
        catch (Exception ex)
        {
            // Post-recording pipeline failures are always marked retryable.
            Update(job, p => p with
            {
                Phase = JobPhase.Failed, Retryable = true, Error = ex.Message,
                FinishedAt = DateTimeOffset.Now
            });
        }
        finally { job.Cts = null; }
    }

    /// <summary>
    /// Records are replaced rather than mutated, so a snapshot handed out by Jobs or JobFor stays
    /// as it was; JobChanged fires on the calling thread, often the worker.
    /// </summary>
    private void Update(JobState job, Func<PostProcessJob, PostProcessJob> f)
    {
        job.Snapshot = f(job.Snapshot);
        JobChanged?.Invoke(job.Snapshot);
    }

    /// <summary>
    /// Makes the path absolute and upper-cased, so "clip.wav" in the current directory and its full
    /// path in different letter case share one entry.
    /// </summary>
    private static string Key(string audioPath) => Path.GetFullPath(audioPath).ToUpperInvariant();

    public void Dispose()
    {
        _shutdown.Cancel();
        _wake.Release();
        // Waits at most five seconds for the worker and ignores any exception it ended with.
        try { _worker.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _shutdown.Dispose();
    }
}
