/*
 * Wraps an element count as a native-width unsigned value. Conversions to and from int are
 * implicit but checked, while the one from nuint must be written out.
 */
namespace Ellatix;

/// <summary>
/// A number of elements, the width of a native size.
/// </summary>
public readonly struct ElementCount : IEquatable<ElementCount>
{
    public readonly nuint Value;

    public ElementCount(nuint value) => Value = value;

    public static ElementCount New(int value) => new((nuint)value);
    public static ElementCount Of(ulong value) => new((nuint)value);

    public bool Equals(ElementCount other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is ElementCount other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();

    public static ElementCount operator +(ElementCount a, ElementCount b) => new(a.Value + b.Value);
    public static ElementCount operator -(ElementCount a, ElementCount b) => new(a.Value - b.Value);
    public static ElementCount operator *(ElementCount a, ElementCount b) => new(a.Value * b.Value);
    /// <summary>
    /// Division truncates, and a zero divisor throws DivideByZeroException.
    /// </summary>
    public static ElementCount operator /(ElementCount a, ElementCount b) => new(a.Value / b.Value);
    /// <summary>
    /// Equality and ordering compare the raw values.
    /// </summary>
    public static bool operator ==(ElementCount a, ElementCount b) => a.Value == b.Value;
    public static bool operator !=(ElementCount a, ElementCount b) => a.Value != b.Value;
    public static bool operator <(ElementCount a, ElementCount b) => a.Value < b.Value;
    public static bool operator >(ElementCount a, ElementCount b) => a.Value > b.Value;
    public static bool operator <=(ElementCount a, ElementCount b) => a.Value <= b.Value;
    public static bool operator >=(ElementCount a, ElementCount b) => a.Value >= b.Value;

    public static implicit operator nuint(ElementCount count) => count.Value;
    /// <summary>
    /// A count above int.MaxValue throws OverflowException here instead of wrapping.
    /// </summary>
    public static implicit operator int(ElementCount count) => checked((int)count.Value);
    /// <summary>
    /// A negative int throws OverflowException, so -1 never becomes a huge count.
    /// </summary>
    public static implicit operator ElementCount(int value) => new(checked((nuint)value));
    public static explicit operator ElementCount(nuint value) => new(value);
}
