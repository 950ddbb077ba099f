/*
 * Hashes a char span case-insensitively to a CRC-32 code: the input is lowercased with the
 * invariant culture, encoded as UTF-8, then hashed. As a result, "Abc" and "abc" give the same
 * code. Make picks one scratch buffer holding both the lowered UTF-16 copy and the UTF-8 bytes. It
 * uses the stack for small inputs and pooled memory otherwise. Empty input returns Zero.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Ellatix.Strings;

namespace DORDEREN;

/// <summary>
/// High-throughput 32-bit checksum for string data.
/// </summary>
public readonly record struct KeyHash(uint Code) : IComparable<KeyHash>
{
    private const int STACK_ALLOC_THRESHOLD = 512;

    public static readonly KeyHash Zero = new(0);

    public static KeyHash Make(ReadOnlySpan<char> input)
    {
        if (input.IsEmpty)
            return Zero;

        // Checksums are case-insensitive so we lowercase first
        var utf16Length = input.Length * 2;
        var maxUtf8Length = Utf8.GetMaxByteCount(input.Length);
        var stackAllocLength = maxUtf8Length + utf16Length;

        if (stackAllocLength <= STACK_ALLOC_THRESHOLD)
        {
            // A fixed 512-byte stack buffer is allocated and then sliced to the needed length.
            Span<byte> stackBuffer = stackalloc byte[STACK_ALLOC_THRESHOLD];
            return MakeInternal(stackBuffer[..stackAllocLength], input);
        }

        using var buffer = SpanOwner<byte>.Allocate(stackAllocLength);
        return MakeInternal(buffer.Span[..stackAllocLength], input);
    }

    private static KeyHash MakeInternal(Span<byte> buffer, ReadOnlySpan<char> input)
    {
        var utf16Length = input.Length * 2;

        // The first utf16Length bytes are reinterpreted as chars to hold the lowered text. The
        // rest receives its UTF-8 encoding.
        var loweredChars = buffer.Slice(0, utf16Length).Cast<byte, char>();
        var utf8Bytes = buffer[utf16Length..];

        input.ToLowerInvariant(loweredChars);
        var bytesWritten = Utf8.GetBytes(loweredChars, utf8Bytes);
        return new KeyHash(Crc32.HashToUInt32(utf8Bytes[..bytesWritten]));
    }

    public int CompareTo(KeyHash other) => Code.CompareTo(other.Code);
}
