namespace Dallavel.Core.Logic;

/// <summary>How loudly the system audio came back through the microphone.</summary>
public enum EchoVerdict { Clean, Suspect, Echo }

/// <summary>How local live captions run; see <see cref="LiveCaptionEngine.ModeFor"/>.</summary>
public enum LocalLiveMode { Window, Rolling }

public enum LiveCaptionRequestKind { Interim, Final }

public enum LiveUtteranceEventKind { Interim, Final, Cut }

/// <summary>
/// When the previous sentence is passed to the recognizer as context. The default, AfterCut, gives
/// it only when that sentence was cut mid-talk.
/// </summary>
public enum LiveCaptionContext { AfterCut, Always, None }
