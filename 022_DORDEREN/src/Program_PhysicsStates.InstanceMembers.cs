using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public ref partial struct PhysicsStates
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly ReadOnlyPhysicsStates AsReadOnly() => new(in Origin, in Kinematic, in Props, in Environment);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void SetClosestParent(IParentBody closestParent) => Environment.SetClosestParent(closestParent);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly BubbleFrame GetDesiredBubFrame() => GetDesiredBubFrame(in Origin, in Environment);

    /// <summary>
    /// Takes the origin advanced to a later time. The physics states are relative to the origin's
    /// own motion, so they carry over as they are; only a change of frame re-expresses them, at
    /// the new origin's time.
    /// </summary>
    public readonly void UpdateToPropagatedOrigin(in BubbleOrigin origin)
    {
        if (origin.BubFrame != Origin.BubFrame)
        {
            double3 position, velocity, angularVelocity, originPosition, originVelocity;
            doubleQuat body2Bub;
            if (origin.BubFrame == BubbleFrame.Cci)
                CcfStatesToCci(in Origin, in Kinematic, origin.Time, out position, out velocity, out body2Bub,
                    out angularVelocity, out originPosition, out originVelocity);
            else
                CciStatesToCcf(in Origin, in Kinematic, origin.Time, out position, out velocity, out body2Bub,
                    out angularVelocity, out originPosition, out originVelocity);

            // The vehicle keeps its place relative to the converted old origin, which the new
            // origin may not sit on.
            Kinematic.PositionPhys = position - origin.PositionBub;
            Kinematic.VelocityPhys = velocity - origin.VelocityBub;
            Kinematic.Body2Phys = body2Bub;
            Kinematic.AngularVelocityPhys = angularVelocity;
        }

        Origin = origin;
    }

    /// <summary>
    /// Takes an origin that was moved in place, with the shift that moves the physics states along
    /// with it.
    /// </summary>
    public readonly void SnapOrigin(in BubbleOrigin origin, in double3 positionDeltaBub, in double3 velocityDeltaBub)
    {
        Origin = origin;
        Kinematic.PositionPhys += positionDeltaBub;
        Kinematic.VelocityPhys += velocityDeltaBub;
    }

    /// <summary>
    /// Re-expresses the physics states against another origin of the same body, frame and time,
    /// returning the shift applied to them. An origin that differs in any of those is refused.
    /// </summary>
    public readonly bool TryUpdateKinematicOrigin(in BubbleOrigin newOrigin, string id, out double3 positionDeltaBub,
        out double3 velocityDeltaBub)
    {
        if (!ReferenceEquals(newOrigin.Parent, Origin.Parent) || newOrigin.BubFrame != Origin.BubFrame || newOrigin.Time != Origin.Time)
        {
            DefaultCategory.Log.Error($"Vehicle '{id}' cannot move to an origin of another body, frame or time");
            positionDeltaBub = double3.Zero;
            velocityDeltaBub = double3.Zero;
            return false;
        }

        positionDeltaBub = Origin.PositionBub - newOrigin.PositionBub;
        velocityDeltaBub = Origin.VelocityBub - newOrigin.VelocityBub;
        SnapOrigin(in newOrigin, in positionDeltaBub, in velocityDeltaBub);
        return true;
    }

    /// <summary>
    /// The substep this vehicle allows, between <paramref name="minDt"/> and
    /// <paramref name="maxDt"/>: the whole step on rails, else limited by its spin and, in water,
    /// by buoyancy.
    /// </summary>
    public readonly double ComputeTimestep(double minDt, double maxDt)
        => ComputeTimestep(in Props, in Kinematic, in Environment, minDt, maxDt);

    /// <summary>
    /// The acceleration of the physics frame's gravity and, in the rotating CCF frame, the
    /// Coriolis and centrifugal terms, at the vehicle's current position and velocity.
    /// </summary>
    public readonly double3 ComputeFrameAccelerationPhys(double3 positionPhys, double3 velocityPhys)
    {
        var accelerationPhys = Origin.GetGravitationPhys(positionPhys);
        if (Origin.BubFrame.IsCcf())
        {
            // The CCF frame turns about the parent's spin axis, which is the same axis in CCI and
            // in CCF.
            var omega = Origin.Parent.GetAngularVelocityCci();
            var positionCcf = Origin.PositionBub + positionPhys;
            var velocityCcf = Origin.VelocityBub + velocityPhys;
            accelerationPhys -= 2.0 * double3.Cross(omega, velocityCcf) + double3.Cross(omega, double3.Cross(omega, positionCcf));
        }

        return accelerationPhys;
    }

    /// <summary>
    /// The velocity of the vehicle through the air (or water), in physics axes: its CCF velocity,
    /// since the atmosphere turns with the body.
    /// </summary>
    public readonly double3 ComputeAirVelocityPhys()
    {
        if (Origin.BubFrame.IsCcf())
            return Origin.VelocityBub + Kinematic.VelocityPhys;

        var omega = Origin.Parent.GetAngularVelocityCci();
        var positionCci = Origin.PositionBub + Kinematic.PositionPhys;
        return Origin.VelocityBub + Kinematic.VelocityPhys - double3.Cross(omega, positionCci);
    }

    /// <summary>
    /// The environment's forces on the vehicle for a substep of <paramref name="dt"/>: the frame
    /// acceleration (gravity, and the rotating frame's terms), air drag from its bounding-box areas,
    /// skin and the drag area of its chute canopies out, and in water buoyancy and water drag on the
    /// immersed share.
    /// </summary>
    public readonly void ComputeEnvironmentDisturbances(ref Disturbances disturbances, double dt, float chuteCdA)
    {
        disturbances.AddAccelPhys(ComputeFrameAccelerationPhys(Kinematic.PositionPhys, Kinematic.VelocityPhys));
        disturbances.GravitationMagnitude = Environment.GravitationBub.Length();
        if (Props.TotalMass <= 0f || dt <= 0.0)
            return;

        var airVelocityPhys = ComputeAirVelocityPhys();
        var airDirBody = Double3Ex.NormalizeOrZero(airVelocityPhys.Transform(Kinematic.Body2Phys.Inverse()));
        var cdA = Props.AerodynamicCdABody.ComputeCdA(airDirBody);
        if (Environment.AtmosphericDensity > 0f)
            ComputeDrag(in Origin, in Kinematic, in Props, in Environment, ref disturbances, airVelocityPhys,
                Environment.AtmosphericDensity, cdA + chuteCdA, Props.TotalSurfaceArea, dt);

        if (Environment.OceanVolume > 0.0 && Environment.OceanDensity > 0f)
        {
            // The environment's gravitation is the body's pull in the bubble's axes, which buoyancy
            // opposes whatever the frame.
            ComputeBuoyancy(in Kinematic, ref disturbances, Environment.GravitationBub, Environment.OceanDensity, Environment.OceanVolume);
            var immersed = Props.TotalSurfaceArea > 0f ? Environment.OceanSurfaceArea / Props.TotalSurfaceArea : 0.0;
            ComputeDrag(in Origin, in Kinematic, in Props, in Environment, ref disturbances, airVelocityPhys,
                Environment.OceanDensity, cdA * immersed, Environment.OceanSurfaceArea, dt);
        }
    }

    /// <summary>
    /// Counts how long the vehicle has stayed below the sleep energy threshold.
    /// </summary>
    public readonly void UpdateActivity(double dt)
    {
        Props.MotionlessTime = Kinematic.SleepEnergy < ConstraintSim.MOTIONLESS_ENERGY_THRESHOLD
            ? Props.MotionlessTime + (float)dt
            : 0f;
    }
}

