/*
 * Gives a Ccf position for a UniverseTime.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface ITerrainTrajectory
{
    double3 PositionCcf(UniverseTime time);
}
