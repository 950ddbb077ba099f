/*
 * Orbiter combining position, velocity, orientation, hover and per-frame caching with flight and
 * burn plans, a target, and state vectors at a given UniverseTime.
 */
namespace DORDEREN;

public interface IPatchedConics
    : IOrbiter, IFollowable, IObjectId, IPosition, IVelocity, IOrientation, IRadius, IPerFrameCache, ICursorHoverable
{ 
    FlightPlan FlightPlan { get; }
    BurnPlan BurnPlan { get; }
    IOrbiter Target { get; }
    UniverseTime TimeSincePeriapsis { get; }
    StateVectors GetStateVectorsAt(UniverseTime gameTime);
    bool ContainsPatch(PatchedConic patch);
}
