namespace PelvaLia.Core.Platform;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}

/// <summary>A sink for diagnostic lines, each with a level and a category.</summary>
public interface ILog
{
    void Write(LogLevel level, string category, string message, Exception? exception = null);

    void Debug(string category, string message, Exception? exception = null) => Write(LogLevel.Debug, category, message, exception);
    void Info(string category, string message, Exception? exception = null) => Write(LogLevel.Info, category, message, exception);
    void Warn(string category, string message, Exception? exception = null) => Write(LogLevel.Warn, category, message, exception);
    void Error(string category, string message, Exception? exception = null) => Write(LogLevel.Error, category, message, exception);
}

/// <summary>The same shorthands for a concrete log class, whose interface members are not in reach without a cast.</summary>
public static class LogExtensions
{
    public static void Debug(this ILog log, string category, string message, Exception? exception = null)
        => log.Write(LogLevel.Debug, category, message, exception);
    public static void Info(this ILog log, string category, string message, Exception? exception = null)
        => log.Write(LogLevel.Info, category, message, exception);
    public static void Warn(this ILog log, string category, string message, Exception? exception = null)
        => log.Write(LogLevel.Warn, category, message, exception);
    public static void Error(this ILog log, string category, string message, Exception? exception = null)
        => log.Write(LogLevel.Error, category, message, exception);
}

/// <summary>A log that drops every line.</summary>
public sealed class NullLog : ILog
{
    public static NullLog Instance { get; } = new();
    public void Write(LogLevel level, string category, string message, Exception? exception = null) { }
}
