/*
 * Checks that a LogCategory made before any logger factory exists later logs through whatever
 * LogCategory.Factory is set. Messages below the enabled level must be dropped without their
 * interpolated text ever being built, and Trace must log the calling member's name.
 * CapturingProvider records every entry its loggers are handed. The test puts the previous factory
 * back in finally, since Factory is shared by the whole process.
 */
using Ellatix.Logging;
using Ellatix.Logging.Extensions;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Tests.Logging;

/// <summary>Collects what reaches Microsoft.Extensions.Logging, from the level it is made with on.</summary>
internal sealed class CapturingProvider(LogLevel minimum) : ILoggerProvider
{
    public readonly List<(string Category, LogLevel Level, string Message, Exception? Exception)> Entries = [];

    private LogLevel Minimum => minimum;

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(CapturingProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Log below records whatever it is given, and the factory's minimum is Trace, so this
        /// check is what keeps Debug and Trace entries out of an Information provider.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= provider.Minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => provider.Entries.Add((category, logLevel, formatter(state, exception), exception));

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    }
}

/// <summary>Tests that set the process-wide <see cref="LogCategory.Factory"/> run one at a time.</summary>
[CollectionDefinition("LogCategory.Factory")]
public class LogFactoryCollection;

[Collection("LogCategory.Factory")]
public class LogCategoryTests
{
    [Fact]
    public void CategoriesLogThroughTheFactorySetAfterThemAndFormatOnlyEnabledLevels()
    {
        // Made before the program sets up logging, as the static categories are.
        var category = LogCategory.Make("Early");
        // Logged before the capturing factory exists, so it is not among the entries asserted
        // below.
        category.Info("before any factory");

        var provider = new CapturingProvider(LogLevel.Information);
        var previous = LogCategory.Factory;
        LogCategory.Factory = LoggerFactory.Create(builder => builder.AddProvider(provider).SetMinimumLevel(LogLevel.Trace));
        try
        {
            int formatted = 0;
            // Counts how often an interpolated message is really built: the disabled Debug call
            // must leave it at zero, so the Info message reads "info 1".
            string Count() => (++formatted).ToString();

            category.Debug($"debug {Count()}");
            category.Info($"info {Count()}");
            category.Warning("plain warning");
            category.Trace();
            var exception = new InvalidOperationException("boom");
            category.Error(exception);
            "from an extension".LogError();

            // The disabled debug message was never formatted.
            Assert.Equal(1, formatted);
            // Debug and the bare Trace are absent. The error entry's text is the exception's
            // ToString, and the string extension logs under the category named Default.
            Assert.Equal(
                [("Early", LogLevel.Information, "info 1"), ("Early", LogLevel.Warning, "plain warning"), ("Early", LogLevel.Error, exception.ToString()), ("Default", LogLevel.Error, "from an extension")],
                provider.Entries.Select(e => (e.Category, e.Level, e.Message)));
            Assert.Same(exception, provider.Entries[2].Exception);

            // Trace names the calling member.
            var tracing = new CapturingProvider(LogLevel.Trace);
            LogCategory.Factory = LoggerFactory.Create(builder => builder.AddProvider(tracing).SetMinimumLevel(LogLevel.Trace));
            category.Trace();
            Assert.Equal((LogLevel.Trace, nameof(CategoriesLogThroughTheFactorySetAfterThemAndFormatOnlyEnabledLevels)), (tracing.Entries[0].Level, tracing.Entries[0].Message));
        }
        finally
        {
            LogCategory.Factory = previous;
        }
    }
}
