using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Extension methods for <see cref="FlightComputerAttitudeTrackTarget"/>.
/// </summary>
public static class FlightComputerAttitudeTrackTargetEx
{
    /// <summary>
    /// 180 degree rotation about body X; use for reversing direction.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Strictly, reversing any one body axis requires a pair of 90 degree rotations about perpendicaular body axes
    /// to roughly point a spacecraft backwards (the net roll effect of the flip is undone by the second rotation).
    /// </para>
    /// <para>
    /// In practice, the DORDEREN FC only cares to reverse one body X axis most of the time (i.e. backward thrust)
    /// and for this, quats below are best used. There can be short lived roll transients in the FC and until we fix
    /// them, using these quats alone produces more satisfactory results for most cases.
    /// </para>
    /// </remarks>
    public static doubleQuat ROLL_FLIP = doubleQuat.CreateFromAxisAngle(double3.UnitX, System.Math.PI);


    /// <summary>
    /// -90 degree rotation of the LVLH or ENU_BODY frame about body Y; rotates out of the LVLH frame, rotates about +y to facing down.
    /// <para>
    /// If you want the rotation that points down the ENU_BODY tail-axis, use
    /// <see cref="VehicleReferenceFrame.EnuBody"/> + <see cref="FlightComputerAttitudeTrackTarget.Down"/> instead.
    /// </para>
    /// </summary>
    public static doubleQuat PITCH_DOWN = doubleQuat.CreateFromAxisAngle(double3.UnitY, -System.Math.PI / 2f);


    /// <summary>
    /// 90 degree rotation of the LVLH or ENU_BODY frame about body Y; rotates out of the LVLH frame, rotates about +y to facing up.
    /// <para>
    /// If you want the rotation that points up the ENU_BODY tail-axis, use
    /// <see cref="VehicleReferenceFrame.EnuBody"/> + <see cref="FlightComputerAttitudeTrackTarget.Up"/> instead.
    /// </para>
    /// </summary>
    public static doubleQuat PITCH_UP = doubleQuat.CreateFromAxisAngle(double3.UnitY, System.Math.PI / 2f);


    /// <summary>
    /// 180 degree rotation about body Y; use for reversing direction while preserving intended up and down heading.
    /// </summary>
    public static doubleQuat PITCH_FLIP = doubleQuat.CreateFromAxisAngle(double3.UnitY, System.Math.PI);


    /// <summary>
    /// -90 degree rotation about body Z facing right.
    /// </summary>
    /// <remarks>
    /// Used internally for NORMAL which is achieved by flipping PROGRADE 90 degrees to the right.
    /// </remarks>
    public static doubleQuat YAW_LEFT = doubleQuat.CreateFromAxisAngle(double3.UnitZ, -System.Math.PI / 2f);


    /// <summary>
    /// 90 degree rotation about body Z facing left.
    /// </summary>
    /// <remarks>
    /// Used internally for ANTINORMAL which is achieved by flipping PROGRADE 90 degrees to the left.
    /// </remarks>
    public static doubleQuat YAW_RIGHT = doubleQuat.CreateFromAxisAngle(double3.UnitZ, System.Math.PI / 2f);


    /// <summary>
    /// 180 degree rotation about body Z; use for reversing direction while preserving intended side heading.
    /// </summary>
    public static doubleQuat YAW_FLIP = doubleQuat.CreateFromAxisAngle(double3.UnitZ, System.Math.PI);


