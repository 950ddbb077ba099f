/*
 * Stateless helpers for a vehicle's physics state, held as refs to its bubble origin, kinematic
 * state, properties and environment. A bubble position or velocity is always the origin's value
 * plus the physics offset, and origin.BubFrame says whether that sum is in parent-centred inertial
 * (Cci) or parent-fixed rotating (Ccf) axes. GetDesiredBubFrame picks Ccf inside the physics
 * radius, and the conversion methods move states and the origin between the two frames using the
 * parent's rotation and spin. ComputeTimestep limits the step by rotation rate and buoyancy, and
 * ComputeDrag and ComputeBuoyancy add forces and torques to a Disturbances accumulator. The small
 * structs below carry per-step data: time bookkeeping, nozzle thrust share, action spheres for
 * overlap tests, and summed disturbances.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;
using DORDEREN.Rendering.Water.Data;
using DORDEREN.Rendering.Water.Rendering;
using MathNet.Numerics;

// ReSharper disable InconsistentNaming

namespace DORDEREN;

public ref partial struct PhysicsStates
{
    /// <summary>
    /// Ref fields, so the helpers read and write the caller's own state rather than copies.
    /// </summary>
    public required ref BubbleOrigin Origin;
    public required ref KinematicStates Kinematic;
    public required ref VehicleProperties Props;
    public required ref PhysicsEnvironment Environment;

    /// <summary>
    /// Multiplies the surface area in ComputeDrag, for both the extra drag force and the rotational
    /// drag torque.
    /// </summary>
    const double SkinDragCoefficient = 0.1;
    const double BuoyancyTimestepSafetyFactor = 0.2;
    public const float FREE_PHYSICS_RATE = 0.5f;
    const float MAX_PER_STEP_ROTATION_ARC = 30f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetPositionBub(in BubbleOrigin origin, in KinematicStates kinematic)
        => GetPositionBub(origin.PositionBub, kinematic.PositionPhys);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetPositionBub(double3 positionBub, double3 positionPhys)
        => positionBub + positionPhys;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetVelocityBub(in BubbleOrigin origin, in KinematicStates kinematic)
        => GetVelocityBub(origin.VelocityBub, kinematic.VelocityPhys);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetVelocityBub(double3 velocityBub, double3 velocityPhys)
        => velocityBub + velocityPhys;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetBodyRates(
        in BubbleOrigin origin, in KinematicStates kinematic, in PhysicsEnvironment environment)
        => GetBodyRates(origin.BubFrame, kinematic.AngularVelocityPhys,
            kinematic.Body2Phys, environment.ClosestParent);
    
    /// <summary>
    /// A Ccf bubble measures angular velocity against the spinning parent, so the parent's spin is
    /// added before the rate is rotated into body axes. In a Cci bubble the rate is already
    /// inertial.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetBodyRates(
        BubbleFrame bubFrame, double3 angularVelocityPhys,
        doubleQuat body2Phys, IParentBody closestParent)
    {
        switch (bubFrame)
        {
            case BubbleFrame.Cci:
                return (angularVelocityPhys).Transform(body2Phys.Inverse());

            case BubbleFrame.Ccf:
                var angularVelocityCci = angularVelocityPhys + closestParent.GetAngularVelocityCci();
                return (angularVelocityCci).Transform(body2Phys.Inverse());

            default:
                // Any frame other than Cci or Ccf throws.
                throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {bubFrame}");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat GetBody2Cce(in BubbleOrigin origin, in KinematicStates kinematic)
        => GetBody2Cce(kinematic.Body2Phys, origin.GetBub2Cce());

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat GetBody2Cce(doubleQuat body2Phys, doubleQuat bub2Cce)
        => doubleQuat.Concatenate(body2Phys, bub2Cce);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BubbleFrame GetDesiredBubFrame(in BubbleOrigin origin, in PhysicsEnvironment environment)
        => GetDesiredBubFrame(origin.PositionBub, environment.PhysicsRadius);
    
    /// <summary>
    /// Uses only the origin's position, not the vehicle's offset. Example: a physics radius of 100
    /// km and a distance of 99 km give Ccf, and 101 km gives Cci.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BubbleFrame GetDesiredBubFrame(double3 positionBub, Radius physicsRadius)
    {
        var distFromClosestParent = positionBub.Length();
        if (distFromClosestParent <= physicsRadius)
            return BubbleFrame.Ccf;
        return BubbleFrame.Cci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetPositionClosestParentBub(
        in BubbleOrigin origin, in PhysicsEnvironment environment, double3 positionBub)
    {
        // With the same parent, the bubble position is already relative to the closest parent.
        if (ReferenceEquals(environment.ClosestParent, origin.Parent))
            return positionBub;
        
        var bub2Cce = origin.GetBub2Cce();
        var cce2Bub = bub2Cce.Inverse();
        // The offset between the two parents is taken in ecliptic positions, then rotated from Cce
        // into bubble axes with the inverse of bub2Cce before it is added.
        var closestME2OriginMEbub_cce = (origin.Parent.GetPositionEcl() - environment.ClosestParent.GetPositionEcl());
        var closestME2OriginMEbub_bub = closestME2OriginMEbub_cce.Transform(cce2Bub);
        var positionClosestMEbub_bub = positionBub + closestME2OriginMEbub_bub;
        return positionClosestMEbub_bub;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetStatesCci(
        in BubbleOrigin origin, in KinematicStates kinematic, out double3 positionCci, out double3 velocityCci,
        out doubleQuat body2Cci)
    {
        // A Cci bubble needs only the sums. A Ccf bubble is converted at the origin's own time.
        switch (origin.BubFrame)
        {
            case BubbleFrame.Cci:
                positionCci = origin.PositionBub + kinematic.PositionPhys;
                velocityCci = origin.VelocityBub + kinematic.VelocityPhys;
                body2Cci = kinematic.Body2Phys;
                break;

            case BubbleFrame.Ccf:
                CcfStatesToCci(
                    origin, kinematic, origin.Time,
                    out positionCci, out velocityCci, out body2Cci);
                break;

            default:
                throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {origin.BubFrame}");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetStatesCcf(
        in BubbleOrigin origin, in KinematicStates kinematic, out double3 positionCcf,
        out double3 velocityCcf, out doubleQuat body2Ccf)
    {
        // Mirror of GetStatesCci: a Ccf bubble needs only the sums, and a Cci bubble is converted.
        switch (origin.BubFrame)
        {
            case BubbleFrame.Cci:
                CciStatesToCcf(
                    origin, kinematic, origin.Time,
                    out positionCcf, out velocityCcf, out body2Ccf);
                break;

            case BubbleFrame.Ccf:
                positionCcf = origin.PositionBub + kinematic.PositionPhys;
                velocityCcf = origin.VelocityBub + kinematic.VelocityPhys;
                body2Ccf = kinematic.Body2Phys;
                break;

            default:
                throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {origin.BubFrame}");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CcfStatesToCci(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        UniverseTime time,
        out double3 positionCci,
        out double3 velocityCci,
        out doubleQuat body2Cci)
    {
        // Swap Bub -> CCI & Rotate Ccf -> CCI.
        var ccf2Cci = origin.Parent.GetCcf2Cci(time);
        var parentAngularVelocityCci = origin.Parent.GetAngularVelocityCci();
        // The public overload discards the angular velocity that the shared overload also
        // produces.
        CcfStatesToCci(
            origin, kinematic, ccf2Cci, parentAngularVelocityCci,
            out positionCci, out velocityCci, out body2Cci, out _);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void CcfStatesToCci(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        doubleQuat ccf2Cci,
        double3 parentAngularVelocityCci,
        out double3 positionCci,
        out double3 velocityCci,
        out doubleQuat body2Cci,
        out double3 angularVelocityCci)
    {
        // The state is first summed in Ccf and then converted. The attitude is concatenated with
        // ccf2Cci, and the angular velocity is rotated and then has the parent's spin added.
        var positionCcf = origin.PositionBub + kinematic.PositionPhys;
        var velocityCcf = origin.VelocityBub + kinematic.VelocityPhys;
        VehicleReferenceFrameEx.CcfStatesToCci(
            ccf2Cci, parentAngularVelocityCci, positionCcf, velocityCcf, out positionCci, out velocityCci);
        body2Cci = kinematic.Body2Phys.Concatenate(ccf2Cci);
        angularVelocityCci = kinematic.AngularVelocityPhys.Transform(ccf2Cci) + parentAngularVelocityCci;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void CcfStatesToCci(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        UniverseTime time,
        out double3 positionCci,
        out double3 velocityCci,
        out doubleQuat body2Cci,
        out double3 angularVelocityCci,
        out double3 originPositionCci,
        out double3 originVelocityCci)
    {
        var ccf2Cci = origin.Parent.GetCcf2Cci(time);
        var parentAngularVelocityCci = origin.Parent.GetAngularVelocityCci();
        CcfStatesToCci(
            origin, kinematic, ccf2Cci, parentAngularVelocityCci,
            out positionCci, out velocityCci, out body2Cci, out angularVelocityCci);
        // Converts the bubble origin itself with the same rotation and spin, so callers get the
        // vehicle's and the origin's inertial states at once.
        VehicleReferenceFrameEx.CcfStatesToCci(
            ccf2Cci, parentAngularVelocityCci, origin.PositionBub, origin.VelocityBub,
            out originPositionCci, out originVelocityCci);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CciStatesToCcf(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        UniverseTime time,
        out double3 positionCcf,
        out double3 velocityCcf,
        out doubleQuat body2Ccf)
    {
        // Swap Bub -> CCI & Rotate CCI -> CCF.
        var cci2Ccf = origin.Parent.GetCci2Ccf(time);
        var parentAngularVelocityCci = origin.Parent.GetAngularVelocityCci();
        CciStatesToCcf(
            origin, kinematic, cci2Ccf, parentAngularVelocityCci,
            out positionCcf, out velocityCcf, out body2Ccf, out _);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void CciStatesToCcf(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        doubleQuat cci2Ccf,
        double3 parentAngularVelocityCci,
        out double3 positionCcf,
        out double3 velocityCcf,
        out doubleQuat body2Ccf,
        out double3 angularVelocityCcf)
    {
        var positionCci = origin.PositionBub + kinematic.PositionPhys;
        var velocityCci = origin.VelocityBub + kinematic.VelocityPhys;
        VehicleReferenceFrameEx.CciStatesToCcf(
            cci2Ccf, parentAngularVelocityCci, positionCci, velocityCci, out positionCcf, out velocityCcf);
        body2Ccf = kinematic.Body2Phys.Concatenate(cci2Ccf);
        // Inverse of the Ccf-to-Cci rule: the parent's spin is subtracted first, then the rate is
        // rotated into Ccf.
        angularVelocityCcf = (kinematic.AngularVelocityPhys - parentAngularVelocityCci).Transform(cci2Ccf);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CciStatesToCcf(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        UniverseTime time,
        out double3 positionCcf,
        out double3 velocityCcf,
        out doubleQuat body2Ccf,
        out double3 angularVelocityCcf,
        out double3 originPositionCcf,
        out double3 originVelocityCcf)
    {
        var cci2Ccf = origin.Parent.GetCci2Ccf(time);
        var parentAngularVelocityCci = origin.Parent.GetAngularVelocityCci();
        CciStatesToCcf(
            origin, kinematic, cci2Ccf, parentAngularVelocityCci,
            out positionCcf, out velocityCcf, out body2Ccf, out angularVelocityCcf);
        // Converts the bubble origin with the same rotation and spin as the vehicle.
        VehicleReferenceFrameEx.CciStatesToCcf(
            cci2Ccf, parentAngularVelocityCci, origin.PositionBub, origin.VelocityBub,
            out originPositionCcf, out originVelocityCcf);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double ComputeTimestep(in VehicleProperties props, in KinematicStates kinematic,
        in PhysicsEnvironment environment, double minDt, double maxDt)
    {
        // Pulls minDt down to maxDt so the final floor can never push the step above maxDt.
        minDt = Math.Min(maxDt, minDt);

        // A vehicle on rails gets the full maxDt with no other limits.
        if (SituationEx.IsOnRails(props.Situation))
            return maxDt;

        const float MAX_PER_STEP_ROTATION_ARC = MathF.PI / 6f;
        const float MAX_PER_STEP_STATE_UPDATE = 2f;
        // No step may be longer than 2 s.
        maxDt = Math.Min(maxDt, MAX_PER_STEP_STATE_UPDATE);
        
        var angularRateSqr = (float)kinematic.AngularVelocityPhys.LengthSquared();
        // Skipped for a nearly zero rate to avoid dividing by zero. A rate of 1 rad/s gives
        // pi/6, about 0.52.
        if (!MathEx.IsNearlyZero(angularRateSqr))
        {
            // Caps the step so the body turns at most pi/6 per step. Example: 2 rad/s gives about
            // 0.26 s.
            var maxDtRotation = MAX_PER_STEP_ROTATION_ARC / MathF.Sqrt(angularRateSqr);
            maxDt = Math.Min(maxDt, maxDtRotation);
        }
        
        // Only when the situation reports ocean contact is the buoyancy oscillation limit applied.
        if (SituationEx.HasOceanContact(props.Situation))
            maxDt = Math.Min(maxDt, ComputeBuoyancyTimestep(in props, in environment));

        // The floor wins over every cap. Example: caps of 0.0005 s and a minDt of 0.001 s give
        // 0.001 s.
        return Math.Max(maxDt, minDt);
    }

    /// <summary>
    /// Step estimate from the buoyancy "spring": 2 times the factor times sqrt(mass / buoyant
    /// force). Example: m = 1000, rho = 1000, g = 9.81 and V = 1 give Fb = 9810, a square root of
    /// about 0.319, and about 0.128 s.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double ComputeBuoyancyTimestep(
        in VehicleProperties props, in PhysicsEnvironment environment)
    {
        var mass = props.TotalMass;

        // These cases return double.MaxValue, so Math.Min in ComputeTimestep ignores them.
        if (mass <= 0 || props.TotalVolume <= 0 || environment.OceanDensity <= 0)
            return double.MaxValue;

        var g = environment.GravitationBub.Length();
        if (g <= 0)
            return double.MaxValue;

        // With no immersed volume Fb is zero, and the result becomes positive infinity, which
        // Math.Min also ignores.
        var fb = environment.OceanDensity * g * environment.OceanVolume;

        return 2 * BuoyancyTimestepSafetyFactor * Math.Sqrt(mass / fb);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ActionSphere ComputeActionSphereBub(
        in BubbleOrigin origin, in KinematicStates kinematic, double dt)
    {
        // The sphere is centred on the bubble position, and its radius is the current speed times
        // dt, the distance the vehicle can cover in that time.
        return new ActionSphere
        {
            Position = kinematic.PositionPhys + origin.PositionBub,
            RadiusRate = (kinematic.VelocityPhys + origin.VelocityBub).Length(),
            RadiusDt = dt
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Orbit ComputeOrbit(
        in BubbleOrigin origin, in KinematicStates kinematic, byte4 orbitLineColor)
    {
        // The orbit is built from the inertial Cci state, whatever frame the bubble uses.
        GetStatesCci(origin, kinematic, out var positionCCi, out var velocityCCi, out _);
        return Orbit.CreateFromStateCci(origin.Parent, origin.Time, positionCCi, velocityCCi, orbitLineColor);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void ComputeDrag(
        in BubbleOrigin origin,
        in KinematicStates kinematic,
        in VehicleProperties props,
        in PhysicsEnvironment environment,
        ref Disturbances disturbances, double3 airVelocityBub,
        double density, double dragCdA, double surfaceArea, double dt)
    {
        var airVelocitySqr = airVelocityBub.LengthSquared();
        var q = 0.5 * density * airVelocitySqr;
        const double epsilon = 2.220446049250313e-16;
        // Near-zero dynamic pressure adds nothing and also avoids dividing by a zero air speed
        // below.
        if (MathEx.IsNearlyZero(q, epsilon))
            return;

        var airVelocity = Math.Sqrt(airVelocitySqr);
        var dragDirBub = -airVelocityBub / airVelocity;

        // Form drag CdA plus skin drag of 0.1 times surface area, both scaled by q.
        var dragForceMagnitude = (dragCdA + SkinDragCoefficient * surfaceArea) * q;
        var totalMass = props.TotalMass;
        // mu is the speed change this force would cause in one step, divided by the current speed.
        // Dividing the force by 1 + mu keeps that change below the speed, so drag cannot reverse
        // the motion in one step. Example: F = 1000, dt = 0.1, m = 100 and v = 1 give mu = 1 and
        // halve the force to 500.
        var mu = dragForceMagnitude * dt / (totalMass * airVelocity);
        dragForceMagnitude /= 1 + mu;
        var dragForceBub = dragForceMagnitude * dragDirBub;

        var dragForceBody = dragForceBub.Transform(kinematic.Body2Phys.Inverse());
        // Applied at the body origin, so the drag force adds no torque. Rotational drag is added
        // separately below.
        disturbances.AddForceBody(double3.Zero, dragForceBody);

        var bodyRates = GetBodyRates(origin, kinematic, environment);
        var rateMagnitude = bodyRates.Length();
        // Despite the name, this is an edge speed: the rotation rate times the bounding sphere
        // radius.
        var radiusOfGyration = rateMagnitude * props.ComputeBoundingSphereRadiusAsmb();
        // T = 0.5 r A Cd * (k*w)^2
        var dynamicPressure = 0.5 * density * radiusOfGyration * radiusOfGyration;
        // Skin-drag torque opposes the rotation. With zero rates NormalizeOrZero gives zero, so no
        // torque is added.
        var dragTorque = SkinDragCoefficient * surfaceArea * dynamicPressure *
                         -Double3Ex.NormalizeOrZero(bodyRates);
        disturbances.AddPureTorqueBody(dragTorque);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void ComputeBuoyancy(
        in KinematicStates kinematic,
        ref Disturbances disturbances,
        double3 gravitationPhys,
        double density, double volume)
    {
        // Fb = -rho_ocean * gBub * V_immersed
        var buoyancyForcePhys = -gravitationPhys * density * volume;
        // Buoyancy points opposite to gravitation and is scaled by fluid density and immersed
        // volume. It is rotated into body axes and applied at the body origin, so it adds no
        // torque.
        var buoyancyForceBody = buoyancyForcePhys.Transform(kinematic.Body2Phys.Inverse());
        disturbances.AddForceBody(double3.Zero, buoyancyForceBody);
    }
}

public readonly ref partial struct ReadOnlyPhysicsStates
{
    /// <summary>
    /// Read-only counterparts of the PhysicsStates refs, for code that must not change the state.
    /// </summary>
    public readonly ref readonly BubbleOrigin Origin;
    public readonly ref readonly KinematicStates Kinematic;
    public readonly ref readonly VehicleProperties Props;
    public readonly ref readonly PhysicsEnvironment Environment;

    /// <summary>
    /// Applies the given rotation first, then the body-to-Cce attitude.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat VehicleAsmbToEcl(doubleQuat rotation2VehicleAsmb) =>
        doubleQuat.Concatenate(rotation2VehicleAsmb, GetBody2Cce());
}

public struct KinematicMeasurements
{
    public required double DeltaTime;
    public double3 AccelerationBody;
    public double3 AngularAccelerationBody;
    public double3 DeltaVelocityCci;

    /// <summary>
    /// Sets the required DeltaTime and starts every measurement at zero.
    /// </summary>
    [SetsRequiredMembers]
    public KinematicMeasurements(double dt)
    {
        AccelerationBody = double3.Zero;
        AngularAccelerationBody = double3.Zero;
        DeltaVelocityCci = double3.Zero;
        DeltaTime = dt;
    }
};

public struct ActiveNozzle
{
    public required double ThrustTime;
    public required float3 ForceBody;
    public required float3 TorqueBody;
    public required float PropellantMassFlowRate;
    public required RocketCore Core;

    /// <summary>
    /// Share of the step still under thrust, clamped to 0..1. Example: ThrustTime 0.3,
    /// intraStepTime 0.2 and dt 0.2 give 0.5.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float ComputeThrustMod(double intraStepTime, double dt)
    {
        var subStepTimeRemaining = ThrustTime - intraStepTime;
        return float.Clamp((float)(subStepTimeRemaining / dt), 0, 1);
    }
}

public struct ActionSphere
{
    public required double3 Position;
    public required double RadiusRate;
    public required double RadiusDt;

    /// <summary>
    /// Reach over the sphere's own RadiusDt.
    /// </summary>
    public readonly double Radius
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => RadiusRate * RadiusDt;
    }
    public readonly double GetRadius(double dt) => RadiusRate * dt;

    public static ActionSphere Zero => new()
    {
        Position = double3.Zero,
        RadiusRate = 0,
        RadiusDt = 0
    };

    public readonly bool OverlapsWith(in ActionSphere other)
    {
        var posDistance = (Position - other.Position).Length();
        // Both spheres are grown over the longer of the two steps so they are compared over the
        // same time span. Example: rates 10 and 5 with steps 0.1 and 0.2 use 0.2, giving 2 + 1 = 3
        // m of reach.
        var timestep = Math.Max(RadiusDt, other.RadiusDt);
        return posDistance <= (GetRadius(timestep) + other.GetRadius(timestep));
    }
}

public struct Disturbances
{
    [field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public double3 AccelPhys { readonly get; private set; }
    [field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public double3 ForceBody { readonly get; private set; }
    [field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public double3 TorqueBody { readonly get; private set; }

    public double TotalMassRate;
    public double GravitationMagnitude;

    /// <summary>
    /// Explicit constructor so that new Disturbances() starts with all sums at zero.
    /// </summary>
    public Disturbances()
    {
        AccelPhys = double3.Zero;
        ForceBody = double3.Zero;
        TorqueBody = double3.Zero;
        TotalMassRate = 0;
        GravitationMagnitude = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddForceBody(double3 locationBody, double3 forceBody)
    {
        ForceBody += forceBody;
        // Torque is location × force, so a force at the body origin adds no torque.
        TorqueBody += double3.Cross(locationBody, forceBody);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddPureTorqueBody(double3 torqueBody)
    {
        TorqueBody += torqueBody;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddPrecomputedForceBody(float3 forceBody, float3 torqueBody)
    {
        // Force and torque are added as given, with no cross product, because the torque is
        // already computed.
        ForceBody += double3.Unpack(in forceBody);
        TorqueBody += double3.Unpack(in torqueBody);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddAccelPhys(double3 accelPhys)
    {
        AccelPhys += accelPhys;
    }
}

public ref struct PhysicsContext
{
    /// <summary>
    /// Sets MinDeltaTime to 1/1000 s.
    /// </summary>
    const float MAX_PHYSICS_RATE = 1000f;

    public required UniverseTime CurrentTime;
    public required double IntraStepTime;
    public required double TotalDeltaTime;

    [field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public required float MinDeltaTime { get; init; }

    [SetsRequiredMembers]
    public PhysicsContext(SimStep simStep)
    {
        MinDeltaTime = 1f / MAX_PHYSICS_RATE;
        // Time starts at the step's previous time with no sub-time used. RecordTimestep then
        // advances both per substep.
        CurrentTime = simStep.PreviousTime;
        TotalDeltaTime = simStep.DeltaTime;
        IntraStepTime = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RecordTimestep(in SimStep subStep)
    {
        // Moves to the substep's end time and adds its length to IntraStepTime, the time used so
        // far within the outer step.
        CurrentTime = subStep.NextTime;
        IntraStepTime += subStep.DeltaTime;
    }
}
