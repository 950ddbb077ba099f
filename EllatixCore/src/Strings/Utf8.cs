using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using Ellatix.Pointers;

namespace Ellatix.Strings;

/// <summary>
/// UTF-8 text helpers for native strings and byte spans.
/// </summary>
public static unsafe class Utf8
{
    public static int GetMaxByteCount(int charCount) => Encoding.UTF8.GetMaxByteCount(charCount);

    public static int GetByteCount(ReadOnlySpan<char> chars) => Encoding.UTF8.GetByteCount(chars);

    /// <summary>
    /// Writes no terminator; returns the number of bytes written.
    /// </summary>
    public static int GetBytes(ReadOnlySpan<char> chars, Span<byte> bytes) => Encoding.UTF8.GetBytes(chars, bytes);

    public static OperationStatus FromUtf16(ReadOnlySpan<char> source, Span<byte> destination, out int charsRead, out int bytesWritten)
        => System.Text.Unicode.Utf8.FromUtf16(source, destination, out charsRead, out bytesWritten);

    public static string GetString(ReadOnlySpan<byte> bytes) => Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Reads a zero-terminated native string; a null pointer gives null.
    /// </summary>
    public static string? GetString(Ptr<byte> text) => text.IsNull() ? null : GetString(GetNullTerminatedSpan(text));

    /// <summary>
    /// The bytes of a zero-terminated native string, without the terminator.
    /// </summary>
    public static ReadOnlySpan<byte> GetNullTerminatedSpan(Ptr<byte> text) => MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)text);

    /// <summary>
    /// Path operations on UTF-8 paths; both '/' and '\' separate directories.
    /// </summary>
    public static class Path
    {
        /// <summary>
        /// The part before the last separator, or empty when there is none.
        /// </summary>
        public static ReadOnlySpan<byte> GetDirectoryName(ReadOnlySpan<byte> path)
        {
            var end = path.LastIndexOfAny((byte)'/', (byte)'\\');
            return end < 0 ? ReadOnlySpan<byte>.Empty : path[..end];
        }

        /// <summary>
        /// Joins with '/'; a rooted second path or an empty first one gives the second path alone.
        /// </summary>
        public static String8 Combine(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
        {
            if (first.IsEmpty || (!second.IsEmpty && second[0] is (byte)'/' or (byte)'\\'))
                return new String8(second.ToArray());

            var needsSeparator = first[^1] is not ((byte)'/' or (byte)'\\');
            var bytes = new byte[first.Length + (needsSeparator ? 1 : 0) + second.Length];
            first.CopyTo(bytes);
            if (needsSeparator)
                bytes[first.Length] = (byte)'/';
            second.CopyTo(bytes.AsSpan(bytes.Length - second.Length));
            return new String8(bytes);
        }
    }
}
