/*
 * Marker types that expose a Microsoft.Extensions.Logging level as a static member, so generic
 * code can read the level from a type argument without an instance.
 */
using Microsoft.Extensions.Logging;

namespace Ellatix.Logging.Internal;

/// <summary>Names a log level as a type, for <see cref="LogString{TLevel}"/>.</summary>
public interface ILogLevel
{
    static abstract LogLevel Level { get; }
}

public sealed class Debug : ILogLevel
{
    public static LogLevel Level => LogLevel.Debug;
}

public sealed class Info : ILogLevel
{
    public static LogLevel Level => LogLevel.Information;
}

public sealed class Warning : ILogLevel
{
    public static LogLevel Level => LogLevel.Warning;
}

public sealed class Error : ILogLevel
{
    public static LogLevel Level => LogLevel.Error;
}
