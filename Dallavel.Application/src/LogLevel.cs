namespace Dallavel.Application;

/// <summary>
/// Severity of a log entry, lowest first: AppLog filters by comparing the numbers, and the log
/// picker's index is cast straight to it.
/// </summary>
public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Information = Info,
}
