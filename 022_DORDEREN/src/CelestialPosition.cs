/*
 * Describes one point on an orbit around a parent and turns it into ecliptic position, velocity
 * and the game time at which its owner reaches it. Position and velocity add the parent's own
 * ecliptic state when the parent orbits. A plain orbiter's crossing time is now plus the point's
 * remaining time, while vehicles first find the patch holding the point in their burn or flight
 * plan.
 */
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A point on an orbit around a parent body, optionally tied to a flight-plan patch.
/// </summary>
public readonly struct CelestialPosition
{
    public readonly Orbit Orbit;
    public readonly IParentBody Parent;
    public readonly OrbitPointCce Point;

    public readonly PatchedConic? Patch;

    public CelestialPosition(
        Orbit orbit,
        IParentBody parent,
        OrbitPointCce orbitPoint,
        PatchedConic patch)
    {
        Orbit = orbit;
        Parent = parent;
        Point = orbitPoint;
        Patch = patch;
    }

    public bool IsBetterThan(
        Camera camera,
        float2 mousePosScreen,
        CelestialPosition? selectedPosition,
        double ownerRadius,
        double selectedOwnerRadius)
    {
        // With nothing selected yet any candidate wins; otherwise OrbitPointCce.IsBetterThan
        // compares both points with their parents and owner radii.
        if (!selectedPosition.HasValue) return true;
        return Point.IsBetterThan(Parent, camera, mousePosScreen, selectedPosition.Value.Point,
            selectedPosition.Value.Parent, ownerRadius, selectedOwnerRadius);
    }

    public double GetOrbitalSpeed() => Orbit.GetVelocityOrb(Point.TimeSincePe).Length();

    public double3 GetPositionEcl(UniverseTime gameTime) =>
        Parent is IOrbiter parentOrbiter
            ? parentOrbiter.GetPositionEcl(gameTime) + Point.PositionCce
            : Parent.GetPositionEclFromCce(Point.PositionCce);

    public double3 GetVelocityEcl(UniverseTime gameTime)
    {
        var velocityInParentCce = Orbit.GetVelocityCce(Point.TimeSincePe);
        if (Parent is IOrbiter parentOrbiter) velocityInParentCce += parentOrbiter.GetVelocityEcl(gameTime);
        return velocityInParentCce;
    }
    
    public bool TryGetOrbiterCrossingTime(IOrbiter owner, out UniverseTime gameTime)
    {
        if (owner is Vehicle v) return TryGetVehicleCrossingTime(v, out gameTime);

        // The point counts only while it is still ahead, with RemainingTimeTo above zero.
        gameTime = Universe.GetElapsedTime() + Point.RemainingTimeTo;
        return Point.RemainingTimeTo > 0;
    }

    private bool TryGetVehicleCrossingTime(Vehicle vehicle, out UniverseTime gameTime)
    {
        gameTime = UniverseTime.Zero;

        // Without a patch the point cannot be placed, so the result is false with gameTime zero.
        if (Patch == null)
        {
            return false;
        }

        int burnCount = vehicle.BurnPlan.BurnCount;
        int patchIndex;

        // With no burns the flight plan is searched directly; otherwise the burn plan goes first
        // and the flight plan is the fallback, failing only when both miss.
        if (burnCount <= 0)
        {
            patchIndex = vehicle.FlightPlan.Patches.IndexOf(Patch);
        }
        else
        {
            patchIndex = vehicle.BurnPlan.TryGetPatchIndex(Patch);
            if (patchIndex < 0)
            {
                patchIndex = vehicle.FlightPlan.Patches.IndexOf(Patch);
                if (patchIndex < 0) return false;
            }
        }

        // An index below 1, including -1 when a burn-free flight plan lacks the patch, counts as
        // the current patch and is timed from now on the vehicle's live orbit.
        bool isFirstPatch = burnCount <= 0 && patchIndex < 1;
        if (isFirstPatch)
        {
            gameTime += Universe.GetElapsedSeconds();

            var rt2x = vehicle.Orbit.GetRemainingTimeTo(Point.TimeSincePe);
            if (rt2x <= 0) return false;
            gameTime += rt2x;
        }
        else
        {
            // Later patches are timed from their StartTime plus the time along the patch orbit
            // from its start anomaly to the point.
            gameTime += Patch.StartTime;

            UniverseTime pointSincePe = Point.TimeSincePe;
            UniverseTime patchStartSincePe = Patch.Orbit.GetTimeFromPeTo(Patch.StartTrueAnomaly);
            
            switch (Patch.Orbit)
            {
                case Orbit.Elliptical o:
                    // Negative times since periapsis are wrapped into the current period
                    if (patchStartSincePe < 0)
                        patchStartSincePe = o.Period / 2.0 + (o.Period / 2.0 - patchStartSincePe.NegativeValue);
                    if (pointSincePe < 0)
                        pointSincePe = o.Period / 2.0 + (o.Period / 2.0 - pointSincePe.NegativeValue);

                    // A point earlier in the period than the patch start gains one period: period
                    // 100, start 90, point 20 gives -70, then 30.
                    var rt = pointSincePe - patchStartSincePe;
                    if (rt.Seconds() < 0)
                        rt += o.Period;
                    
                    gameTime += rt;
                    break;
                default:
                    if (patchStartSincePe < 0) gameTime += pointSincePe + patchStartSincePe.NegativeValue;
                    else gameTime += pointSincePe - patchStartSincePe;
                    break;
            }
        }

        return true;
    }
}
