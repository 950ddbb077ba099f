/*
 * Asset reference that also stores mesh draw data and has a bounding radius.
 */
using RenderCore;

namespace DORDEREN;

public interface IMeshAsset : IAssetRef, IMeshDrawStorage
{
    float BoundingRadius { get; }
}
