/*
 * Holds UTF-8 bytes in an owned array and exposes their length, a copy, a read-only span view and
 * a decoded string.
 */
namespace Ellatix.Strings;

/// <summary>
/// An owned UTF-8 string without terminator.
/// </summary>
public readonly struct String8
{
    private readonly byte[] _bytes;

    public String8(byte[] bytes) => _bytes = bytes;

    /// <summary>
    /// A default value has no array and reports a length of 0.
    /// </summary>
    public int Length => _bytes?.Length ?? 0;

    /// <summary>
    /// The destination must be at least Length bytes long, or the copy throws.
    /// </summary>
    public void CopyTo(Span<byte> destination) => _bytes.AsSpan().CopyTo(destination);

    public static explicit operator ReadOnlySpan<byte>(String8 value) => value._bytes;

    public override string ToString() => Utf8.GetString(_bytes);
}
