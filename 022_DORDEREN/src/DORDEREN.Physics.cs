/*
 * Holds the state and math for vehicle physics around a moving bubble origin. BubbleOrigin keeps
 * the origin's time, parent body, and position and velocity in either the Cci or Ccf frame. It
 * converts between those frames, moves the origin to a new time, and gives the point-mass gravity
 * felt at a physics-space offset from it. KinematicStates moves a body's double-precision pose and
 * velocities to and from a Bepu BodyReference, rejecting NaN and clamping speeds.
 * VehicleProperties holds mass, geometry and aerodynamic data, writes inverse mass and inertia
 * into Bepu, and drains propellant through nozzles before recomputing mass. SolvePrincipalAxes
 * turns an inertia tensor into ordered principal axes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Ellatix.Logging;
using Ellatix.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuUtilities;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace DORDEREN;

public static class BubbleFrameEx
{
    public static bool IsCci(this BubbleFrame frame) => frame == BubbleFrame.Cci;

    public static bool IsCcf(this BubbleFrame frame) => frame == BubbleFrame.Ccf;
}

/// <summary>
/// Encapsulates all times that we use to compute Massspace transforms.
/// </summary>
public partial struct BubbleOrigin
{
    public const double ORIGIN_FLOAT_DISTANCE_TOLERANCE = 2_097.152; // 2^21
    private const double DESIRED_LENGTH_PRECISION = 0.0005;
    /// <summary>
    /// FLOAT_DOUBLE_INCREMENT_RATIO is 1/1073741824, about 9.31e-10. A position length must pass
    /// 2097.152 × 1073741824 ≈ 2.25e12 before GetPrecisionEquilibrium exceeds
    /// ORIGIN_FLOAT_DISTANCE_TOLERANCE.
    /// </summary>
    private const double FLOAT_INCREMENTS = 4_194_304;
    private const double DOUBLE_INCREMENTS = 4_503_599_627_370_496;
    private const double FLOAT_DOUBLE_INCREMENT_RATIO = FLOAT_INCREMENTS / DOUBLE_INCREMENTS;

    /// <summary>
    /// Absolute universe time of the origin.
    /// </summary>
    public required UniverseTime Time;

    /// <summary>
    /// The body that the origin is orbiting.
    /// </summary>
    public required IParentBody Parent;

    /// <summary>
    /// The bubble's reference frame.
    /// </summary>
    public required BubbleFrame BubFrame;

    /// <summary>
    /// Position of the origin in the bubble frame.
    /// </summary>
    public required double3 PositionBub;

    /// <summary>
    /// Velocity of the origin in the bubble frame.
    /// </summary>
    public required double3 VelocityBub;

    /// <summary>
    /// Parent and BubFrame are not compared, so an origin in either frame with zero time, position
    /// and velocity counts as zero.
    /// </summary>
    public bool IsZero =>
        Time == UniverseTime.Zero
        && PositionBub == double3.Zero
        && VelocityBub == double3.Zero;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BubbleOrigin CreateZero(IParentBody parent, UniverseTime time)
    {
        // A zero origin is always placed in the Cci frame.
        return new BubbleOrigin
        {
            Time = time,
            Parent = parent,
            BubFrame = BubbleFrame.Cci,
            PositionBub = double3.Zero,
            VelocityBub = double3.Zero
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BubbleOrigin CreateFrom(IParentBody parent, in StateVectors stateVectors)
    {
        // The state vectors are Cci values, so they are copied unchanged and the frame is set to
        // Cci.
        return new BubbleOrigin
        {
            Time = stateVectors.StateTime,
            Parent = parent,
            BubFrame = BubbleFrame.Cci,
            PositionBub = stateVectors.PositionCci,
            VelocityBub = stateVectors.VelocityCci
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool HasAnalyticPrecisionDanger()
    {
        // Length divided by DOUBLE_INCREMENTS passes 0.0005 once the length exceeds about 2.25e12,
        // the same point where GetPrecisionEquilibrium overtakes the tolerance. For example, a
        // length of 3e12 gives about 6.66e-4, which returns true.
        return PositionBub.Length() / DOUBLE_INCREMENTS > DESIRED_LENGTH_PRECISION;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly double GetPrecisionEquilibrium()
    {
        return FLOAT_DOUBLE_INCREMENT_RATIO * PositionBub.Length();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly double GetRecommendedRadius()
    {
        // For example, a length of 1e13 gives an equilibrium of about 9313, which is returned. Any
        // length below about 2.25e12 yields the floor of 2097.152.
        return Math.Max(ORIGIN_FLOAT_DISTANCE_TOLERANCE, GetPrecisionEquilibrium());
    }

    /// <summary>
    /// Converts position and velocity to the new given bubble frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ConvertTo(BubbleFrame newBubFrame)
    {
        // Already in the requested frame: nothing is touched and false tells the caller no
        // conversion happened.
        if (BubFrame == newBubFrame)
        {
            return false;
        }

        // The frame is assigned before the switch, so each case names the target frame. The Cci
        // case converts the stored Ccf values into Cci using the unchanged Parent and Time.
        BubFrame = newBubFrame;
        switch (BubFrame)
        {
            case BubbleFrame.Cci:
                VehicleReferenceFrameEx.CcfStatesToCci(Parent, Time, PositionBub, VelocityBub,
                    out double3 positionCci, out double3 velocityCci);
                PositionBub = positionCci;
                VelocityBub = velocityCci;
                return true;
            case BubbleFrame.Ccf:
                VehicleReferenceFrameEx.CciStatesToCcf(Parent, Time, PositionBub, VelocityBub,
                    out double3 positionCcf, out double3 velocityCcf);
                PositionBub = positionCcf;
                VelocityBub = velocityCcf;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns a new origin propagated from this by the system.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly BubbleOrigin PropagateFrom(Orbit orbit, UniverseTime time)
    {
        switch (BubFrame)
        {
            case BubbleFrame.Cci:
                // With no orbit, the Cci origin is returned as is, still carrying its old Time
                // rather than the requested one.
                if (orbit == null)
                {
                    DefaultCategory.Log.Error($"Attempted to propagate a CCI origin with no orbit, doing nothing");
                    return this;
                }
                // A Cci origin is rebuilt from the orbit and the target time through the
                // CreateFrom overload that takes an Orbit, instead of copying this value's
                // position and velocity.
                return CreateFrom(orbit, time);

            case BubbleFrame.Ccf:
                // A Ccf origin is treated as fixed on the rotating body. A nonzero velocity is
                // only logged, and propagation still goes ahead with that velocity kept.
                if (VelocityBub.IsExactlyZero() == false)
                {
                    DefaultCategory.Log.Error($"Attempted to propagate a CCF origin with nonzero velocity: {VelocityBub}");
                }

                // Every field is copied; only Time moves to the requested value.
                return new BubbleOrigin
                {
                    Time = time,
                    Parent = Parent,
                    BubFrame = BubFrame,
                    PositionBub = PositionBub,
                    VelocityBub = VelocityBub
                };
            default:
                throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {BubFrame}");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly double3 GetGravitationPhys(double3 positionPhys)
    {
        // Offsetting by the origin's bubble position gives the sample's position from the parent's
        // centre.
        double3 posVct = PositionBub + positionPhys;
        double posMagSq = posVct.LengthSquared();
        double gm = Parent.Mu;
        double posMag = Math.Sqrt(posMagSq);
        // Despite its name, this holds gm/r². Dividing by r on the next line gives -gm/r³, and
        // scaling posVct by that yields -gm·r̂/r². For example, gm = 4e14 and r = 8e6 give a
        // magnitude of 6.25.
        double gmDivPosMagCubed = gm / posMagSq;
        double gmScale = -gmDivPosMagCubed / posMag;
        double3 accVct = gmScale * posVct;

        // In Cci the origin itself falls under the same point-mass gravity, so its own
        // acceleration is subtracted and the result is relative to the origin. A positionPhys of
        // zero therefore returns zero. In Ccf the full acceleration is returned.
        if (BubFrame.IsCci())
        {
            double gm2 = Parent.Mu;
            double posMagSq2 = PositionBub.LengthSquared();
            double posMag2 = Math.Sqrt(posMagSq2);
            double gmDivPosMagCubed2 = gm2 / posMagSq2;
            double gmScale2 = -gmDivPosMagCubed2 / posMag2;
            double3 accVct2 = gmScale2 * PositionBub;
            accVct -= accVct2;
        }

        return accVct;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly doubleQuat GetBub2Cci()
    {
        // Cci needs no rotation. Ccf uses the parent's rotation sampled at this origin's Time, so
        // the result changes as Time advances.
        return BubFrame switch
        {
            BubbleFrame.Cci => doubleQuat.Identity,
            BubbleFrame.Ccf => Parent.GetCcf2Cci(Time),
            _ => throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {BubFrame}"),
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly doubleQuat GetBub2Cce()
    {
        // The bubble-to-Cci rotation is chained with the parent's Cci-to-Cce rotation.
        return GetBub2Cci().Concatenate(Parent.GetCci2Cce());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void GetStatesCci(out double3 positionCci, out double3 velocityCci)
    {
        // Gives Cci state regardless of the stored frame, converting at this origin's Time when
        // stored as Ccf.
        switch (BubFrame)
        {
            case BubbleFrame.Cci:
                positionCci = PositionBub;
                velocityCci = VelocityBub;
                break;
            case BubbleFrame.Ccf:
                VehicleReferenceFrameEx.CcfStatesToCci(Parent, Time, PositionBub, VelocityBub,
                    out positionCci, out velocityCci);
                break;
            default:
                throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {BubFrame}");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void GetStatesCcf(out double3 positionCcf, out double3 velocityCcf)
    {
        // Mirror of GetStatesCci: Cci values are converted at Time, Ccf values are returned
        // directly.
        switch (BubFrame)
        {
            case BubbleFrame.Cci:
                VehicleReferenceFrameEx.CciStatesToCcf(Parent, Time, PositionBub, VelocityBub,
                    out positionCcf, out velocityCcf);
                break;
            case BubbleFrame.Ccf:
                positionCcf = PositionBub;
                velocityCcf = VelocityBub;
                break;
            default:
                throw new ArgumentOutOfRangeException($"Unknown {nameof(BubbleFrame)} {BubFrame}");
        }
    }
}

/// <summary>
/// Previous step states are kept for interpolation.
/// </summary>
public struct KinematicStates
{
    // PHY
    public required double3 PositionPhys;
    public required doubleQuat Body2Phys;
    public required double3 VelocityPhys;
    public required double3 AngularVelocityPhys;

    private const double MAX_LINEAR_SPEED = 299_792_458; // C
    private const double MAX_ANGULAR_SPEED = 300_000; // Hit that magnetar baby
    /// <summary>
    /// 300000 degrees per second × π/180 ≈ 5235.99 rad/s. Only this radian value is used by
    /// ClampVelocities.
    /// </summary>
    private const double MAX_ANGULAR_SPEED_RAD = 5235.987755982988; // MAX_ANGULAR_SPEED in degrees, as radians

    /// <summary>
    /// Squared linear plus squared angular speed, with no mass or inertia weighting, narrowed to
    /// float.
    /// </summary>
    public readonly float SleepEnergy => (float)(VelocityPhys.LengthSquared() + AngularVelocityPhys.LengthSquared());

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static KinematicStates FromBepu(in BodyReference bodyRef)
    {
        // Bepu's single-precision pose and velocity are read through refs and widened to doubles.
        ref var pose = ref bodyRef.Pose;
        ref var velocity = ref bodyRef.Velocity;

        return new KinematicStates
        {
            PositionPhys = Double3Ex.FromBepu(pose.Position),
            Body2Phys = DoubleQuatEx.FromBepu(pose.Orientation),
            VelocityPhys = Double3Ex.FromBepu(velocity.Linear),
            AngularVelocityPhys = Double3Ex.FromBepu(velocity.Angular),
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateFromBepu(in BodyReference bodyRef)
    {
        KinematicStates newStates = FromBepu(bodyRef);
        // The NaN check runs before assignment, so when it throws, the previous states are left in
        // place.
        if (newStates.IsNaN())
        {
            throw new Exception($"Encountered NaN kinematic states from Bepu");
        }

        this = newStates;
        // Clamping runs after the new states are taken, so values read back from Bepu never exceed
        // the limits.
        ClampVelocities();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void CopyToBepu(ref BodyReference bodyRef)
    {
        // Only pose and velocity are written; mass and inertia go through
        // VehicleProperties.CopyToBepu.
        ref var pose = ref bodyRef.Pose;
        ref var velocity = ref bodyRef.Velocity;

        pose.Position = PositionPhys.ToBepu();
        pose.Orientation = Body2Phys.ToBepu();
        velocity.Linear = VelocityPhys.ToBepu();
        velocity.Angular = AngularVelocityPhys.ToBepu();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsAtOrigin() =>
        PositionPhys.IsExactlyZero()
        && VelocityPhys.IsExactlyZero();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsNaN() =>
        PositionPhys.IsNaN()
        || Body2Phys.IsNaN()
        || VelocityPhys.IsNaN()
        || AngularVelocityPhys.IsNaN();

    /// <summary>
    /// Computes an action sphere based on the current kinematics.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly ActionSphere ComputeActionSpherePhys(double dt)
    {
        // The sphere is centred on the body, with the current linear speed as its radius rate and
        // the given dt stored alongside.
        return new ActionSphere
        {
            Position = PositionPhys,
            RadiusRate = VelocityPhys.Length(),
            RadiusDt = dt
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClampVelocities()
    {
        var velMag = VelocityPhys.Length();
        var angVelMag = AngularVelocityPhys.Length();

        // Scaling by limit/magnitude keeps the direction and sets the length to the limit. For
        // example, 6e8 m/s is scaled by about 0.4997 down to 299792458.
        if (velMag > MAX_LINEAR_SPEED)
        {
            VelocityPhys *= MAX_LINEAR_SPEED / velMag;
        }

        if (angVelMag > MAX_ANGULAR_SPEED_RAD)
        {
            AngularVelocityPhys *= MAX_ANGULAR_SPEED_RAD / angVelMag;
        }
    }
}

/// <summary>
/// Holds one drag-area value per body axis for each sign of that axis: Positive for faces met when
/// moving along +axis, Negative for −axis.
/// </summary>
public struct BoundingBoxCdA
{
    public float3 Positive;
    public float3 Negative;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly double ComputeCdA(double3 velocityDirBody)
    {
        // The direction is split by sign per axis. For example, (-0.6, 0.8, 0) gives positive (0,
        // 0.8, 0) and negative (0.6, 0, 0), so the result is 0.8·Positive.Y + 0.6·Negative.X.
        var directionBodyPositive = double3.Max(velocityDirBody, double3.Zero);
        var directionBodyNegative = double3.Max(-velocityDirBody, double3.Zero);
        return double3.Dot(directionBodyPositive, this.Positive.Unpack())
               + double3.Dot(directionBodyNegative, this.Negative.Unpack());
    }
}

public partial struct VehicleProperties
{
    public required Situation Situation;

    /// <summary>
    /// The amount of time that the vehicle has been motionless.</br>
    /// Used in conjunction with some amount of acceleration to keep things stationary when restoring from unloading.
    /// </summary>
    public required float MotionlessTime;

    /// <summary>
    /// Distance from the shipToParent anchor to the moving parent (e.g. a terrain heightfield). </br>
    /// Used to distinguish takeoff vs. landing firmness during ground contact.
    /// </summary>
    public required float Draft;

    public required OffsetMassProperties InertMassPropsAsmb;

    /// <summary>
    /// Circumscribing sphere radius in the body's inertial spin axes.
    /// </summary>
    public float BoundingSphereRadiusBody;

    /// <summary>
    /// Position of the vehicle geometric center in assembly space.</br>
    /// In BodyAssmb this would be the inverse of AssemblyCenter.
    /// </summary>
    public float3 GeometricCenterAsmb;

    /// <summary>
    /// An axis-aligned bounding box for this vehicle in assembly space.
    /// </summary>
    public Box BoundingBoxAsmb;

    /// <summary>
    /// Total mass-properties of the assembly, including inert parts and variable mass sources.
    /// </summary>
    public OffsetMassProperties TotalMassPropsAsmb;
    /// <summary>
    /// Inverse mass properties are kept alongside the forward ones; CopyToBepu and TotalMassInv
    /// read from here, and ScaleMassProperties updates both together.
    /// </summary>
    public OffsetMassProperties TotalMassPropsInvAsmb;

    /// <summary>
    /// <see cref="PrincipalAxes"/> of the total mass-properties.</br>
    /// Null at spawn before assembly.Fasten() runs.
    /// </summary>
    public PrincipalAxes? PrincipalAxes;

    /// <summary>
    /// How much propellant is in the vehicle.
    /// </summary>
    public float TotalPropellantMass;

    /// <summary>
    /// The CdA values along with the desired dimensions of the approximated bounding box in assembly space.
    /// </summary>
    public BoundingBoxCdA AerodynamicCdABody;

    /// <summary>
    /// The total outer surface area of the vehicle in square meters.
    /// </summary>
    public float TotalSurfaceArea;

    /// <summary>
    /// The total enclosed volume of the vehicle in cubic meters.
    /// </summary>
    public float TotalVolume;

    public readonly float ComputeBoundingSphereRadiusAsmb()
    {
        // The length of the half-extents is the box's half-diagonal; half-extents (1, 2, 2) give
        // 3. An empty box falls back to a radius of 1.
        var result = new float3(BoundingBoxAsmb.HalfWidth, BoundingBoxAsmb.HalfHeight, BoundingBoxAsmb.HalfLength)
            .Length();
        if (result.IsExactlyZero())
        {
            result = 1;
        }

        return result;
    }

    /// <summary>
    /// Adding the centre-of-mass-to-geometric-centre distance makes a sphere centred on the centre
    /// of mass still enclose the box.
    /// </summary>
    public readonly float ComputeBoundingSphereRadiusBody()
        => ComputeBoundingSphereRadiusAsmb() + MassToGeometryAsmb.Length();

    public readonly float3 CenterOfMassAsmb => TotalMassPropsAsmb.Offset;

    public readonly float3 MassToGeometryAsmb => GeometricCenterAsmb - CenterOfMassAsmb;

    public readonly float TotalMass => TotalMassPropsAsmb.Props.Mass;

    /// <summary>
    /// The value is read from the stored inverse properties, not computed as 1/TotalMass.
    /// </summary>
    public readonly float TotalMassInv => TotalMassPropsInvAsmb.Props.Mass;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void CopyToBepu(ref BodyReference bodyRef)
    {
        ref var localInertia = ref bodyRef.LocalInertia;

        // Bepu receives the inverse mass and inverse inertia from the inverse properties, so these
        // must be kept in step with TotalMassPropsAsmb before this call.
        localInertia.InverseMass = TotalMassInv;
        localInertia.InverseInertiaTensor = this.TotalMassPropsInvAsmb.Props.Inertia;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetOnRails(bool isOnRails)
    {
        // Situation is rewritten only on a change. MotionlessTime is reset on every off-rails
        // request, even when the vehicle was already off rails.
        var old = Situation.IsOnRails();
        if (isOnRails != old)
        {
            Situation = Situation.WithOnRails(isOnRails);
        }

        if (!isOnRails)
        {
            MotionlessTime = 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSurfaceContact(SurfaceContact surfaceContact)
    {
        var old = Situation.GetSurfaceContact();
        if (old != surfaceContact)
        {
            Situation = Situation.WithSurfaceContact(surfaceContact);
            // Draft is cleared only when contact begins, going from None to some contact, not when
            // contact ends.
            if (old == SurfaceContact.None) Draft = 0.0f;
        }
    }


    public void ScaleMassProperties(float scale)
    {
        TotalMassPropsAsmb.Props = TotalMassPropsAsmb.Props.Scale(scale);
        // Forward and inverse scale oppositely; a scale of 2 doubles mass and inertia and halves
        // their inverses.
        TotalMassPropsInvAsmb.Props = TotalMassPropsInvAsmb.Props.Scale(1 / scale);
    }

    public void RecomputeAerodynamicProperties()
    {
        System.Numerics.Vector3 min;
        System.Numerics.Vector3 max;
        // An identity orientation gives the box's axis-aligned extents.
        BoundingBoxAsmb.ComputeBounds(System.Numerics.Quaternion.Identity, out min, out max);
        var size = new double3(max.X - min.X, max.Y - min.Y, max.Z - min.Z);
        // cd.X is the ellipse inscribed in the Y-Z face (π/4·Y·Z); cd.Y and cd.Z are plain
        // rectangle areas.
        var cd = new double3(Math.PI / 4.0 * size.Y * size.Z, size.X * size.Z, size.X * size.Y); // Modified cross-sectional area for Cd computation.
        // The X axis uses rear 0.3 for Positive and front 1.0 for Negative, while Y and Z use 1.2
        // for both signs.
        var rearCdAmod = 0.3;
        var frontCdAmod = 1.0;
        var sideCdAmod = 1.2;
        AerodynamicCdABody = new BoundingBoxCdA
        {
            Positive = (new double3(rearCdAmod, sideCdAmod, sideCdAmod) * cd).Pack(),
            Negative = (new double3(frontCdAmod, sideCdAmod, sideCdAmod) * cd).Pack()
        };
        // Worked case, size (10, 2, 2): cd = (π, 20, 20), Positive ≈ (0.94, 24, 24), Negative ≈
        // (3.14, 24, 24), and surface area ≈ 2·43.14 ≈ 86.3.
        TotalSurfaceArea = (float)(2.0 * (cd.X + cd.Y + cd.Z));
        // Volume is that of an elliptic cylinder along X; with the size above, π·10 ≈ 31.4.
        TotalVolume = (float)(cd.X * size.X);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ConsumePropellantFromActiveNozzles(
        double intraStepTime,
        double dt,
        ReadOnlySpan<ISubstanceStore> stores,
        Span<MoleState> moles,
        ReadOnlySpan<ActiveNozzle> nozzles)
    {
        // With no nozzles the method returns before the mass recompute, so mass properties stay as
        // they were.
        if (nozzles.Length <= 0)
        {
            return;
        }

        foreach (var entry in nozzles)
        {
            // Nozzles with zero or negative thrust at this moment consume nothing.
            var thrustMod = entry.ComputeThrustMod(intraStepTime, dt);
            if (thrustMod <= 0)
            {
                continue;
            }

            // Mass drawn is thrustMod × dt × flow rate; thrustMod 0.5, dt 0.1 and rate 20 draw 1.
            entry.Core
                .ConsumePropellant(moles, (float)(thrustMod * dt * entry.PropellantMassFlowRate));
        }

        // The recompute runs once after all nozzles, even if every nozzle was skipped.
        RecomputeMassProperties(stores, moles);
    }
}

public static class VehiclePropertiesEx
{
    /// <summary>
    /// The tolerance is relative to the larger magnitude: 100 and 100.00005 differ by 5e-5 ≤ 1e-4,
    /// so they count as equal. Two zeros also count as equal.
    /// </summary>
    private const double SYMMETRIC_INERTIA_TOLERANCE = 1e-6;

    /// <summary>
    /// Check if two inertia values are roughly equal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsInertiaNearlyEqual(double a, double b)
        => Math.Abs(a - b) <= SYMMETRIC_INERTIA_TOLERANCE * Math.Max(Math.Abs(a), Math.Abs(b));

    /// <summary>
    /// Computes the Principal-Axes-Frame (PAF) of the given additive inertia tensor, expressed about the body
    /// centre of mass. This assumes that both the inertia tensor and the eigenvalues are defined w.r.t. the
    /// principal-axes-frame.
    /// </summary>
    /// <param name="inertiaBody">Symmetric inertia tensor expressed in the body frame.</param>
    /// <returns><see cref="PrincipalAxes"/> with PAF origin at the centre-of-mass.</returns>
    public static PrincipalAxes SolvePrincipalAxes(in Symmetric3x3 inertiaBody)
    {
        // Each thread creates its 3×3 matrix once and reuses it; every entry is overwritten below,
        // so nothing carries over between calls.
        if (!_pafSolver.IsValueCreated)
        {
            _pafSolver.Value = Matrix<double>.Build.Dense(3, 3);
        }
        var m = _pafSolver.Value!;
        m[0, 0] = inertiaBody.XX;
        m[0, 1] = inertiaBody.YX; m[1, 0] = inertiaBody.YX;
        m[0, 2] = inertiaBody.ZX; m[2, 0] = inertiaBody.ZX;
        m[1, 1] = inertiaBody.YY;
        m[1, 2] = inertiaBody.ZY; m[2, 1] = inertiaBody.ZY;
        m[2, 2] = inertiaBody.ZZ;
        // The symmetric decomposition gives real eigenvalues, with each eigenvector stored as a
        // column of EigenVectors.
        var evd = m.Evd(Symmetricity.Symmetric);

        var lambdaX = evd.EigenValues[0].Real;
        var lambdaY = evd.EigenValues[1].Real;
        var lambdaZ = evd.EigenValues[2].Real;

        // Each column is normalised into a unit axis paired with the eigenvalue of the same index.
        var ex = new double3(evd.EigenVectors[0, 0], evd.EigenVectors[1, 0], evd.EigenVectors[2, 0]).Normalized();
        var ey = new double3(evd.EigenVectors[0, 1], evd.EigenVectors[1, 1], evd.EigenVectors[2, 1]).Normalized();
        var ez = new double3(evd.EigenVectors[0, 2], evd.EigenVectors[1, 2], evd.EigenVectors[2, 2]).Normalized();

        var isXYEqual = IsInertiaNearlyEqual(lambdaX, lambdaY);
        var isYZEqual = IsInertiaNearlyEqual(lambdaY, lambdaZ);
        var isZXEqual = IsInertiaNearlyEqual(lambdaZ, lambdaX);
        var isXYLt    = lambdaX < lambdaY;
        var isYZLt    = lambdaY < lambdaZ;
        var isZXLt    = lambdaZ < lambdaX;

        double paX, paY, paZ;
        double3 paxX, paxY, paxZ;
        InertiaType inertiaType;

        // All three moments match, so the solver's order is kept as is.
        if (isXYEqual && isYZEqual && isZXEqual)
        {
            paX = lambdaX; paY = lambdaY; paZ = lambdaZ;
            paxX = ex; paxY = ey; paxZ = ez;
            inertiaType = InertiaType.Isoinertial;
        }
        else if (isXYEqual || isYZEqual || isZXEqual)
        {
            inertiaType = InertiaType.Axisymmetric;
            // The equal pair is moved into paX and paY, and the distinct moment always lands in
            // paZ with its axis.
            if (isXYEqual)
            {
                paX = lambdaX; paY = lambdaY; paZ = lambdaZ;
                paxX = ex; paxY = ey; paxZ = ez;
            }
            else if (isYZEqual)
            {
                paX = lambdaY; paY = lambdaZ; paZ = lambdaX;
                paxX = ey; paxY = ez; paxZ = ex;
            }
            else
            {
                paX = lambdaZ; paY = lambdaX; paZ = lambdaY;
                paxX = ez; paxY = ex; paxZ = ey;
            }
        }
        else
        {
            inertiaType = InertiaType.Asymmetric;
            // The three comparisons select the ordering that leaves paX < paY < paZ. For example,
            // moments (3, 1, 2) hit (false, true, true) and become paX = 1, paY = 2, paZ = 3.
            switch ((isXYLt, isYZLt, isZXLt))
            {
                case (true,  true,  false): paX = lambdaX; paY = lambdaY; paZ = lambdaZ; paxX = ex; paxY = ey; paxZ = ez; break;
                case (true,  false, false): paX = lambdaX; paY = lambdaZ; paZ = lambdaY; paxX = ex; paxY = ez; paxZ = ey; break;
                case (false, true,  false): paX = lambdaY; paY = lambdaX; paZ = lambdaZ; paxX = ey; paxY = ex; paxZ = ez; break;
                case (false, true,  true ): paX = lambdaY; paY = lambdaZ; paZ = lambdaX; paxX = ey; paxY = ez; paxZ = ex; break;
                case (true,  false, true ): paX = lambdaZ; paY = lambdaX; paZ = lambdaY; paxX = ez; paxY = ex; paxZ = ey; break;
                case (false, false, true ): paX = lambdaZ; paY = lambdaY; paZ = lambdaX; paxX = ez; paxY = ey; paxZ = ex; break;
                // Comparisons that are all true would form a cycle and cannot occur.
                default: throw new Exception("Impossible PAF axis ordering");
            }
        }

        // For a right-handed set, Z × X equals Y, so the dot is positive. Flipping X restores
        // right-handedness otherwise, including when the dot is NaN.
        var orthoDet = double3.Dot(double3.Cross(paxZ, paxX), paxY);
        if (!(orthoDet >= 0.0))
        {
            paxX = -paxX;
        }

        // The axes fill the rotation's first three rows in Z, X, Y order, so the distinct or
        // largest moment's axis comes first.
        var orient2Paf = doubleQuat.CreateFromRotationMatrix(new double4x4(
            paxZ.X, paxZ.Y, paxZ.Z, 0.0,
            paxX.X, paxX.Y, paxX.Z, 0.0,
            paxY.X, paxY.Y, paxY.Z, 0.0,
            0.0, 0.0, 0.0, 1.0)).Normalized();

        // InertiaPaf uses the same Z, X, Y order as the rotation rows; moments 1 < 2 < 3 come out
        // as (3, 1, 2).
        return new PrincipalAxes
        {
            Paf2Body = orient2Paf,
            InertiaPaf = new double3(paZ, paX, paY),
            InertiaType = inertiaType,
        };
    }

    /// <summary>
    /// ThreadLocal gives each thread its own scratch matrix, so concurrent calls never write into
    /// the same one.
    /// </summary>
    private static readonly ThreadLocal<Matrix<double>> _pafSolver = new();
}
