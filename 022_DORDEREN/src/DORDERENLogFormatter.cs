/*
 * Formats console log entries as single colored lines: a grey time stamp, then the level name in a
 * color picked by severity, then the message in white. Level names come from a shared table padded
 * to five characters so that messages line up. MonitorLogFormatter reuses that table to build a
 * plain line with no color codes and a millisecond time stamp.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;

namespace DORDEREN;

public class DORDERENLogFormatter : ConsoleFormatter
{
    public DORDERENLogFormatter() : base("DORDERENFormatter")
    {
    }

    /// <summary>
    /// ANSI escape sequences: the first code sets the foreground color, then 22 selects normal
    /// intensity and 1 selects bold.
    /// </summary>
    private const string ColorWhite = "\u001b[37m\u001b[22m";
    private const string ColorGrey = "\u001b[90m\u001b[22m";
    private const string ColorPaleBlue = "\u001b[34m\u001b[1m";
    private const string ColorYellow = "\u001b[33m\u001b[1m";
    private const string ColorRed = "\u001b[31m\u001b[1m";

    public static string MonitorLogFormatter(Microsoft.Extensions.Logging.LogLevel logLevel, string category, string message)
    {
        var levelString = LogLevelNames[(int)logLevel];

        return $"{DateTime.Now:HH:mm:ss.fff} {levelString} {message}";
    }

    /// <summary>
    /// Indexed by the numeric LogLevel value, from Trace at 0 to Critical at 5; the shorter names
    /// carry a leading space so every entry is five characters wide.
    /// </summary>
    private static readonly string[] LogLevelNames = ["TRACE", "DEBUG", " INFO", " WARN", "ERROR", " CRIT"];

    public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider scopeProvider, TextWriter textWriter)
    {
        // The entry's formatter delegate turns the state and the exception into the message text.
        var message = logEntry.Formatter(logEntry.State, logEntry.Exception);
        
        // Information is pale blue, Warning yellow, Error and Critical red, and Trace and Debug
        // white.
        var color = logEntry.LogLevel switch
        {
            Microsoft.Extensions.Logging.LogLevel.Information => ColorPaleBlue,
            Microsoft.Extensions.Logging.LogLevel.Warning => ColorYellow,
            Microsoft.Extensions.Logging.LogLevel.Error => ColorRed,
            Microsoft.Extensions.Logging.LogLevel.Critical => ColorRed,
            _ => ColorWhite
        };
        
        var logLevel = LogLevelNames[(int)logEntry.LogLevel];
        
        textWriter.Write($"{ColorGrey}{DateTime.Now:HH:mm:ss} {color}{logLevel} {ColorWhite}{message}");
        textWriter.WriteLine();
    }
}
