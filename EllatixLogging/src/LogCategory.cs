using System.Runtime.CompilerServices;
using Ellatix.Logging.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ellatix.Logging;

/// <summary>
/// A named log source over Microsoft.Extensions.Logging. Categories are made in static fields, often
/// before the program has set up logging, so each one takes its logger from <see cref="Factory"/>
/// when it is first used after the factory was set.
/// </summary>
public sealed class LogCategory
{
    /// <summary>
    /// The factory every category logs through; the program sets it once its providers are made.
    /// Until then nothing is written.
    /// </summary>
    public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;

    private sealed record Bound(ILoggerFactory Factory, ILogger Logger);

    private readonly string _name;
    private Bound? _bound;

    private LogCategory(string name) => _name = name;

    public static LogCategory Make(string name) => new(name);

    internal ILogger Logger
    {
        get
        {
            // One reference holds the factory and its logger, so a thread never pairs a new
            // factory with an old logger.
            var bound = _bound;
            var factory = Factory;
            if (bound is null || bound.Factory != factory)
                _bound = bound = new Bound(factory, factory.CreateLogger(_name));
            return bound.Logger;
        }
    }

    internal bool IsEnabled(LogLevel level) => Logger.IsEnabled(level);

    /// <summary>Logs the calling member's name, for tracing calls.</summary>
    public void Trace([CallerMemberName] string member = "")
    {
        var logger = Logger;
        if (logger.IsEnabled(LogLevel.Trace))
            logger.Log(LogLevel.Trace, member);
    }

    public void Debug([InterpolatedStringHandlerArgument("")] LogString<Internal.Debug> message) => Write(ref message);

    public void Info([InterpolatedStringHandlerArgument("")] LogString<Info> message) => Write(ref message);

    public void Warning([InterpolatedStringHandlerArgument("")] LogString<Warning> message) => Write(ref message);

    public void Error([InterpolatedStringHandlerArgument("")] LogString<Error> message) => Write(ref message);

    public void Error(Exception exception)
    {
        var logger = Logger;
        if (logger.IsEnabled(LogLevel.Error))
            logger.Log(LogLevel.Error, exception, exception.ToString());
    }

    private void Write<TLevel>(ref LogString<TLevel> message) where TLevel : ILogLevel
    {
        // A plain string is checked here; an interpolated one was checked before it was formatted.
        if (message.Enabled ?? IsEnabled(TLevel.Level))
            Logger.Log(TLevel.Level, message.ToStringAndClear());
    }
}
