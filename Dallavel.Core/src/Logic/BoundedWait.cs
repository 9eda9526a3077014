using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dallavel.Core.Logic;

/// Waits for a task, however long it takes, but only until a given point.
public static class BoundedWait
{
    /// `Task.Delay` accepts at most `int.MaxValue` milliseconds; this stays just under it.
    const double LongestSeconds = 2.147482647e6;

    /// Waits for `task`, but no longer than `seconds` in all.
    ///
    /// Never throws from the task's own failure: the caller carries on with what it was holding.
    public static async Task WaitAsync(Task? task, double seconds)
    {
        if (task is null || task.IsCompleted)
        {
            return;
        }

        // Zero, negative and NaN all give zero and return at once. The cap of 2147482.647 s is
        // 2147482647 ms, 1000 ms under `int.MaxValue`.
        var limit = seconds > 0
            ? TimeSpan.FromSeconds(Math.Min(seconds, LongestSeconds))
            : TimeSpan.Zero;

        if (limit == TimeSpan.Zero)
        {
            return;
        }

        using var timer = new CancellationTokenSource();
        // WhenAny never rethrows the task's failure. On timeout the task keeps running and is left
        // to the caller.
        await Task.WhenAny(task, Task.Delay(limit, timer.Token)).ConfigureAwait(false);

        // Stops the delay once the task has won, so its timer does not run on.
        timer.Cancel();
    }
}
