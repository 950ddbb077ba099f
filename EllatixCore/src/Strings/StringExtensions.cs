namespace Ellatix.Strings.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Decodes UTF-8 bytes into a (UTF-16) string.
    /// </summary>
    public static string ToString16(this ReadOnlySpan<byte> utf8) => Utf8.GetString(utf8);

    /// <summary>
    /// The size in the nearest unit: bytes up to 1 KB, then KB up to half a MB, MB up to half a GB,
    /// else GB; one decimal below 1, none from 1 up (614400 bytes give "0.6 MB").
    /// </summary>
    public static string AllocateNearestString(this ByteSize size)
    {
        const double kb = 1024, mb = kb * 1024, gb = mb * 1024;
        double bytes = size.Bytes;
        if (bytes <= kb)
            return $"{size.Bytes} B";

        var (value, unit) = bytes <= mb / 2 ? (bytes / kb, "KB") : bytes <= gb / 2 ? (bytes / mb, "MB") : (bytes / gb, "GB");
        return $"{value.ToString(value < 1 ? "F1" : "F0")} {unit}";
    }
}
