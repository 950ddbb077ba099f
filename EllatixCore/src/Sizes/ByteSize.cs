/*
 * Gives byte counts a typed native-width value. Helpers derive a size from a type, a span or a
 * list, and operators do arithmetic and comparison between sizes. Conversions are implicit to
 * nuint and ulong and from them, and explicit where a value may narrow or truncate.
 */
using System.Runtime.CompilerServices;
using Ellatix.Collections;

namespace Ellatix;

/// <summary>
/// A count of bytes, the width of a native size. Vulkan's 64-bit sizes take it through
/// <see cref="ByteSize64"/>, its 32-bit offsets through <see cref="ByteSize32"/>.
/// </summary>
public readonly struct ByteSize : IEquatable<ByteSize>, IComparable<ByteSize>
{
    public readonly nuint Bytes;

    public ByteSize(nuint bytes) => Bytes = bytes;

    public static ByteSize Zero => default;
    public static ByteSize One => new(1);
    public static ByteSize MaxValue => new(nuint.MaxValue);

    /// <summary>
    /// Binary units: 1536 bytes is 1.5 kilobytes.
    /// </summary>
    public double Kilobytes => Bytes / 1024.0;
    public double Megabytes => Bytes / (1024.0 * 1024.0);

    /// <summary>
    /// Uses the managed size of T, including any padding.
    /// </summary>
    public static ByteSize Of<T>() => new((nuint)Unsafe.SizeOf<T>());
    /// <summary>
    /// Element size times count, so ten floats give 40 bytes.
    /// </summary>
    public static ByteSize Of<T>(ElementCount Elements) => new((nuint)Unsafe.SizeOf<T>() * Elements.Value);
    public static ByteSize Of<T>(ReadOnlySpan<T> span) => Of<T>((ElementCount)span.Length);
    public static ByteSize Of<T>(INativeList<T> list) where T : unmanaged => list.Stride * list.Count;
    public static ByteSize Of(NativeStrideList list) => list.Stride * list.Count;
    public static ByteSize Of(long bytes) => new((nuint)bytes);
    public static ByteSize Of(ulong bytes) => new((nuint)bytes);

    /// <summary>
    /// The multiplication runs in long before the cast, so 4 kilobytes become 4096 bytes.
    /// </summary>
    public static ByteSize FromKilobytes(long kilobytes) => new((nuint)(kilobytes * 1024));
    public static ByteSize FromMegabytes(long megabytes) => new((nuint)(megabytes * 1024 * 1024));

    /// <summary>
    /// On a tie, both Max and Min return a.
    /// </summary>
    public static ByteSize Max(ByteSize a, ByteSize b) => a.Bytes >= b.Bytes ? a : b;
    public static ByteSize Min(ByteSize a, ByteSize b) => a.Bytes <= b.Bytes ? a : b;

    /// <summary>
    /// How many whole T fit in this size.
    /// </summary>
    public ElementCount ToElementCount<T>() => new(Bytes / (nuint)Unsafe.SizeOf<T>());

    public bool Equals(ByteSize other) => Bytes == other.Bytes;
    public override bool Equals(object? obj) => obj is ByteSize other && Equals(other);
    public override int GetHashCode() => Bytes.GetHashCode();
    public int CompareTo(ByteSize other) => Bytes.CompareTo(other.Bytes);
    public override string ToString() => $"{Bytes} B";

    public static ByteSize operator +(ByteSize a, ByteSize b) => new(a.Bytes + b.Bytes);
    public static ByteSize operator -(ByteSize a, ByteSize b) => new(a.Bytes - b.Bytes);
    public static ByteSize operator *(ByteSize a, ByteSize b) => new(a.Bytes * b.Bytes);
    /// <summary>
    /// Dividing or taking the remainder by a zero size throws DivideByZeroException, as integer
    /// division does.
    /// </summary>
    public static ByteSize operator /(ByteSize a, ByteSize b) => new(a.Bytes / b.Bytes);
    public static ByteSize operator %(ByteSize a, ByteSize b) => new(a.Bytes % b.Bytes);
    /// <summary>
    /// Int operands are cast to nuint before the arithmetic.
    /// </summary>
    public static ByteSize operator *(ByteSize a, int b) => new(a.Bytes * (nuint)b);
    public static ByteSize operator *(int a, ByteSize b) => new((nuint)a * b.Bytes);
    public static ByteSize operator *(ByteSize a, ElementCount b) => new(a.Bytes * b.Value);
    public static ByteSize operator *(ElementCount a, ByteSize b) => new(a.Value * b.Bytes);
    public static ByteSize operator /(ByteSize a, int b) => new(a.Bytes / (nuint)b);
    public static ByteSize operator +(ByteSize a, int b) => new(a.Bytes + (nuint)b);
    public static ByteSize operator -(ByteSize a, int b) => new(a.Bytes - (nuint)b);
    public static bool operator ==(ByteSize a, ByteSize b) => a.Bytes == b.Bytes;
    public static bool operator !=(ByteSize a, ByteSize b) => a.Bytes != b.Bytes;
    public static bool operator <(ByteSize a, ByteSize b) => a.Bytes < b.Bytes;
    public static bool operator >(ByteSize a, ByteSize b) => a.Bytes > b.Bytes;
    public static bool operator <=(ByteSize a, ByteSize b) => a.Bytes <= b.Bytes;
    public static bool operator >=(ByteSize a, ByteSize b) => a.Bytes >= b.Bytes;

    /// <summary>
    /// Conversion to nuint and ulong is implicit; conversion to int, uint, long or floating point
    /// needs a cast.
    /// </summary>
    public static implicit operator nuint(ByteSize size) => size.Bytes;
    public static implicit operator ulong(ByteSize size) => size.Bytes;
    public static explicit operator int(ByteSize size) => (int)size.Bytes;
    public static explicit operator uint(ByteSize size) => (uint)size.Bytes;
    public static explicit operator long(ByteSize size) => (long)size.Bytes;
    public static explicit operator float(ByteSize size) => size.Bytes;
    public static explicit operator double(ByteSize size) => size.Bytes;
    public static implicit operator ByteSize(nuint bytes) => new(bytes);
    public static implicit operator ByteSize(ulong bytes) => new((nuint)bytes);
    public static explicit operator ByteSize(int bytes) => new((nuint)bytes);
    public static explicit operator ByteSize(uint bytes) => new(bytes);
    /// <summary>
    /// The cast truncates the fraction, so 3.9 becomes 3 bytes.
    /// </summary>
    public static explicit operator ByteSize(double bytes) => new((nuint)bytes);
    public static explicit operator ByteSize(float bytes) => new((nuint)bytes);
    public static explicit operator ByteSize(long bytes) => new((nuint)bytes);
}

/// <summary>
/// Extension helpers for ByteSize. AlignTo takes 13 bytes with alignment 8 to (13 + 7) / 8 * 8 =
/// 16, keeps 16 at 16, and takes 10 with alignment 6 to 12.
/// </summary>
public static class ByteSizeExtensions
{
    /// <summary>
    /// Rounds up to the next multiple of alignment; an alignment of zero leaves the size as it is.
    /// </summary>
    public static ByteSize AlignTo(this ByteSize size, ByteSize alignment)
        => alignment.Bytes == 0 ? size : new((size.Bytes + alignment.Bytes - 1) / alignment.Bytes * alignment.Bytes);
}
