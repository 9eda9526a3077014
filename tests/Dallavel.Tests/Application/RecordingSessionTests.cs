/*
 * Tests the recording session against a fake backend that writes the output file and raises events
 * on request. With a fixed clock, two starts in the same second get distinct names, a backend
 * death finalizes the session, and a reconnecting backend still counts as recording.
 */
using Dallavel.Application;
using Dallavel.Application.Contracts;
using Dallavel.Audio.Windows.Recording;

namespace Dallavel.Tests.Application;

public sealed class RecordingSessionTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("appl-rec-").FullName;

    /// <summary>A backend that writes the file it is handed and reports the phase it is set to.</summary>
    sealed class FileBackend : IRecordingBackend
    {
        /// <summary>
        /// The setter lets a test force a phase such as Reconnecting.
        /// </summary>
        public RecordingState State { get; set; } = RecordingState.Idle;
        public event Action<RecordingState>? StateChanged;
        public event Action<float>? AudioLevel;
        public event Action<string, string>? RecordingDied;
        /// <summary>
        /// Counts Stop calls, so the test can check that a dead session is stopped once.
        /// </summary>
        public int Stops;
        public void Start(string outputPath, int? targetPid, bool includeMic, bool useAec)
        {
            // Writing the file makes its name taken, so the next start at the same time has to
            // choose another.
            File.WriteAllBytes(outputPath, new byte[16]);
            State = State with { Phase = RecordingPhase.Recording, OutputPath = outputPath };
            StateChanged?.Invoke(State);
        }
        public void Stop() { Stops++; State = RecordingState.Idle; }
        public void TogglePause() { }
        public void SetMicrophone(bool on) { }
        public void Die() => RecordingDied?.Invoke("MicStopped", "device removed");
        public void Dispose() { }
    }

    [Fact]
    public void SessionsGetDistinctNamesAndADeadSessionIsFinalized()
    {
        var backend = new FileBackend();
        var at = new DateTimeOffset(2026, 5, 14, 1, 31, 0, TimeSpan.Zero);
        // The clock is fixed, so both starts fall in the same second.
        using var session = new RecordingSessionService(backend, () => at);
        (string, string, string)? died = null;
        session.SessionDied += (reason, detail, path) => died = (reason, detail, path);

        var first = session.Start(_dir);
        // The death raises SessionDied with the first path and stops the backend, and a new start
        // is allowed afterwards.
        backend.Die();
        var second = session.Start(_dir);

        Assert.Equal("veldalio_20260514_013100.m4a", Path.GetFileName(first));
        // The clash with the first file adds the suffix "-2".
        Assert.Equal("veldalio_20260514_013100-2.m4a", Path.GetFileName(second));
        Assert.Equal(("MicStopped", "device removed", first), died);
        Assert.Equal(1, backend.Stops);
    }

    [Fact]
    public void NoSecondStartWhileReconnecting()
    {
        var backend = new FileBackend();
        using var session = new RecordingSessionService(backend);
        session.Start(_dir);
        // Reconnecting still counts as recording, so a second Start throws.
        backend.State = backend.State with { Phase = RecordingPhase.Reconnecting };

        Assert.True(session.IsRecording);
        Assert.Throws<InvalidOperationException>(() => session.Start(_dir));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
