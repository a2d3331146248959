/*
 * Defines a log line with a short level tag and a display brush, and a logging service that sends
 * each message to the Microsoft.Extensions.Logging logger, then to a disk file, then to
 * LogReceived subscribers. The file writer is opened lazily on the first write or reopened by
 * TruncateLogFile, both under _fileLock. Any file failure sets _fileLoggingDisabled, which stops
 * file writes until a later TruncateLogFile succeeds. ClearLog only raises LogCleared and leaves
 * the disk file as it is.
 */
using Avalonia.Media;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.Core.Utils;

public class LogEntry
{
    public DateTime Timestamp { get; set; }
    public string Message { get; set; }
    public LogLevel Level { get; set; }
    
    /// <summary>
    /// Any level not named here, such as LogLevel.None, shows as "INF", matching the blue brush
    /// below.
    /// </summary>
    public string LevelTag => Level switch
    {
        LogLevel.Error or LogLevel.Critical => "ERR",
        LogLevel.Warning => "WRN",
        LogLevel.Information => "INF",
        LogLevel.Debug or LogLevel.Trace => "DBG",
        _ => "INF"
    };

    public IBrush LevelColor => Level switch
    {
        LogLevel.Error or LogLevel.Critical => Brushes.IndianRed,
        LogLevel.Warning => Brushes.Orange,
        LogLevel.Information => Brushes.DodgerBlue,
        LogLevel.Debug or LogLevel.Trace => Brushes.Gray,
        _ => Brushes.DodgerBlue
    };
}

public class LoggingService : ILoggingService
{
    private readonly ILogger _logger;
    private StreamWriter? _fileWriter;
    /// <summary>
    /// Set by any failure in file writing; only a successful TruncateLogFile clears it again.
    /// </summary>
    private bool _fileLoggingDisabled;
    private readonly Lock _fileLock = new();

    public LoggingService(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<LoggingService>();
    }

    public event Action<LogLevel, string>? LogReceived;

    public event Action? LogCleared;

    public void ClearLog()
    {
        LogCleared?.Invoke();
    }

    public void Log(string message) => Log(LogLevel.Information, message);
    public void LogError(string message) => Log(LogLevel.Error, message);
    public void LogWarning(string message) => Log(LogLevel.Warning, message);

    /// <summary>
    /// Starts a fresh disk log for this session, discarding the previous one.
    /// Returns false if the fresh writer could not be created; file logging is then disabled.
    /// </summary>
    public bool TruncateLogFile()
    {
        try
        {
            using (_fileLock.EnterScope())
            {
                _fileWriter?.Dispose();
                _fileWriter = null;
                Directory.CreateDirectory(Constants.WorkFolder);
                // Opening with append false empties the file, and AutoFlush pushes each line to
                // disk as it is written.
                _fileWriter = new StreamWriter(Constants.LogFilePath, append: false) { AutoFlush = true };
                _fileLoggingDisabled = false;
            }
            return true;
        }
        catch
        {
            _fileLoggingDisabled = true;
            return false;
        }
    }

    public void Log(LogLevel level, string message)
    {
        _logger.Log(level, message);
        WriteToFile(level, message);
        // Handlers run on the caller's thread after the file write, so an exception thrown by a
        // handler reaches the caller.
        LogReceived?.Invoke(level, message);
    }

    /// <summary>
    /// Appends the line, with timestamp and level, to the disk log; any failure disables file logging.
    /// </summary>
    private void WriteToFile(LogLevel level, string message)
    {
        if (_fileLoggingDisabled) return;
        try
        {
            using (_fileLock.EnterScope())
            {
                if (_fileWriter is null)
                {
                    Directory.CreateDirectory(Constants.WorkFolder);
                    // Because append is false, the first message of a session also empties any
                    // earlier log file when TruncateLogFile was not called.
                    _fileWriter = new StreamWriter(Constants.LogFilePath, append: false) { AutoFlush = true };
                }
                // Each line holds the local time to the millisecond, then the level name in
                // brackets, such as "[Warning]", then the message.
                _fileWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }
        catch
        {
            _fileLoggingDisabled = true;
        }
    }
}
