using Ellatix.Numerics;

namespace DORDEREN;

public partial class Orbit
{
    internal static IParentBody MoveStateToParentCci(UniverseTime time, Celestial focus, ref doubleQuat originalCci2CurrentCci, ref double3 position, ref double3 velocity)
    {
        // Moves a state from the focus' CCI frame into its parent's CCI frame.
        var nextBody = focus.Parent;
        var frame = focus.GetCci2ParentCci();
        // Each hop is applied after the rotations already accumulated, so the result maps the
        // original CCI frame to the current one.
        originalCci2CurrentCci = doubleQuat.Concatenate(originalCci2CurrentCci, frame);
        position = focus.GetPositionCci(time) + Double3Ex.Transform(position, frame);
        velocity = focus.GetVelocityCci(time) + Double3Ex.Transform(velocity, frame);
        return nextBody;
    }
}
