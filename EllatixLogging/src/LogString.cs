using System.Runtime.CompilerServices;
using Ellatix.Logging.Internal;

namespace Ellatix.Logging;

/// <summary>
/// A message for one log level. Interpolated text is only formatted when the category logs that
/// level; a plain string converts to it.
/// </summary>
[InterpolatedStringHandler]
public ref struct LogString<TLevel> where TLevel : ILogLevel
{
    private DefaultInterpolatedStringHandler _builder;
    private readonly string? _text;

    /// <summary>Whether the level was found enabled while formatting; null for a plain string.</summary>
    internal readonly bool? Enabled;

    public LogString(int literalLength, int formattedCount, LogCategory category, out bool enabled)
    {
        Enabled = enabled = category.IsEnabled(TLevel.Level);
        if (enabled)
            _builder = new DefaultInterpolatedStringHandler(literalLength, formattedCount);
    }

    private LogString(string text) => _text = text;

    public static implicit operator LogString<TLevel>(string text) => new(text);

    public void AppendLiteral(string value) => _builder.AppendLiteral(value);

    public void AppendFormatted<T>(T value) => _builder.AppendFormatted(value);

    public void AppendFormatted<T>(T value, string? format) => _builder.AppendFormatted(value, format);

    public void AppendFormatted<T>(T value, int alignment, string? format = null) => _builder.AppendFormatted(value, alignment, format);

    public void AppendFormatted(ReadOnlySpan<char> value) => _builder.AppendFormatted(value);

    internal string ToStringAndClear() => _text ?? _builder.ToStringAndClear();
}
