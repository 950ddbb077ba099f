namespace Ellatix;

/// <summary>
/// A count of bytes held in 32 bits, for native fields that are 32-bit (vertex strides and
/// offsets, dynamic descriptor offsets).
/// </summary>
public readonly struct ByteSize32 : IEquatable<ByteSize32>
{
    public readonly uint Bytes;

    public ByteSize32(uint bytes) => Bytes = bytes;

    public static ByteSize32 Zero => default;

    public bool Equals(ByteSize32 other) => Bytes == other.Bytes;
    public override bool Equals(object? obj) => obj is ByteSize32 other && Equals(other);
    public override int GetHashCode() => Bytes.GetHashCode();
    public override string ToString() => $"{Bytes} B";

    public static implicit operator ByteSize32(ByteSize size) => new(checked((uint)size.Bytes));
    public static implicit operator ByteSize(ByteSize32 size) => new(size.Bytes);
    public static implicit operator uint(ByteSize32 size) => size.Bytes;
    public static implicit operator ByteSize32(uint bytes) => new(bytes);
}

public static class ByteSize32Extensions
{
    /// <inheritdoc cref="ByteSizeExtensions.AlignTo"/>
    public static ByteSize32 AlignTo(this ByteSize32 size, ByteSize32 alignment)
        => alignment.Bytes == 0 ? size : new((size.Bytes + alignment.Bytes - 1) / alignment.Bytes * alignment.Bytes);
}
