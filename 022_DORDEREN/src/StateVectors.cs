using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A bundle of data describing an object's position and movement.
/// </summary>
/// <param name="StateTime">Simulation time at which this state applies.</param>
/// <param name="PositionCci">Position vector in <see cref="DORDEREN.Planet.CLELESTIAL_REFERENCE_FRAME"/></param>
/// <param name="VelocityCci">Velocity vector in <see cref="DORDEREN.Planet.CLELESTIAL_REFERENCE_FRAME"/>.</param>
public struct StateVectors(UniverseTime stateTime, double3 positionCci, double3 velocityCci, TrueAnomaly trueAnomaly)
{
    /// <summary>
    /// Simulation time at which this state applies.
    /// </summary>
    public readonly UniverseTime StateTime = stateTime;
    /// <summary>
    /// Position vector in <see cref="DORDEREN.Planet.CLELESTIAL_REFERENCE_FRAME"/>.
    /// </summary>
    public readonly double3 PositionCci = positionCci;

    /// <summary>
    /// Velocity vector in <see cref="DORDEREN.Planet.CLELESTIAL_REFERENCE_FRAME"/>.
    /// </summary>
    public readonly double3 VelocityCci = velocityCci;

    /// <summary>
    /// Orbital true anomaly
    /// </summary>
    public readonly TrueAnomaly TrueAnomaly = trueAnomaly;

    /// <summary>
    /// Acceleration vector in <see cref="DORDEREN.Planet.CLELESTIAL_REFERENCE_FRAME"/>.
    /// </summary>
    public readonly double3 AccelerationCci = double3.Zero;

    /// <summary>
    /// Jerk vector in <see cref="DORDEREN.Planet.CLELESTIAL_REFERENCE_FRAME"/>.
    /// </summary>
    public readonly double3 JerkCci = double3.Zero;

    /// <summary>
    /// Creates a state including acceleration and jerk.
    /// </summary>
    public StateVectors(UniverseTime stateTime, double3 positionCci, double3 velocityCci, double3 accelerationCci,
        double3 jerkCci, TrueAnomaly trueAnomaly)
        : this(stateTime, positionCci, velocityCci, trueAnomaly)
    {
        // Runs after the chained constructor has set both to zero, replacing those defaults.
        AccelerationCci = accelerationCci;
        JerkCci = jerkCci;
    }

    /// <summary>
    /// Creates a state from any pair of state vectors, by taking the difference of the position
    /// and velocity, and copying the time.
    /// </summary>
    public StateVectors(StateVectors firstState, StateVectors secondState)
        : this(firstState.StateTime, firstState.PositionCci - secondState.PositionCci,
            firstState.VelocityCci - secondState.VelocityCci, TrueAnomaly.NaN)
    {
        // All four vectors are differenced, giving the first state relative to the second; time
        // comes from the first state only and true anomaly is NaN.
        AccelerationCci = firstState.AccelerationCci - secondState.AccelerationCci;
        JerkCci = firstState.JerkCci - secondState.JerkCci;

    }

    /// <summary>
    /// Creates vertical local frame (VLF) at this state position, for the given orbit.
    /// </summary>
    /// <param name="orbit"></param>
    /// <returns>Null if rotation vector and state position are parallel</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly doubleQuat? GetVlf2Orb(in Orbit orbit)
    {
        // Both vectors are rotated into the orbit frame before normalizing, since only their
        // directions reach the frame builder.
        var parentCci2Orb = orbit.GetParentCci2Orb();
        return GetVlf2GivenFrame(
            Double3Ex.Normalized(Double3Ex.Transform(this.PositionCci, parentCci2Orb)),
            Double3Ex.Normalized(Double3Ex.Transform(this.VelocityCci, parentCci2Orb)));
    }

    /// <summary>
    /// Creates vertical local frame (VLF) at this state position, in the central body body-fixed frame.
    /// </summary>
    /// <returns>Null if rotation vector and state position are parallel</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly doubleQuat? GetVlf2ParentCce(in Orbit orbit)
    {
        var cci2Cce = orbit.Parent.GetCci2Cce();

        return GetVlf2GivenFrame(
            Double3Ex.Normalized(Double3Ex.Transform(this.PositionCci, cci2Cce)),
            Double3Ex.Normalized(Double3Ex.Transform(this.VelocityCci, cci2Cce)));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly doubleQuat? GetVlf2ParentCci()
    {
        var positionDirCci = Double3Ex.Normalized(this.PositionCci);
        var velocityDirCci = Double3Ex.Normalized(this.VelocityCci);
        return GetVlf2GivenFrame(positionDirCci, velocityDirCci);
    }

    /// <summary>
    /// Expects unit vectors. Rows are velocity direction, binormal, then their cross product.
    /// Example: position (1,0,0) and velocity (0,1,0) give n0 (0,0,1) and n1 (1,0,0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetVlf2GivenFrame(double3 positionDirGivenFrame, double3 velocityDirGivenFrame)
    {
        // Bi-normal
        var n0 = double3.Cross(positionDirGivenFrame, velocityDirGivenFrame);
        var n0Mag = n0.Length();
        // The cross product vanishes when position and velocity are parallel or opposite, leaving
        // no unique plane.
        if (MathEx.IsNearlyZero(n0Mag))
            return null;

        // For unit inputs the length is the sine of the angle between them, so this rescales to
        // unit length.
        n0 /= n0Mag;

        // Lies in the position-velocity plane, perpendicular to velocity; it matches the radial
        // direction only when velocity is perpendicular to position.
        var n1 = Double3Ex.Normalized(double3.Cross(velocityDirGivenFrame, n0));

        return doubleQuat.CreateFromRotationMatrix(
            new(velocityDirGivenFrame.X, velocityDirGivenFrame.Y, velocityDirGivenFrame.Z, 0,
                n0.X, n0.Y, n0.Z, 0,
                n1.X, n1.Y, n1.Z, 0,
                0, 0, 0, 1));
    }
}