    /// <summary>
    /// Resolves the target for the given <see cref="FlightComputerAttitudeTrackTarget"/> into scoped type ready for blending.
    /// </summary>
    public static AttitudeTarget? GetTarget(this FlightComputerAttitudeTrackTarget trackTarget, in FlightComputerNavigation nav, BurnTarget? burn)
    {
        (doubleQuat?, double3?) targets = trackTarget switch
        {
            // body/LVLH-derived pointing targets allZYX Euler
            FlightComputerAttitudeTrackTarget.Forward => (VehicleReferenceFrameEx.GetFlp2Cci(nav.Parent, nav.PositionCci, nav.VelocityCci), VehicleReferenceFrameEx.GetFlpFrameRatesCci(nav.Parent, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Backward => (VehicleReferenceFrameEx.GetFlp2Cci(nav.Parent, nav.PositionCci, nav.VelocityCci).RightMultiply(PITCH_FLIP), VehicleReferenceFrameEx.GetFlpFrameRatesCci(nav.Parent, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Up => (VehicleReferenceFrameEx.GetTail2Cci(nav.Parent, nav.PositionCci, nav.VelocityCci), VehicleReferenceFrameEx.GetTailFrameRatesCci(nav.Parent, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Down => (VehicleReferenceFrameEx.GetTail2Cci(nav.Parent, nav.PositionCci, nav.VelocityCci).RightMultiply(PITCH_FLIP), VehicleReferenceFrameEx.GetTailFrameRatesCci(nav.Parent, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Ahead => (VehicleReferenceFrameEx.GetLvlh2Cci(nav.PositionCci, nav.VelocityCci), VehicleReferenceFrameEx.GetLvlhFrameRatesCci(nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Behind => (VehicleReferenceFrameEx.GetLvlh2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(YAW_FLIP), VehicleReferenceFrameEx.GetLvlhFrameRatesCci(nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.RadialOut => (VehicleReferenceFrameEx.GetLvlh2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(PITCH_UP), VehicleReferenceFrameEx.GetLvlhFrameRatesCci(nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.RadialIn => (VehicleReferenceFrameEx.GetLvlh2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(PITCH_DOWN), VehicleReferenceFrameEx.GetLvlhFrameRatesCci(nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Prograde => (VehicleReferenceFrameEx.GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci), VehicleReferenceFrameEx.GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Retrograde => (VehicleReferenceFrameEx.GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(YAW_FLIP), VehicleReferenceFrameEx.GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Normal => (VehicleReferenceFrameEx.GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(YAW_LEFT), VehicleReferenceFrameEx.GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.AntiNormal => (VehicleReferenceFrameEx.GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(YAW_RIGHT), VehicleReferenceFrameEx.GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Outward => (VehicleReferenceFrameEx.GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(PITCH_UP), VehicleReferenceFrameEx.GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci)),
            FlightComputerAttitudeTrackTarget.Inward => (VehicleReferenceFrameEx.GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci).RightMultiply(PITCH_DOWN), VehicleReferenceFrameEx.GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci)),

            // just facing burn dv vector and no zoom focus because maneuver nodes don't rotate
            FlightComputerAttitudeTrackTarget.PositiveDv => (burn?.BurnBody2Cci, double3.Zero),
            FlightComputerAttitudeTrackTarget.NegativeDv => ((burn?.BurnBody2Cci).RightMultiply(PITCH_FLIP), double3.Zero),

            // dock ports all ZYX Euler
            FlightComputerAttitudeTrackTarget.Toward => (VehicleReferenceFrameEx.GetTgt2Cci(nav.PositionCci, nav.Target), VehicleReferenceFrameEx.GetTgtFrameRatesCci(nav.PositionCci, nav.VelocityCci, nav.Target)),
            FlightComputerAttitudeTrackTarget.Away => (VehicleReferenceFrameEx.GetTgt2Cci(nav.PositionCci, nav.Target).RightMultiply(PITCH_FLIP), VehicleReferenceFrameEx.GetTgtFrameRatesCci(nav.PositionCci, nav.VelocityCci, nav.Target)),
            FlightComputerAttitudeTrackTarget.Align => (VehicleReferenceFrameEx.GetDock2Cci(nav.Target), VehicleReferenceFrameEx.GetDockFrameRatesCci(nav.Target)),
            FlightComputerAttitudeTrackTarget.Antivel => (VehicleReferenceFrameEx.GetTvel2Cci(nav.PositionCci, nav.VelocityCci, nav.Target).RightMultiply(PITCH_FLIP), double3.Zero),

            // unmanaged targets
            FlightComputerAttitudeTrackTarget.None => (null, null),
            FlightComputerAttitudeTrackTarget.Custom => (null, null),
            _ => (null, null),
        };
        (doubleQuat? trackTarget2Cci, double3? trackTargetRatesCci) = targets;

        // A null result means there is no target to blend for this selection. None, Custom and any
        // unlisted value produce (null, null). PositiveDv or NegativeDv with a null burn produce a
        // null attitude paired with zero rates.
        var q = trackTarget2Cci;
        // Both parts are required. A rate without an attitude, as in the dv case above, still
        // returns null rather than a partial target.
        if (q == null || trackTargetRatesCci == null)
            return null;

        // Attitude and rates are both taken from the same nav snapshot in one call, so the rates
        // belong to the frame the attitude came from.
        return new AttitudeTarget
        {
            Target2Cci = q.Value,
            RatesCci = trackTargetRatesCci.Value,
        };
    }


    /// <summary>
    /// Returns the reference frame the navball displays while tracking the given <see cref="FlightComputerAttitudeTrackTarget"/>.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static VehicleReferenceFrame GetNavballReferenceFrame(this FlightComputerAttitudeTrackTarget target, VehicleReferenceFrame customFrame) => target switch
    {
        FlightComputerAttitudeTrackTarget.Forward or FlightComputerAttitudeTrackTarget.Backward
            or FlightComputerAttitudeTrackTarget.Up or FlightComputerAttitudeTrackTarget.Down => VehicleReferenceFrame.EnuBody,
        FlightComputerAttitudeTrackTarget.Ahead or FlightComputerAttitudeTrackTarget.Behind
            or FlightComputerAttitudeTrackTarget.RadialOut or FlightComputerAttitudeTrackTarget.RadialIn => VehicleReferenceFrame.Lvlh,
        FlightComputerAttitudeTrackTarget.Prograde or FlightComputerAttitudeTrackTarget.Retrograde
            or FlightComputerAttitudeTrackTarget.Normal or FlightComputerAttitudeTrackTarget.AntiNormal
            or FlightComputerAttitudeTrackTarget.Outward or FlightComputerAttitudeTrackTarget.Inward => VehicleReferenceFrame.VlfBody,
        FlightComputerAttitudeTrackTarget.PositiveDv or FlightComputerAttitudeTrackTarget.NegativeDv => VehicleReferenceFrame.BurnBody,
        FlightComputerAttitudeTrackTarget.Toward or FlightComputerAttitudeTrackTarget.Away
            or FlightComputerAttitudeTrackTarget.Align or FlightComputerAttitudeTrackTarget.Antivel => VehicleReferenceFrame.Dock,
        FlightComputerAttitudeTrackTarget.None => VehicleReferenceFrame.EclBody,
        FlightComputerAttitudeTrackTarget.Custom => customFrame,
        _ => VehicleReferenceFrame.EclBody,
    };


    /// <summary>
    /// This lets a flip be chained onto a lookup that may be null, such as burn?.BurnBody2Cci, with
    /// no separate null check. The null then reaches GetTarget and ends as a null result. The
    /// argument order given to Concatenate matters. Quaternion products do not commute, so swapping
    /// rhs and self would turn the flip about different axes and point the vehicle elsewhere.
    /// </summary>
    extension(doubleQuat? self)
    {
        /// <summary>
        /// Right multiply a Nullable doubleQuat with a doubleQuat.
        /// </summary>
        /// <remarks>
        /// If the LHS is null then null is propagated. Else Concatenate is used.
        /// </remarks>
        internal doubleQuat? RightMultiply(doubleQuat rhs) => self == null ? null : doubleQuat.Concatenate(rhs, self.Value);
    }
}
