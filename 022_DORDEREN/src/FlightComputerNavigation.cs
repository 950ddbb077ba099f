using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Groups vehicle valiables for flight computer. Quaternians are defined as active transforms into their first frame.
/// </summary>
public struct FlightComputerNavigation
{
    // Current time in simulation
    public required UniverseTime Time;

    // Celestial body being orbited
    public required IParentBody Parent;

    // CCI vector from parent body to the ship
    public required double3 PositionCci;

    // CCI velocity of the ship
    public required double3 VelocityCci;

    // Rotation rate of the body
    public required double3 BodyRates;

    // Orientation of the body-frame wrt CCI
    public required doubleQuat Body2Cci;

    // Orientation of the control frame wrt body-frame.
    public required doubleQuat Ctrl2Body;

    // Navigation target, if any
    public required NavigationTarget? Target;

    /// <summary>
    /// Moves the position from the vehicle reference point to the control origin. The offset is
    /// given in body axes and is rotated into CCI by body2Cci.
    /// </summary>
    private static void ApplyCtrlOrigin(double3 ctrlOriginBody, doubleQuat body2Cci, ref double3 positionCci)
    {
        // With no offset the transform would leave the position unchanged, so it is skipped.
        if (ctrlOriginBody.IsExactlyZero())
        {
            return;
        }

        positionCci += Double3Ex.Transform(ctrlOriginBody, body2Cci);
    }

    /// <summary>
    /// Creates navigation state from raw analytic vectors and body attitude.
    /// </summary>
    public static FlightComputerNavigation CreateFromAnalyticStates(IParentBody parent, in StateVectors stateVectors,
        double3 BodyRates, doubleQuat Body2Cce, doubleQuat ctrl2Body, double3 ctrlOriginBody, IOrbiter target,
        Part targetPart)
    {
        // Body2Cce is applied first, then the parent's CCE-to-CCI rotation, giving the body-to-CCI
        // attitude that ApplyCtrlOrigin needs.
        var body2Cci = doubleQuat.Concatenate(Body2Cce, parent.GetCce2Cci());
        var positionCci = stateVectors.PositionCci;
        var velocityCci = stateVectors.VelocityCci;
        // Only the position is moved to the control origin; velocity is used as given.
        ApplyCtrlOrigin(ctrlOriginBody, body2Cci, ref positionCci);
        // Target is null when no target orbiter is given.
        return new FlightComputerNavigation
        {
            Time = stateVectors.StateTime,
            Parent = parent,
            PositionCci = positionCci,
            VelocityCci = velocityCci,
            BodyRates = BodyRates,
            Body2Cci = body2Cci,
            Ctrl2Body = ctrl2Body,
            Target = NavigationTarget.Create(target, targetPart, parent, stateVectors.StateTime)
        };
    }

    /// <summary>
    /// Creates navigation state from generalized rigid body physics states.
    /// </summary>
    public static FlightComputerNavigation CreateFromPhysicsStates(IParentBody parent, ReadOnlyPhysicsStates states,
        doubleQuat ctrl2Body, double3 ctrlOriginBody, IOrbiter target, Part targetPart)
    {
        // The physics states already give the attitude in CCI, so no frame concatenation is needed
        // here.
        states.GetStatesCci(out var positionCci, out var velocityCci, out var body2Cci);
        var bodyRates = states.GetBodyRates();
        ApplyCtrlOrigin(ctrlOriginBody, body2Cci, ref positionCci);
        return new FlightComputerNavigation
        {
            Time = states.Time,
            Parent = parent,
            PositionCci = positionCci,
            VelocityCci = velocityCci,
            BodyRates = bodyRates,
            Body2Cci = body2Cci,
            Ctrl2Body = ctrl2Body,
            Target = NavigationTarget.Create(target, targetPart, parent, states.Time)
        };
    }
}
