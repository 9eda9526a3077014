/*
 * Tests the post-processing queue with injected job delegates that report progress and return a
 * note. The tests record each JobChanged event and use `Until` to wait for a phase, checking that
 * automatic jobs wait while recording is active and that a failed job can be run again by a manual
 * enqueue.
 */
using System.Collections.Concurrent;
using Dallavel.Application;

namespace Dallavel.Tests.Application;

public class PostProcessQueueTests
{
    /// <summary>
    /// Polls up to 200 times at 25 ms, about 5 s, and returns the first recorded event in the
    /// wanted phase, or throws TimeoutException.
    /// </summary>
    static async Task<PostProcessJob> Until(ConcurrentQueue<PostProcessJob> seen, JobPhase phase)
    {
        for (var i = 0; i < 200; i++)
        {
            // The search runs over past events, so this works only if each event keeps the phase
            // it was raised with.
            if (seen.FirstOrDefault(j => j.Phase == phase) is { } job) return job;
            await Task.Delay(25);
        }
        throw new TimeoutException("no job reached " + phase);
    }

    [Fact]
    public async Task JobIsHeldWhileRecordingThenRun()
    {
        var ran = new ConcurrentQueue<string>();
        var seen = new ConcurrentQueue<PostProcessJob>();
        using var queue = PostProcessQueue.ForJobs(async (job, report, ct) =>
        {
            report(JobPhase.TranscribingSystemAudio, 1.5);
            ran.Enqueue(job.AudioPath);
            await Task.Yield();
            return "replaced";
        });
        queue.JobChanged += seen.Enqueue;

        // While recording is active, an automatic job is held in PausedForRecording and the
        // delegate does not run.
        queue.SetRecordingActive(true);
        queue.Enqueue("meeting.m4a", automatic: true);
        await Until(seen, JobPhase.PausedForRecording);
        Assert.Empty(ran);

        queue.SetRecordingActive(false);
        var done = await Until(seen, JobPhase.Completed);

        Assert.Equal(new[] { "meeting.m4a" }, ran);
        // The string returned by the delegate becomes the completed job's Note.
        Assert.Equal("replaced", done.Note);
        Assert.True(done.Automatic);
        // The progress value reported from inside the delegate arrives as its own event.
        Assert.Contains(seen, j => j.Phase == JobPhase.TranscribingSystemAudio && j.ProgressSeconds == 1.5);
    }

    [Fact]
    public async Task FailureIsRetryableAndAManualEnqueueRunsItAgain()
    {
        var attempts = 0;
        var seen = new ConcurrentQueue<PostProcessJob>();
        using var queue = PostProcessQueue.ForJobs((job, report, ct) =>
            ++attempts == 1 ? throw new InvalidOperationException("license_required") : Task.FromResult<string?>(null));
        queue.JobChanged += seen.Enqueue;

        queue.Enqueue("a.m4a");
        var failed = await Until(seen, JobPhase.Failed);
        // Enqueueing "A.M4A" reuses the failed "a.m4a" job rather than adding one, which the
        // single entry in Jobs confirms.
        queue.Enqueue("A.M4A");
        await Until(seen, JobPhase.Completed);

        Assert.True(failed.Retryable);
        // The exception's message becomes the job's Error.
        Assert.Equal("license_required", failed.Error);
        Assert.Equal(2, attempts);
        Assert.Single(queue.Jobs);
    }
}
