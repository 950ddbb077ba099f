/*
 * Joins orbit, position, cursor and per-frame cache roles with a celestial update task whose
 * results it applies.
 */
namespace DORDEREN;

public interface IOrbitSolved : IOrbiter, IFollowable, IObjectId, IPosition, IVelocity, IOrientation, IRadius,
    IPerFrameCache, ICursorHoverable, ICursorTarget
{
    CelestialUpdateTask UpdateTask { get; }

    void UpdateFromTaskResults(CelestialUpdateTask updateTask);
}
