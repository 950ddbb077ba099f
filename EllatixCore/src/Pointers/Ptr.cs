/*
 * Wraps raw void* and T* pointers in value types that convert freely to and from pointers and
 * nint, compare by address and print as hex. The untyped form offsets by bytes and the typed form
 * by elements, and Cast moves between them.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.Pointers;

/// <summary>
/// An untyped native pointer, the size of a native pointer, usable wherever void* is.
/// </summary>
public readonly unsafe struct Ptr : INullable, IEquatable<Ptr>
{
    private readonly void* _value;

    public Ptr(void* value) => _value = value;

    public static Ptr Null => default;

    public bool IsNull() => _value == null;
    public bool IsNotNull() => _value != null;

    /// <summary>
    /// Only the pointer's type changes; the memory it points at is not touched.
    /// </summary>
    public Ptr<T> Cast<T>() => (T*)_value;
    /// <summary>
    /// The offset counts bytes, so 0x1000 offset by 16 gives 0x1010.
    /// </summary>
    public Ptr Offset(ByteSize byteOffset) => (byte*)_value + (nint)byteOffset;
    /// <summary>
    /// The count goes through ElementCount's checked int conversion, so more than int.MaxValue
    /// elements throws OverflowException.
    /// </summary>
    public Span<T> AsSpan<T>(ElementCount count) => new(_value, (int)count);

    public bool Equals(Ptr other) => _value == other._value;
    public override bool Equals(object? obj) => obj is Ptr other && Equals(other);
    /// <summary>
    /// Hash code and equality both depend on the address alone.
    /// </summary>
    public override int GetHashCode() => ((nint)_value).GetHashCode();
    public override string ToString() => $"0x{(nint)_value:X}";

    public static bool operator ==(Ptr a, Ptr b) => a._value == b._value;
    public static bool operator !=(Ptr a, Ptr b) => a._value != b._value;

    public static implicit operator Ptr(void* value) => new(value);
    public static implicit operator void*(Ptr ptr) => ptr._value;
    public static implicit operator Ptr(nint value) => new((void*)value);
    public static implicit operator nint(Ptr ptr) => (nint)ptr._value;
}

/// <summary>
/// A typed native pointer, the size of a native pointer, usable wherever T* is.
/// </summary>
public readonly unsafe struct Ptr<T> : INullable, IEquatable<Ptr<T>>
{
    private readonly T* _value;

    public Ptr(T* value) => _value = value;

    public static Ptr<T> Null => default;

    /// <summary>
    /// Dereferences without any check, so the pointer must be non-null and point at a live T.
    /// </summary>
    public ref T Value => ref *_value;
    /// <summary>
    /// The index is not bounds-checked.
    /// </summary>
    public ref T this[int index] => ref _value[index];

    public bool IsNull() => _value == null;
    public bool IsNotNull() => _value != null;

    /// <summary>
    /// The offset counts elements scaled by the size of T, so a Ptr&lt;int&gt; at 0x1000 offset by
    /// 3 gives 0x100C.
    /// </summary>
    public Ptr<T> Offset(int count) => _value + count;
    public Ptr<TOther> Cast<TOther>() => (TOther*)_value;
    public Span<T> AsSpan(ElementCount count) => new(_value, (int)count);

    public bool Equals(Ptr<T> other) => _value == other._value;
    public override bool Equals(object? obj) => obj is Ptr<T> other && Equals(other);
    public override int GetHashCode() => ((nint)_value).GetHashCode();
    public override string ToString() => $"0x{(nint)_value:X}";

    public static bool operator ==(Ptr<T> a, Ptr<T> b) => a._value == b._value;
    public static bool operator !=(Ptr<T> a, Ptr<T> b) => a._value != b._value;

    public static implicit operator Ptr<T>(T* value) => new(value);
    public static implicit operator T*(Ptr<T> ptr) => ptr._value;
    public static implicit operator void*(Ptr<T> ptr) => ptr._value;
    public static implicit operator Ptr(Ptr<T> ptr) => ptr._value;
    /// <summary>
    /// Explicit because the untyped pointer carries no element type to check against.
    /// </summary>
    public static explicit operator Ptr<T>(Ptr ptr) => (T*)(void*)ptr;
    public static implicit operator nint(Ptr<T> ptr) => (nint)ptr._value;
    public static explicit operator Ptr<T>(nint value) => (T*)value;
}
