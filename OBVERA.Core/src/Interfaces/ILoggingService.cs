using Microsoft.Extensions.Logging;
using System;

namespace OBVERA.Core.Interfaces;

/// <summary>
/// General logging functionality
/// </summary>
public interface ILoggingService
{
    /// <summary>
    /// The three string-only overloads carry a fixed severity, while Log(LogLevel, string) lets the
    /// caller choose one.
    /// </summary>
    void Log(string message);
    void LogError(string message);
    void LogWarning(string message);

    void Log(LogLevel level, string message);
    /// <summary>
    /// The bool reports whether the truncation succeeded.
    /// </summary>
    bool TruncateLogFile();

    /// <summary>Notify active subscribers when a new line is logged</summary>
    event Action<LogLevel, string> LogReceived;

    /// <summary>Notify active subscribers when the log file was cleaned</summary>
    event Action LogCleared;

    /// <summary>Cleared all cached logs</summary>
    void ClearLog();
}
