using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One scored orbit point that the cursor may be hovering over, compared against the current
/// best candidate through <see cref="Wins"/>.
/// <para>
/// Precedence: marker > polyline; a candidate on a different orbiter is decided by cursor
/// proximity alone; on the same orbiter, reached > not-reached, then the earlier
/// <see cref="PatchedConic.StartTime"/>, then cursor proximity.
/// </para>
/// </summary>
/// <param name="Position">The position at which the hover would land.</param>
/// <param name="Owner">The IOrbiter that owns the orbit the position lives on.</param>
/// <param name="HoversMarker">True when the cursor is over a marker at this position rather than only the polyline.</param>
/// <param name="IsReached">True when the orbit point's patch has already started at the current time.</param>
public readonly record struct OrbitHoverCandidate(CelestialPosition Position, IOrbiter Owner, bool HoversMarker, bool IsReached)
{
    /// <summary>
    /// True when this candidate should replace <paramref name="selected"/>. Marker status
    /// decides first; different orbiters are compared by cursor proximity; on the same orbiter
    /// reached status, then patch start time, then cursor proximity decide.
    /// </summary>
    public bool Wins(in OrbitHoverCandidate? selected, Camera camera, float2 mousePosScreen)
    {
        if (selected is not { } prev)
        {
            return true;
        }
        // A marker hit outranks any polyline hit, whatever the other criteria say.
        if (HoversMarker != prev.HoversMarker)
        {
            return HoversMarker;
        }
        // Reached status and start time only matter within one orbiter's patch chain.
        if (Owner != prev.Owner)
        {
            return WinsOnCursorProximity(in prev, camera, mousePosScreen);
        }
        if (IsReached != prev.IsReached)
        {
            return IsReached;
        }
        var thisPatch = Position.Patch;
        // If either patch is null, or the start times are equal, the decision falls through to
        // cursor proximity.
        if (thisPatch != null)
        {
            var prevPatch = prev.Position.Patch;
            if (prevPatch != null && thisPatch.StartTime != prevPatch.StartTime)
            {
                return thisPatch.StartTime < prevPatch.StartTime;
            }
        }
        return WinsOnCursorProximity(in prev, camera, mousePosScreen);
    }

    private bool WinsOnCursorProximity(in OrbitHoverCandidate incumbent, Camera camera, float2 mousePosScreen)
    {
        return Position.Point.IsBetterThan(Position.Parent, camera, mousePosScreen, (double3)incumbent.Position.Point, incumbent.Position.Parent, Owner.MeanRadius, incumbent.Owner.MeanRadius);
    }
}
