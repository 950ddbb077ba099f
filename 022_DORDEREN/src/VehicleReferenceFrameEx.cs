/*
 * Turns a VehicleReferenceFrame into a display label, into a rotation from that frame to CCI, and
 * into that frame's angular velocity in CCI, so an attitude can be held against a moving
 * reference. The three switch-based extension methods read navigation state (position, velocity,
 * parent body, target) or a burn and pass it to static builders. Orientation builders return null
 * when the state is degenerate, such as a zero radius, zero velocity or collinear axes. Rate
 * builders return zero in the matching cases, so callers must handle both outcomes. Paired
 * Euler-angle helpers and CCI/CCF state conversions mirror each other's steps.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public static class VehicleReferenceFrameEx
{
    /// <summary>
    /// Short labels for each known frame. Any value outside the six listed falls through to
    /// "unknown" rather than throwing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToPlayerString(this VehicleReferenceFrame frame)
    {
        return frame switch
        {
            VehicleReferenceFrame.EclBody => "ECL",
            VehicleReferenceFrame.EnuBody => "ENU",
            VehicleReferenceFrame.Lvlh => "LVLH",
            VehicleReferenceFrame.VlfBody => "VLF",
            VehicleReferenceFrame.BurnBody => "BURN",
            VehicleReferenceFrame.Dock => "DOCK",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Nullable because the ENU, LVLH and VLF builders reject degenerate states. BurnBody also
    /// yields null when no burn is given, and Dock yields null when nav.Target is null. An unlisted
    /// enum value gets Identity, so it is treated as CCI itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetFrame2Cci(this VehicleReferenceFrame frame, in FlightComputerNavigation nav, BurnTarget burn)
    {
        return frame switch
        {
            VehicleReferenceFrame.EclBody => GetEclBody2Cci(nav.Parent.GetCce2Cci()),
            VehicleReferenceFrame.EnuBody => GetEnuBody2Cci(nav.PositionCci),
            VehicleReferenceFrame.Lvlh => GetLvlh2Cci(nav.PositionCci, nav.VelocityCci),
            VehicleReferenceFrame.VlfBody => GetVlfBody2Cci(nav.PositionCci, nav.VelocityCci),
            VehicleReferenceFrame.BurnBody => burn?.BurnBody2Cci,
            VehicleReferenceFrame.Dock => GetDock2Cci(nav.Target),
            _ => doubleQuat.Identity
        };
    }

    /// <summary>
    /// Each case must describe the same frame as the matching case in GetFrame2Cci. EclBody and
    /// BurnBody return zero, so those frames are treated as non-rotating in CCI. VLF needs the
    /// parent's mass because its turn rate comes from gravitational acceleration.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetFrameRatesCci(this VehicleReferenceFrame frame, in FlightComputerNavigation nav)
    {
        return frame switch
        {
            VehicleReferenceFrame.EclBody => double3.Zero,
            VehicleReferenceFrame.EnuBody => GetEnuFrameRatesCci(nav.PositionCci, nav.VelocityCci),
            VehicleReferenceFrame.Lvlh => GetLvlhFrameRatesCci(nav.PositionCci, nav.VelocityCci),
            VehicleReferenceFrame.VlfBody => GetVlfFrameRatesCci(nav.Parent.Mass, nav.PositionCci, nav.VelocityCci),
            VehicleReferenceFrame.BurnBody => double3.Zero,
            VehicleReferenceFrame.Dock => GetDockFrameRatesCci(nav.Target),
            _ => double3.Zero,
        };
    }

    /// <summary>
    /// Composes the fixed body-to-frame offset BODY2UPFRAME with the parent's CCE-to-CCI rotation.
    /// It never fails, which is why it alone among the orientation builders is not nullable.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat GetEclBody2Cci(doubleQuat cce2Cci)
    {
        return doubleQuat.Concatenate(Vehicle.BODY2UPFRAME, cce2Cci);
    }

    /// <summary>
    /// Builds East-North-Up at the vehicle from its CCI position, using CCI +Z as the reference
    /// axis. Each row of the matrix is one frame axis (east, north, up) written in CCI. Example:
    /// position (R,0,0) gives east (0,1,0), north (0,0,1) and up (1,0,0). Returns null at the
    /// centre and anywhere on the Z axis, because east is undefined there.
    /// </summary>
    public static doubleQuat? GetEnu2Cci(double3 positionCci)
    {
        var rMag = positionCci.Length();
        if (MathEx.IsNearlyZero(rMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        var rHat = positionCci / rMag;

        // Local East = k × r̂ (normalized)
        var k = double3.UnitZ;
        var eastRaw = double3.Cross(k, positionCci);
        var eastMag = eastRaw.Length();
        // On the Z axis k × r vanishes, so east has no direction and there is no ENU frame.
        if (MathEx.IsNearlyZero(eastMag, MathEx.NEARLY_ZERO_EPSILON)) return null;
        var east = eastRaw / eastMag;

        // Local North = r̂ × east (already unit since r̂ ⟂ east)
        var north = Double3Ex.Normalized(double3.Cross(rHat, east));

        var frame2Cci = doubleQuat.CreateFromRotationMatrix(new double4x4(
            east.X, east.Y, east.Z, 0d,
            north.X, north.Y, north.Z, 0d,
            rHat.X, rHat.Y, rHat.Z, 0d,
            0d, 0d, 0d, 1d));

        return frame2Cci;
    }

    /// <summary>
    /// Adds the body offset to the bare ENU frame. Null from GetEnu2Cci propagates unchanged, and
    /// the result is renormalized to remove drift from the composition.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetEnuBody2Cci(double3 positionCci)
    {
        var frame2Cci = GetEnu2Cci(positionCci);
        if (frame2Cci is null) return null;

        return doubleQuat.Concatenate(Vehicle.BODY2UPFRAME, frame2Cci.Value).Normalized();
    }

    /// <summary>
    /// Adds two rotation rates. The first is the spin about Z from the east component of velocity,
    /// using the position's projection onto the XY plane. The second is the turn of the radial line
    /// from the remaining velocity. Example: r=(R,0,0) and v=(0,V,0) give vPolar=v, vPerp=0 and
    /// omega=(0,0,V/R).
    /// </summary>
    public static double3 GetEnuFrameRatesCci(double3 positionCci, double3 velocityCci)
    {
        if (Double3Ex.IsNearlyZero(positionCci) || Double3Ex.IsNearlyZero(velocityCci))
            return double3.Zero;

        var rSq = positionCci.LengthSquared();

        var kHat = double3.UnitZ;
        var rParallel = double3.Dot(positionCci, kHat) * kHat;
        var rPerp = positionCci - rParallel;
        var rPerpSq = rPerp.LengthSquared();

        // rPerp is the position with its Z part removed, so its cross product with Z is horizontal
        // and points east.
        var eastHat = Double3Ex.Normalized(double3.Cross(kHat, rPerp));
        var vPolar = double3.Dot(velocityCci, eastHat) * eastHat;

        // Only the non-east velocity drives the elevation term, so the east motion is not counted
        // twice.
        var vPerp = velocityCci - vPolar;

        var wAzimuth = double3.Cross(rPerp, vPolar) / rPerpSq;
        var wElevation = double3.Cross(positionCci, vPerp) / rSq;

        var omega = wAzimuth + wElevation;

        return omega;
    }

    /// <summary>
    /// Local-vertical frame: X forward, Y starboard, Z up. Here up points along the position
    /// vector, away from the centre. Example: r=(R,0,0) and v=(0,V,0) give up (1,0,0), starboard
    /// (0,0,1) and forward (0,1,0). Forward is rebuilt from starboard × up, so it stays horizontal
    /// even when velocity has a radial part.
    /// </summary>
    public static doubleQuat? GetLvlh2Cci(double3 positionCci, double3 velocityCci)
    {
        if (Double3Ex.IsNearlyZero(velocityCci) || Double3Ex.IsNearlyZero(positionCci)) return null;

        var velocityDir = double3.NormalizeOrZero(velocityCci);
        var nadir = double3.NormalizeOrZero(positionCci);
        var up = -nadir;
        var starboard = Double3Ex.NormalizeOrZero(double3.Cross(up, velocityDir));
        // Purely radial velocity makes up × velocity zero, so no starboard axis exists and the
        // frame is rejected.
        if (Double3Ex.IsNearlyZero(starboard)) return null;

        var forward = Double3Ex.NormalizeOrZero(double3.Cross(starboard, up));

        var frame2Cci = doubleQuat.CreateFromRotationMatrix(new double4x4(
            forward.X, forward.Y, forward.Z, 0d,
            starboard.X, starboard.Y, starboard.Z, 0d,
            up.X, up.Y, up.Z, 0d,
            0d, 0d, 0d, 1d));

        return frame2Cci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetLvlhFrameRatesCci(double3 positionCci, double3 velocityCci)
    {
        if (Double3Ex.IsNearlyZero(positionCci) || Double3Ex.IsNearlyZero(velocityCci))
            return double3.Zero;

        var rMag = positionCci.Length();

        var h = double3.Cross(positionCci, velocityCci);
        var wLvlh = h / (rMag * rMag);

        return wLvlh;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetVlf2Cci(double3 positionCci, double3 velocityCci)
    {
        var rMag = positionCci.Length();
        var vMag = velocityCci.Length();
        if (MathEx.IsNearlyZero(rMag, MathEx.NEARLY_ZERO_EPSILON) || MathEx.IsNearlyZero(vMag, MathEx.NEARLY_ZERO_EPSILON))
        {
            return null;
        }

        var rHat = positionCci / rMag;
        var vHat = velocityCci / vMag;
        return StateVectors.GetVlf2GivenFrame(rHat, vHat);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetVlfBody2Cci(double3 positionCci, double3 velocityCci)
    {
        var frame2Cci = GetVlf2Cci(positionCci, velocityCci);
        if (frame2Cci is null) return null;

        return doubleQuat.Concatenate(Vehicle.BODY2UPFRAME, frame2Cci.Value).Normalized();
    }

    /// <summary>
    /// Rate at which the velocity direction turns under gravity alone: ω = v̂ × (g/|v|) with g =
    /// -r̂·GM/r². Example: r̂=(1,0,0) and v̂=(0,1,0) give ω=(0,0,a/v). For a circular orbit a=v²/r,
    /// so this equals v/r, the same as GetLvlhFrameRatesCci.
    /// </summary>
    public static double3 GetVlfFrameRatesCci(double parentMass, double3 positionCci, double3 velocityCci)
    {
        var rSq = positionCci.LengthSquared();
        var vMag = velocityCci.Length();
        if (MathEx.IsNearlyZero(rSq, MathEx.NEARLY_ZERO_EPSILON) || MathEx.IsNearlyZero(vMag, MathEx.NEARLY_ZERO_EPSILON))
        {
            return double3.Zero;
        }

        var a = MathEx.GRAVITATIONAL_CONSTANT * parentMass / rSq;
        var rHat = positionCci / Math.Sqrt(rSq);
        var vHat = velocityCci / vMag;
        var omega = double3.Cross(vHat, -rHat * (a / vMag));
        return omega;
    }

    /// <summary>
    /// Flight-path frame built from the velocity relative to the rotating parent surface. The rows
    /// are that velocity's direction, the normalized v̂ × r̂ and their cross product. It returns
    /// null for a zero radius, zero surface-relative velocity, or surface velocity along the
    /// radius. The switches in this class do not use it, so it is only reached by direct calls.
    /// </summary>
    public static doubleQuat? GetFlp2Cci(IParentBody parent, double3 positionCci, double3 velocityCci)
    {
        var rMag = positionCci.Length();
        if (MathEx.IsNearlyZero(rMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        var rHat = positionCci / rMag;
        var parentAngularVelocityCci = parent.GetAngularVelocityCci();
        var wXr = double3.Cross(parentAngularVelocityCci, positionCci);
        // Subtracting ω × r removes the motion the parent's rotation gives a point fixed on the
        // surface.
        var vRelativeToSurface = velocityCci - wXr;
        var vRelativeToSurfaceMag = vRelativeToSurface.Length();
        if (MathEx.IsNearlyZero(vRelativeToSurfaceMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        var velocityDir = vRelativeToSurface / vRelativeToSurfaceMag;

        // Normalized surface normal
        var radialDir = double3.Cross(velocityDir, rHat);
        var radialDirMag = radialDir.Length();
        if (MathEx.IsNearlyZero(radialDirMag, MathEx.NEARLY_ZERO_EPSILON))
        {
            return null;
        }

        var normalDir = radialDir / radialDirMag;
        var bitangent = Double3Ex.Normalized(double3.Cross(velocityDir, normalDir));

        // Build orientation quaternion
        var frame2Cci = doubleQuat.CreateFromRotationMatrix(new double4x4(
            velocityDir.X, velocityDir.Y, velocityDir.Z, 1.0d,
            normalDir.X, normalDir.Y, normalDir.Z, 1.0d,
            bitangent.X, bitangent.Y, bitangent.Z, 1.0d,
            0d, 0d, 0d, 1d));

        return frame2Cci;
    }

    /// <summary>
    /// Turn rate of the surface-relative velocity direction in the rotating parent frame. It sums
    /// gravity, the -2 ω × v_rel Coriolis term and the -ω × (ω × r) centrifugal term into one
    /// acceleration, then applies ω = v̂ × a/|v|. Returns zero wherever GetFlp2Cci would return
    /// null.
    /// </summary>
    public static double3 GetFlpFrameRatesCci(IParentBody parent, double3 positionCci, double3 velocityCci)
    {
        var rSq = positionCci.LengthSquared();
        if (MathEx.IsNearlyZero(rSq, MathEx.NEARLY_ZERO_EPSILON)) return double3.Zero;

        var parentAngularVelocityCci = parent.GetAngularVelocityCci();
        // Relative velocity in rotating parent frame: v_rel = v_cci - ω × r
        var wXr = double3.Cross(parentAngularVelocityCci, positionCci);
        var vRelativeToSurface = velocityCci - wXr;
        var vRelativeToSurfaceMag = vRelativeToSurface.Length();
        if (MathEx.IsNearlyZero(vRelativeToSurfaceMag, MathEx.NEARLY_ZERO_EPSILON)) return double3.Zero;

        var rMag = Math.Sqrt(rSq);
        var rHat = positionCci / rMag;
        var velocityDir = vRelativeToSurface / vRelativeToSurfaceMag;

        // Gravitational acceleration
        var gravityAccel = MathEx.GRAVITATIONAL_CONSTANT * parent.Mass / rSq;
        var rDotV = -2.0 * double3.Cross(parentAngularVelocityCci, vRelativeToSurface);
        var wCrossWxR = -double3.Cross(parentAngularVelocityCci, double3.Cross(parentAngularVelocityCci, positionCci));
        var gGrav = -rHat * gravityAccel;
        var accelTotal = rDotV + wCrossWxR + gGrav;

        // Angular velocity of VLF in frame that does NOT co-rotate around V (removes spin about flight path)
        var omega = double3.Cross(velocityDir, accelTotal / vRelativeToSurfaceMag);
        return omega;
    }

    /// <summary>
    /// Frame whose rows are the outward radial, the normalized (v_rel × r̂) and r̂ × that second
    /// axis, all in CCI. It uses surface-relative velocity like the FLP frame. Null for zero
    /// radius, zero surface-relative velocity, or velocity along the radius.
    /// </summary>
    public static doubleQuat? GetTail2Cci(IParentBody parent, double3 positionCci, double3 velocityCci)
    {
        var rMag = positionCci.Length();
        if (MathEx.IsNearlyZero(rMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        // Radial outward direction
        var rHat = positionCci / rMag;

        // Relative velocity in rotating parent frame: v_rel = v_cci - ω × r
        var parentAngularVelocityCci = parent.GetAngularVelocityCci();
        var wXr = double3.Cross(parentAngularVelocityCci, positionCci);
        var vRelativeToSurface = velocityCci - wXr;
        var vRelativeToSurfaceMag = vRelativeToSurface.Length();
        if (MathEx.IsNearlyZero(vRelativeToSurfaceMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        // Surface Normal = relative velocity x radial
        var normalDir = double3.Cross(vRelativeToSurface, rHat);
        var normalDirMag = normalDir.Length();
        if (MathEx.IsNearlyZero(normalDirMag, MathEx.NEARLY_ZERO_EPSILON))
        {
            return null;
        }

        var transverseDir = normalDir / normalDirMag;

        // Complete right-handed basis: normal = radial × transverse
        var normal = Double3Ex.Normalized(double3.Cross(rHat, transverseDir));

        // Build orientation quaternion
        var frame2Cci = doubleQuat.CreateFromRotationMatrix(new double4x4(
            rHat.X, rHat.Y, rHat.Z, 1.0d,
            transverseDir.X, transverseDir.Y, transverseDir.Z, 1.0d,
            normal.X, normal.Y, normal.Z, 1.0d,
            0d, 0d, 0d, 1d));

        return frame2Cci;
    }

    /// <summary>
    /// Sums two parts. The first is the radial component of the Coriolis-driven turn of the
    /// surface-relative velocity direction. The second is h/r², built from the inertial velocity
    /// rather than the surface-relative one. With a non-rotating parent the first part is zero and
    /// the result equals GetLvlhFrameRatesCci.
    /// </summary>
    public static double3 GetTailFrameRatesCci(IParentBody parent, double3 positionCci, double3 velocityCci)
    {
        var rSq = positionCci.LengthSquared();
        if (MathEx.IsNearlyZero(rSq, MathEx.NEARLY_ZERO_EPSILON)) return double3.Zero;

        var rMag = Math.Sqrt(rSq);
        var rHat = positionCci / rMag;

        var parentAngularVelocityCci = parent.GetAngularVelocityCci();
        var wXr = double3.Cross(parentAngularVelocityCci, positionCci);
        var vRelativeToSurface = velocityCci - wXr;
        var vRelativeToSurfaceMag = vRelativeToSurface.Length();
        if (MathEx.IsNearlyZero(vRelativeToSurfaceMag, MathEx.NEARLY_ZERO_EPSILON)) return double3.Zero;

        var velocityDir = vRelativeToSurface / vRelativeToSurfaceMag;

        var rDotV = -2.0 * double3.Cross(parentAngularVelocityCci, vRelativeToSurface);

        var gGravity = double3.Cross(velocityDir, rDotV / vRelativeToSurfaceMag);

        // Component along rHat
        var gGravityRadial = double3.Dot(gGravity, rHat) * rHat;

        var h = double3.Cross(positionCci, velocityCci);
        var hVecRate = h / rSq;

        var eclBody = gGravityRadial + hVecRate;

        return eclBody;
    }

    /// <summary>
    /// Null target means no frame. Otherwise it defers to the position-based overload.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetTgt2Cci(double3 positionCci, NavigationTarget? target)
    {
        if (target is null) return null;
        return GetTgt2Cci(positionCci, target.Value.PositionCci);
    }

    /// <summary>
    /// Frame pointing X at the target, with Y from (-r̂) × forward. Example: r=(R,0,0) and target
    /// (R,D,0) give forward (0,1,0) and right (0,0,-1). The third row is forward × right. Returns
    /// null if the vehicle is at the centre or at the target itself.
    /// </summary>
    public static doubleQuat? GetTgt2Cci(double3 positionCci, double3 targetPositionCci)
    {
        var rMag = positionCci.Length();
        if (MathEx.IsNearlyZero(rMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        var rHat = positionCci / rMag;
        var toTarget = targetPositionCci - positionCci;
        var toTargetMag = toTarget.Length();
        if (MathEx.IsNearlyZero(toTargetMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        // forward: vehicle toward target.
        var forwardDir = toTarget / toTargetMag;

        // X=Forward, Y=Right, Z=Up.
        // up should be -r̂ (orthogonal to forward by geometry).
        var upDir = -rHat;

        // Starboard: horizontal-positive direction (east side).
        // If forward is nearly collinear with up (target near directly above/below),
        // fall back to an arbitrary orthogonal direction.
        var rightDir = double3.Cross(upDir, forwardDir);
        // Target straight above or below makes the cross product zero. A substitute up axis
        // perpendicular to forward keeps the basis defined instead of failing.
        if (Double3Ex.IsNearlyZero(rightDir))
        {
            upDir = Double3Ex.GetAnyOrthogonalDirection(forwardDir);
            rightDir = double3.Cross(upDir, forwardDir);
        }
        else
        {
            rightDir = Double3Ex.Normalized(rightDir);
        }

        // Recomputed from forward and right, so the three rows are mutually perpendicular even in
        // the fallback branch.
        var down = Double3Ex.Normalized(double3.Cross(forwardDir, rightDir));

        var frame2Cci = doubleQuat.CreateFromRotationMatrix(new double4x4(
            forwardDir.X, forwardDir.Y, forwardDir.Z, 1.0d,
            rightDir.X, rightDir.Y, rightDir.Z, 1.0d,
            down.X, down.Y, down.Z, 1.0d,
            0d, 0d, 0d, 1d));

        return frame2Cci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetTgtFrameRatesCci(double3 positionCci, double3 velocityCci, NavigationTarget? target)
    {
        if (target is null) return double3.Zero;
        return GetTgtFrameRatesCci(positionCci, velocityCci, target.Value.PositionCci, target.Value.VelocityCci);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetTgtFrameRatesCci(double3 positionCci, double3 velocityCci, double3 targetPositionCci, double3 targetVelocityCci)
    {
        var toTarget = targetPositionCci - positionCci;
        var r2 = toTarget.LengthSquared();
        if (MathEx.IsNearlyZero(r2, MathEx.NEARLY_ZERO_EPSILON)) return double3.Zero;

        var toTargetVel = targetVelocityCci - velocityCci;
        var toTargetVelMag = toTargetVel.Length();
        if (MathEx.IsNearlyZero(toTargetVelMag, MathEx.NEARLY_ZERO_EPSILON)) return double3.Zero;

        // ω = (r × v_r) / |r|²
        var omega = double3.Cross(toTarget, toTargetVel) / r2;
        return omega;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetDock2Cci(NavigationTarget? target)
    {
        return target?.Dock2Cci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat GetDock2Cci(doubleQuat targetBody2Cci, doubleQuat targetPart2Body)
    {
        var targetPart2Cci = doubleQuat.Concatenate(targetPart2Body, targetBody2Cci);
        return doubleQuat.Concatenate(FlightComputerAttitudeTrackTargetEx.YAW_FLIP, targetPart2Cci);
    }

    /// <summary>
    /// Null target means zero rate, so the Dock frame is treated as still when there is no target.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetDockFrameRatesCci(NavigationTarget? target) => target?.DockFrameRatesCci ?? double3.Zero;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetDockFrameRatesCci(doubleQuat targetBody2Cci, double3 targetBodyRates)
    {
        return Double3Ex.Transform(targetBodyRates, targetBody2Cci);
    }

    /// <summary>
    /// Same construction as the position-based GetTgt2Cci, but forward is the velocity relative to
    /// the target. The zero-radius check here uses MathEx.IsNearlyZero's own default tolerance, not
    /// NEARLY_ZERO_EPSILON.
    /// </summary>
    public static doubleQuat? GetTvel2Cci(double3 positionCci, double3 velocityCci, double3 targetVelocityCci)
    {
        var rMag = positionCci.Length();
        if (MathEx.IsNearlyZero(rMag)) return null;

        var rHat = positionCci / rMag;

        // v_rel = v_cci - v_target
        var vRel = velocityCci - targetVelocityCci;
        var vRelMag = vRel.Length();
        if (MathEx.IsNearlyZero(vRelMag, MathEx.NEARLY_ZERO_EPSILON)) return null;

        var forwardDir = vRel / vRelMag;

        // up should be -r̂ (orthogonal to forward by geometry).
        var upDir = -rHat;

        // Right: horizontal-positive direction.
        var rightDir = double3.Cross(upDir, forwardDir);
        if (Double3Ex.IsNearlyZero(rightDir))
        {
            upDir = Double3Ex.GetAnyOrthogonalDirection(forwardDir);
            rightDir = double3.Cross(upDir, forwardDir);
        }
        else
        {
            rightDir = Double3Ex.Normalized(rightDir);
        }

        var down = Double3Ex.Normalized(double3.Cross(forwardDir, rightDir));
        var frame2Cci = doubleQuat.CreateFromRotationMatrix(new double4x4(
            forwardDir.X, forwardDir.Y, forwardDir.Z, 1.0d,
            rightDir.X, rightDir.Y, rightDir.Z, 1.0d,
            down.X, down.Y, down.Z, 1.0d,
            0d, 0d, 0d, 1d));

        return frame2Cci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat? GetTvel2Cci(double3 positionCci, double3 velocityCci, NavigationTarget? target)
    {
        if (target is null) return null;
        return GetTvel2Cci(positionCci, velocityCci, target.Value.VelocityCci);
    }

    /// <summary>
    /// Each frame must use the same axis order here as in EulerAnglesToQuaternion. EnuBody is the
    /// only case using roll-pitch-yaw; every other case, including unknown values, uses
    /// roll-yaw-pitch.
    /// </summary>
    public static double3 QuaternionToEulerAngles(this VehicleReferenceFrame frame, doubleQuat frame2Desired)
    {
        return frame switch
        {
            VehicleReferenceFrame.EclBody => QuaternionEx.ToRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.EnuBody => QuaternionEx.ToRollPitchYawRadians(frame2Desired),
            VehicleReferenceFrame.Lvlh => QuaternionEx.ToRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.VlfBody => QuaternionEx.ToRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.BurnBody => QuaternionEx.ToRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.Dock => QuaternionEx.ToRollYawPitchRadians(frame2Desired),
            _ => QuaternionEx.ToRollYawPitchRadians(frame2Desired),
        };
    }

    public static doubleQuat EulerAnglesToQuaternion(this VehicleReferenceFrame frame, double3 frame2Desired)
    {
        return frame switch
        {
            VehicleReferenceFrame.EclBody => QuaternionEx.CreateFromRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.EnuBody => QuaternionEx.CreateFromRollPitchYawRadians(frame2Desired),
            VehicleReferenceFrame.Lvlh => QuaternionEx.CreateFromRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.VlfBody => QuaternionEx.CreateFromRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.BurnBody => QuaternionEx.CreateFromRollYawPitchRadians(frame2Desired),
            VehicleReferenceFrame.Dock => QuaternionEx.CreateFromRollYawPitchRadians(frame2Desired),
            _ => QuaternionEx.CreateFromRollYawPitchRadians(frame2Desired),
        };
    }

    /// <summary>
    /// Fetches the parent's rotation for the given time, converts the state, and returns the
    /// rotation so the caller can reuse it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CciStatesToCcf(IParentBody parent,
        UniverseTime time,
        double3 positionCci, double3 velocityCci,
        out double3 positionCcf, out double3 velocityCcf)
    {
        var cci2Ccf = parent.GetCci2Ccf(time);
        var parentAngularVelocityCci = parent.GetAngularVelocityCci();
        CciStatesToCcf(cci2Ccf, parentAngularVelocityCci, positionCci, velocityCci, out positionCcf, out velocityCcf);
        return cci2Ccf;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CciStatesToCcf(doubleQuat cci2Ccf, double3 parentAngularVelocityCci,
        double3 positionCci, double3 velocityCci,
        out double3 positionCcf, out double3 velocityCcf)
    {
        // ω × r is formed from the CCI position before rotating. The velocity is made relative to
        // the rotating body first, and only then expressed in CCF axes.
        var wXr = double3.Cross(parentAngularVelocityCci, positionCci);

        positionCcf = Double3Ex.Transform(positionCci, cci2Ccf);
        velocityCcf = Double3Ex.Transform(velocityCci - wXr, cci2Ccf);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CcfStatesToCci(IParentBody parent,
        UniverseTime time,
        double3 positionCcf, double3 velocityCcf,
        out double3 positionCci, out double3 velocityCci)
    {
        // The inverse path: it gets CCF-to-CCI for the time, converts the state, and returns that
        // rotation.
        var ccf2Cci = parent.GetCcf2Cci(time);
        var parentAngularVelocityCci = parent.GetAngularVelocityCci();
        CcfStatesToCci(ccf2Cci, parentAngularVelocityCci, positionCcf, velocityCcf, out positionCci, out velocityCci);
        return ccf2Cci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CcfStatesToCci(doubleQuat ccf2Cci, double3 parentAngularVelocityCci,
        double3 positionCcf, double3 velocityCcf,
        out double3 positionCci, out double3 velocityCci)
    {
        // The position must be rotated into CCI first, because ω × r is evaluated with the CCI
        // position. The rotational velocity is then added back after the velocity is rotated.
        positionCci = Double3Ex.Transform(positionCcf, ccf2Cci);
        var wXr = double3.Cross(parentAngularVelocityCci, positionCci);
        velocityCci = Double3Ex.Transform(velocityCcf, ccf2Cci) + wXr;
    }
}
