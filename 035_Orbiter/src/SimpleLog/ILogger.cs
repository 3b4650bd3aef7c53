namespace SimpleLog;

public enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error,
    Fatal
}

/// <summary>
/// Interface for loggers.
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Logs a message with the specified log level.
    /// </summary>
    /// <param name="message">The message to be logged.</param>
    /// <param name="level">The log level of the message (default: LogLevel.Information).</param>
    void Log(string message, LogLevel level = LogLevel.Information);
    
    /// <summary>
    /// Writes without a level; an empty message gives a blank line.
    /// </summary>
    void WriteLine(string message = "");
    
    /// <summary>
    /// Format string the logger uses for timestamps.
    /// </summary>
    string DateTimeFormat { get; }
}
