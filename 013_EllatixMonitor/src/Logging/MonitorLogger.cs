/*
 * Turns each log call into one text line, reshaped by the static LogFormatter when it is set, and
 * passes it to the provider's AddMessage; every level is enabled and BeginScope returns no scope.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Ellatix.Monitor.Logging;

public class MonitorLogger : ILogger, IDisposable
{
    private readonly string _categoryName;
    private readonly MonitorLoggerProvider _provider;
    /// <summary>
    /// Static, so one setting applies to every logger; it gets level, category and the already
    /// formatted text.
    /// </summary>
    public static Func<LogLevel, string, string, string>? LogFormatter { get; set; }

    public MonitorLogger(string categoryName, MonitorLoggerProvider provider)
    {
        _provider = provider;
        _categoryName = categoryName;
    }
    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <inheritdoc />
    public virtual void Log<TState>(LogLevel logLevel, EventId eventId,
        TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The caller's formatter always runs first; LogFormatter only wraps its output.
        var message = LogFormatter is null
            ? formatter(state, exception)
            : LogFormatter(logLevel, _categoryName, formatter(state, exception));

        _provider.AddMessage(message);
    }

    /// <inheritdoc />
    public bool IsEnabled(LogLevel logLevel)
    {
        // No level is filtered here, so every call reaches Log.
        return true;
    }

    /// <inheritdoc />
    public IDisposable? BeginScope<TState>(TState state)
    {
        return null;
    }
}
