/*
 * Static contract that writes min and max bounds for one leaf of a BigCompound, passed by
 * reference.
 */
using BepuPhysics.Collidables;

namespace DORDEREN;

public interface ILeafBoundsWriter
{
    static abstract unsafe void Set(
        ref BigCompound compound,
        int leafIndex,
        in System.Numerics.Vector3 min,
        in System.Numerics.Vector3 max);
}
