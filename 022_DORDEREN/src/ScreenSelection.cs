/*
 * Represents a selectable screen for a combo list, keyed, ordered, compared and hashed by its
 * index alone, while the label supplies the display name.
 */
using System;

namespace DORDEREN;

public readonly struct ScreenSelection(int index, string? label = null, nint handle = default) : IComboable, IComparable<ScreenSelection>, IEquatable<ScreenSelection>
{
    public readonly int Index = index;
    public readonly nint Handle = handle;
    private readonly string _key = $"{index}";
    /// <summary>
    /// Display names are one-based, so index 0 shows as "Screen 1" when no label is given.
    /// </summary>
    private readonly string _name = label ?? $"Screen {index + 1}";

    public string GetKey() => _key;
    public string GetName() => _name;
    public bool IsEnabled => true;
    public int CompareTo(ScreenSelection other) => Index.CompareTo(other.Index);
    /// <summary>
    /// Two selections with the same index but different labels or handles count as equal.
    /// </summary>
    public bool Equals(ScreenSelection other) => Index == other.Index;
    public override bool Equals(object? obj) => obj is ScreenSelection s && Equals(s);
    public override int GetHashCode() => Index;
    public static bool operator ==(ScreenSelection left, ScreenSelection right) => left.Equals(right);
    public static bool operator !=(ScreenSelection left, ScreenSelection right) => !left.Equals(right);
}
