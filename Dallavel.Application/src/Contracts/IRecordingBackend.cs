namespace Dallavel.Application.Contracts;

/// <summary>
/// The recording engine behind a <see cref="RecordingSessionService"/>: it writes the file it is
/// handed and reports its state, level and death.
/// </summary>
public interface IRecordingBackend : IDisposable
{
    RecordingState State { get; }

    event Action<RecordingState>? StateChanged;
    event Action<float>? AudioLevel;
    /// <summary>Raised with a reason and a detail when the recording ended on its own.</summary>
    event Action<string, string>? RecordingDied;

    void Start(string outputPath, int? targetPid, bool includeMic, bool useAec);
    void Stop();
    void TogglePause();
    void SetMicrophone(bool on);
}
