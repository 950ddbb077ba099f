namespace Ellatix.Collections;

/// <summary>
/// A name that belongs to one kind of thing (<typeparamref name="TOwner"/>), so that names of
/// different kinds don't mix. Two names are equal when their text is.
/// </summary>
public readonly struct Name<TOwner> : IEquatable<Name<TOwner>>
{
    public readonly string? Value;

    public Name(string value)
    {
        Value = value;
    }

    public bool Equals(Name<TOwner> other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is Name<TOwner> other && Equals(other);
    public override int GetHashCode() => Value is null ? 0 : StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value ?? string.Empty;

    public static bool operator ==(Name<TOwner> a, Name<TOwner> b) => a.Equals(b);
    public static bool operator !=(Name<TOwner> a, Name<TOwner> b) => !a.Equals(b);
}