public readonly ref partial struct ReadOnlyPhysicsStates
{
    public ReadOnlyPhysicsStates(in BubbleOrigin origin, in KinematicStates kinematic, in VehicleProperties props,
        in PhysicsEnvironment environment)
    {
        Origin = ref origin;
        Kinematic = ref kinematic;
        Props = ref props;
        Environment = ref environment;
    }

    public UniverseTime Time => Origin.Time;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public BubbleFrame GetDesiredBubFrame() => PhysicsStates.GetDesiredBubFrame(in Origin, in Environment);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionBub() => PhysicsStates.GetPositionBub(in Origin, in Kinematic);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityBub() => PhysicsStates.GetVelocityBub(in Origin, in Kinematic);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetBodyRates() => PhysicsStates.GetBodyRates(in Origin, in Kinematic, in Environment);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public doubleQuat GetBody2Cce() => PhysicsStates.GetBody2Cce(in Origin, in Kinematic);

    /// <summary>
    /// A point of the vehicle's assembly in the ecliptic frame: about the centre of mass, turned
    /// by the attitude, placed at the vehicle's position around the origin's body.
    /// </summary>
    public double3 VehicleAsmbToEcl(double3 positionVehicleAsmb)
    {
        GetStatesCci(out var positionCci, out _, out _);
        var positionBody = positionVehicleAsmb - Props.CenterOfMassAsmb;
        return Origin.Parent.GetPositionEcl()
            + positionCci.Transform(Origin.Parent.GetCci2Cce())
            + positionBody.Transform(GetBody2Cce());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void GetStatesCci(out double3 positionCci, out double3 velocityCci, out doubleQuat body2Cci) =>
        PhysicsStates.GetStatesCci(in Origin, in Kinematic, out positionCci, out velocityCci, out body2Cci);
}

public partial struct BubbleOrigin
{
    /// <summary>
    /// Moves the origin onto the leader's position, and in CCI onto its velocity too; a CCF origin
    /// stands still on the surface (PropagateFrom only advances its time), so its velocity, which
    /// a conversion from CCI leaves it with, goes to zero. The shifts are what the physics states
    /// must add to stay in place.
    /// </summary>
    public void SnapToLeader(ReadOnlyPhysicsStates leader, out double3 positionShift, out double3 velocityShift)
    {
        positionShift = -leader.Kinematic.PositionPhys;
        velocityShift = BubFrame.IsCci() ? -leader.Kinematic.VelocityPhys : VelocityBub;
        PositionBub -= positionShift;
        VelocityBub -= velocityShift;
    }

    /// <summary>
    /// A CCI origin riding the orbit: its state at <paramref name="time"/>, around the orbit's
    /// parent.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BubbleOrigin CreateFrom(Orbit orbit, UniverseTime time)
    {
        var stateVectors = orbit.GetStateVectorsAt(time);
        return CreateFrom(orbit.Parent, in stateVectors);
    }
}
