/*
 * Names an editor category and identifies it by a 32-bit hash of its text, so ordering, the
 * two-argument equality and the hash code look only at Hash, never at Tag. MatchAny instead uses
 * the record's own Equals, which compares both Tag and Hash.
 */
namespace DORDEREN;

public record struct EditorTag : IComparable<EditorTag>, IEqualityComparer<EditorTag>
{
    public static EditorTag All = new("All");
    
    public static EditorTag Hidden = new("Hidden");
    public static EditorTag Engines = new("Engines");
    public static EditorTag Capsules = new("Capsules");
    public static EditorTag Interstage = new("Interstage");
    public static EditorTag Radial = new("Radial");
    public static EditorTag Booster = new("Booster");
    public static EditorTag Coupling = new("Coupling");
    public static EditorTag Cargo = new("Cargo");
    
    public readonly string Tag;
    public readonly uint Hash;

    public EditorTag(KeyHash hash, string tag)
    {
        Tag = tag;
        Hash = hash.Code;
    }
    
    public EditorTag(string all) : this(KeyHash.Make(all.AsSpan()), all) { }

    /// <summary>
    /// Sorts by numeric hash value, not alphabetically by tag text.
    /// </summary>
    public int CompareTo(EditorTag other) => Hash.CompareTo(other.Hash);

    public bool Equals(EditorTag x, EditorTag y) => x.Hash == y.Hash;

    public int GetHashCode(EditorTag obj) => (int)obj.Hash;

    /// <summary>
    /// Checks every pair and returns false if either span is empty.
    /// </summary>
    public static bool MatchAny(scoped ReadOnlySpan<EditorTag> span1, scoped ReadOnlySpan<EditorTag> span2)
    {
        foreach (var tag1 in span1)
        foreach (var tag2 in span2)
            if (tag1.Equals(tag2))
                return true;
        return false;
    }
}
