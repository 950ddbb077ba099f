namespace Ellatix;

/// <summary>
/// A one-byte boolean as native APIs pass it (0 is false, anything else true).
/// </summary>
public readonly struct Bool8 : IEquatable<Bool8>
{
    private readonly byte Value;

    private Bool8(bool value) => Value = value ? (byte)1 : (byte)0;

    public static implicit operator bool(Bool8 value) => value.Value != 0;
    public static implicit operator Bool8(bool value) => new(value);

    public bool Equals(Bool8 other) => (Value != 0) == (other.Value != 0);
    public override bool Equals(object obj) => obj is Bool8 other && Equals(other);
    public override int GetHashCode() => (Value != 0).GetHashCode();
    public override string ToString() => (Value != 0).ToString();
}
