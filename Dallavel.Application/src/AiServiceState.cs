namespace Dallavel.Application;

/// <summary>
/// Whether the current AI service can be used: not set up, ready, or paused by local-only mode.
/// </summary>
public enum AiServiceState
{
    NotConfigured,
    Ready,
    Paused,

    Unconfigured = NotConfigured,
    Active = Ready,
    Disabled = Paused,
}
