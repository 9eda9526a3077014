/*
 * Drives RecorderWatchdog with a DisabledCaptureSource that is never started. Unpaused, the
 * watchdog must raise RecordingDied with MicStopped within eight seconds. Paused, it must raise
 * nothing for six seconds.
 */
using Dallavel.Audio.Windows.Capture;
using Dallavel.Audio.Windows.Recording;

namespace Dallavel.Tests.Audio;

public class RecorderWatchdogTests
{
    [Fact]
    public async Task StoppedSourceIsReportedOnTheFirstTick()
    {
        var source = new DisabledCaptureSource();   // never started: IsRunning is false
        var died = new TaskCompletionSource<RecordingDeathReason>();
        using var watchdog = new RecorderWatchdog(Path.GetTempFileName(), source);
        watchdog.RecordingDied += (reason, _) => died.TrySetResult(reason);

        // WaitAsync bounds the wait, so a missing event fails the test instead of hanging it.
        var reason = await died.Task.WaitAsync(TimeSpan.FromSeconds(8));

        Assert.Equal(RecordingDeathReason.MicStopped, reason);
    }

    [Fact]
    public async Task NoVerdictWhilePaused()
    {
        var source = new DisabledCaptureSource();
        var died = false;
        using var watchdog = new RecorderWatchdog(Path.GetTempFileName(), source);
        watchdog.RecordingDied += (_, _) => died = true;
        // The watchdog is paused right after it is created, so its ticks see the stopped source
        // only while paused.
        watchdog.SetPaused(true);

        await Task.Delay(TimeSpan.FromSeconds(6));

        Assert.False(died);
    }
}
