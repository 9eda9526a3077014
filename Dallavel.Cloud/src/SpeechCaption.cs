namespace Dallavel.Cloud;

/// <summary>
/// One realtime caption. Final is false for a partial that later captions replace; StartSeconds
/// is measured from the start of the recording.
/// </summary>
public sealed record SpeechCaption(string Text, bool Final, double StartSeconds);
