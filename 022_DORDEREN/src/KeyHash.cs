/*
 * Hashes a key as CRC-32 over its lowercased text encoded to UTF-8, so keys that differ only in
 * letter case hash alike; ordering compares the raw 32-bit code.
 */
using System.Buffers;
using System.IO.Hashing;
using Ellatix.Strings;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public readonly record struct KeyHash(uint Code) : IComparable<KeyHash>
{
    public static readonly KeyHash Zero = new(0);

    private const int STACK_ALLOC_THRESHOLD = 512;

    /// <summary>
    /// The buffer holds two bytes per input char for the lowercased copy, then the UTF-8 bytes
    /// after it; a 10-char key fills bytes 0–19 and encodes from byte 20 on.
    /// </summary>
    private static KeyHash MakeInternal(Span<byte> buffer, scoped ReadOnlySpan<char> input)
    {
        var charByteLength = 2 * input.Length;
        var asChars = buffer[..charByteLength].Cast<byte, char>();
        var remaining = buffer[charByteLength..];
        input.ToLowerInvariant(asChars);

        var byteLength = Utf8.GetBytes(asChars, remaining);

        return new KeyHash(Crc32.HashToUInt32(remaining[..byteLength]));
    }

    public int CompareTo(KeyHash other)
    {
        return Code.CompareTo(other.Code);
    }
}
