namespace Dallavel.Application;

/// <summary>
/// The outcome of one health check: fine, working with a limitation, or missing.
/// </summary>
public enum HealthState
{
    Ok,
    Degraded,
    Missing,

    Healthy = Ok,
    Attention = Degraded,
    Warning = Degraded,
}
