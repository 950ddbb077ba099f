using RenderCore.Systems;

namespace DORDEREN;

/// <summary>
/// Single source of truth for the mesh render graph's pass ids.
/// Each id is the position of its pass in the graph, declared in the graph's build order. A new pass appends one field.
/// </summary>
public static class MeshPass
{
    /// <summary>
    /// Must equal the number of pass fields below, since ids run 0 to Count - 1. Adding a pass
    /// raises this too.
    /// </summary>
    public const int Count = 6;

    public static readonly PassId OpaquePrePass = (PassId)0;
    public static readonly PassId TranslucentPrePass = (PassId)1;
    public static readonly PassId MainOpaque = (PassId)2;
    public static readonly PassId Translucency = (PassId)3;
    public static readonly PassId ShadowCsm = (PassId)4;
    public static readonly PassId ShadowAtlas = (PassId)5;
}
