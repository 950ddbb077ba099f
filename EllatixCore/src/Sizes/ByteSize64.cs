namespace Ellatix;

/// <summary>
/// A count of bytes held in 64 bits whatever the platform, for native APIs whose sizes are 64-bit
/// (VkDeviceSize, size_t on 64-bit targets).
/// </summary>
public readonly struct ByteSize64 : IEquatable<ByteSize64>
{
    public readonly ulong Value;

    public ByteSize64(ulong value) => Value = value;

    public static ByteSize64 Zero => default;

    public bool Equals(ByteSize64 other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is ByteSize64 other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => $"{Value} B";

    public static implicit operator ByteSize64(ByteSize size) => new(size.Bytes);
    public static implicit operator ByteSize(ByteSize64 size) => new((nuint)size.Value);
    public static implicit operator ulong(ByteSize64 size) => size.Value;
    public static implicit operator ByteSize64(ulong bytes) => new(bytes);
}
