namespace Dallavel.Application;

/// <summary>
/// What is known of a configured AI service: nothing yet, saved but untested, the result of the
/// last connection test, or paused by local-only mode. Saved as its number in settings.json.
/// </summary>
public enum ProviderStatus
{
    NotConfigured,
    SavedUntested,
    Connected,
    Failed,
    PausedLocalOnly,

    Saved = SavedUntested,
    Ok = Connected,
    Fail = Failed,
    BlockedByLocalOnly = PausedLocalOnly,
}
