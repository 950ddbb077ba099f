/*
 * Wraps an int pass number as a typed key with value equality, a hash equal to the number, and
 * free conversion to and from int.
 */
namespace RenderCore.Systems;

/// <summary>
/// Represents a render pass identifier for mesh bucket registration.
/// </summary>
public readonly struct PassId : IEquatable<PassId> {
    public readonly int Value;

    public PassId(int value) {
        Value = value;
    }

    /// <summary>
    /// Implicit conversions let a plain int such as 3 be passed wherever a PassId is expected, and
    /// back again.
    /// </summary>
    public static implicit operator PassId(int value) => new(value);
    public static implicit operator int(PassId id) => id.Value;

    public bool Equals(PassId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PassId other && Equals(other);

    public override int GetHashCode() => Value;

    public override string ToString() => Value.ToString();

    public static bool operator ==(PassId left, PassId right) => left.Value == right.Value;
    public static bool operator !=(PassId left, PassId right) => !(left.Value == right.Value);
}
