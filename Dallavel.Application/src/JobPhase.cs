namespace Dallavel.Application;

/// <summary>
/// Where a post-processing job stands. The two pending phases come first, since the queue tests
/// them as <c>&lt;= PausedForRecording</c>. The later names are the library's words for the same
/// phases.
/// </summary>
public enum JobPhase
{
    Queued,
    PausedForRecording,
    WaitingForModel,
    Decoding,
    TranscribingSystemAudio,
    TranscribingMicrophone,
    Deduplicating,
    Analyzing,
    Completed,
    Failed,
    Cancelled,

    Pending = Queued,
    WaitingForRecording = PausedForRecording,
    Decode = Decoding,
    Probing = Decoding,
    Remote = TranscribingSystemAudio,
    Transcribing = TranscribingSystemAudio,
    Mic = TranscribingMicrophone,
    Diarizing = TranscribingMicrophone,
    Merge = Deduplicating,
    Analyze = Analyzing,
    Summarising = Analyzing,
    Done = Completed,
    Canceled = Cancelled,
}
