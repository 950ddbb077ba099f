namespace Ellatix;

/// <summary>
/// A four-byte boolean as native APIs pass it (Vulkan VkBool32, FMOD_BOOL): 0 is false, anything
/// else true.
/// </summary>
public readonly struct Bool32 : IEquatable<Bool32>
{
    private readonly uint Value;

    private Bool32(bool value) => Value = value ? 1u : 0u;

    public static readonly Bool32 True = new(true);
    public static readonly Bool32 False = new(false);

    public static implicit operator bool(Bool32 value) => value.Value != 0;
    public static implicit operator Bool32(bool value) => new(value);

    public bool Equals(Bool32 other) => (Value != 0) == (other.Value != 0);
    public override bool Equals(object obj) => obj is Bool32 other && Equals(other);
    public override int GetHashCode() => (Value != 0).GetHashCode();
    public override string ToString() => (Value != 0).ToString();
}
