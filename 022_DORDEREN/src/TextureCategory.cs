namespace DORDEREN;

/// <summary>
/// Which settings cap a texture's size when it loads.
/// </summary>
public enum TextureCategory
{
    Default,
    Vessel,
    Terrain,
    TerrainHeight
}
