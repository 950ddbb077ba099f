using Tomlet.Attributes;

namespace DORDEREN;

/// <summary>
/// A named choice of a mod's manifest, such as one cloud quality level.
/// </summary>
public class UshortOption
{
    [TomlField("name")]
    public string Name = string.Empty;

    [TomlField("value")]
    public ushort Value;
}
