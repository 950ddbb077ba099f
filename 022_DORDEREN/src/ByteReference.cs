using Ellatix;
using Core;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class ByteReference : ContextReference
{
    [XmlAttribute("B")]
    public long B = int.MinValue;

    [XmlAttribute("KB")]
    public int KB = int.MinValue;

    [XmlAttribute("MB")]
    public int MB = int.MinValue;

    [XmlAttribute("GB")]
    public int GB = int.MinValue;

    [XmlIgnore]
    private long _value = long.MinValue;

    private const long BYTES_IN_KB = 1024;
    private const long BYTES_IN_MB = 1024 * 1024;
    private const long BYTES_IN_GB = 1024 * 1024 * 1024;

    public ByteReference() 
    { 
    }

    public ByteReference(long bytes) : this(Mod.Empty, bytes)
    {
    }

    public ByteReference(Mod mod, long bytes)
    {
        B = bytes;
        OnDataLoad(mod);
    }

    public static implicit operator long(ByteReference d) => d._value;
    private void SetValue()
    {
        // int.MinValue marks a unit that is not set, including B even though it is a long. With
        // nothing set, the value stays long.MinValue, which IsValid rejects.
        if (B == int.MinValue && KB == int.MinValue && MB == int.MinValue && GB == int.MinValue)
        {
            _value = long.MinValue;
            return;
        }

        // Set units add up, e.g. MB=1 and KB=2 give 1048576 + 2048 = 1050624 bytes. Multiplying by
        // the long constants widens the int fields, so large totals do not overflow int.
        _value = 0;

        // B
        if (B != int.MinValue)
            _value += B;

        //KB
        if (KB != int.MinValue)
            _value += KB * BYTES_IN_KB;

        //MB
        if (MB != int.MinValue)
            _value += MB * BYTES_IN_MB;

        // GB
        if (GB != int.MinValue)
            _value += GB * BYTES_IN_GB;
    }

    /// <summary>
    /// Zero is valid; only the unset marker or a negative total is not.
    /// </summary>
    public override bool IsValid() => !long.IsNegative(_value);

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    public static void ToNearest(ByteSize bytes, ref SpanBuilder sb)
        => ToNearest((long)bytes, ref sb);

    /// <summary>
    /// Converts byte count to the most appropriate unit (B, KB, MB, GB).
    /// Returns a human-readable string representation.
    /// </summary>
    public static void ToNearest(long bytes, ref SpanBuilder sb) 
    {
        var abs = bytes;

        // Up to 1024 bytes print as whole bytes. Above that, counts up to 512 KB print in KB, up
        // to 512 MB in MB, and beyond in GB. For example, 614400 bytes (600 KB) is past 512 KB and
        // prints as 0.6 MB.
        if (abs <= BYTES_IN_KB) // Up to 1 KB
        {
            sb.Append(bytes);
            sb.Append(" B".AsSpan());
        }
        else if (abs <= BYTES_IN_MB / 2) // Up to half a MB
        {
            AppendRounded(ref sb, bytes / 1024.0f);
            sb.Append(" KB".AsSpan());
        }
        else if (abs <= BYTES_IN_GB / 2) // Up to half a GB
        {
            AppendRounded(ref sb, bytes / (1024.0f * 1024));
            sb.Append(" MB".AsSpan());
        }
        else
        {
            AppendRounded(ref sb, bytes / (1024.0f * 1024 * 1024));
            sb.Append(" GB".AsSpan());
        }
    }

    /// <summary>
    /// Converts byte count to the most appropriate unit (B, KB, MB, GB).
    /// Returns a human-readable string representation.
    /// </summary>
    public static ReadOnlySpan<char> ToNearest(ByteSize bytes, Span<char> buffer)
        => ToNearest((long)bytes, buffer);

    /// <summary>
    /// Converts byte count to the most appropriate unit (B, KB, MB, GB).
    /// Returns a human-readable string representation.
    /// </summary>
    public static ReadOnlySpan<char> ToNearest(long bytes, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(bytes, ref sb);
        return sb.Written;
    }

    public static string AllocateNearestString(ByteSize bytes, int bufferSize = 128)
        => AllocateNearestString((long)bytes, bufferSize);

    public static string AllocateNearestString(long bytes, int bufferSize = 128)
    { 
        Span<char> buffer = stackalloc char[bufferSize];
        return ToNearest(bytes, buffer).ToString();
    }

    public static long Parse(string textureSummarySize)
    {
        if (string.IsNullOrEmpty(textureSummarySize))
            return 0;

        // Expects a number and a unit separated by a single space, e.g. "1.5 MB" gives 1572864.
        // The unit is case-insensitive, and any other shape returns 0.
        var parts = textureSummarySize.Split(' ');
        if (parts.Length != 2)
            return 0;

        if (!float.TryParse(parts[0], out float value))
            return 0;

        return parts[1].ToLowerInvariant() switch
        {
            "b" or "bytes" => (long)value,
            "kb" or "kilobytes" => (long)(value * BYTES_IN_KB),
            "mb" or "megabytes" => (long)(value * BYTES_IN_MB),
            "gb" or "gigabytes" => (long)(value * BYTES_IN_GB),
            _ => 0
        };
    }

    /// <summary>
    /// Values under 1 keep one decimal, so 0.59 MB prints as 0.6 rather than 1.
    /// </summary>
    internal static void AppendRounded(ref SpanBuilder sb, float value) =>
        // Round to 1 decimal for values < 1, 0 decimals for values >= 1
        sb.Append(value, value < 1f ? "F1".AsSpan() : "F0".AsSpan());
}
