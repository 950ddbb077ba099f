/*
 * Per-tick locomotion data for a kitten: LocomotionFacts gathers sampled speed, contact, time,
 * gravity, support and alignment values, LocomotionMode names the movement states, and
 * LocomotionState carries the current mode across ticks with its start time, jump flags, contact
 * timers, and ladder and swim bookkeeping. Alignment, gravity and support fields appear in both
 * facts and state.
 */
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.Constraints;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Truth source consulted by physics, sequence, and locomotion this tick.
/// </summary>
public struct LocomotionFacts
{
    public float SpeedPhys;
    public float TangentialSpeedPhys;
    public bool RcsEnabled;
    public bool TerrainContact;
    /// <summary>
    /// Time is a double while DeltaTime is a float, so absolute times keep more precision than step
    /// lengths.
    /// </summary>
    public double Time;
    public float DeltaTime;
    public float3 UpDirPhys;
    public float3 GroundNormalPhys;
    public float UprightAlignment;
    public float FaceDownAlignment;
    public float GravityMagnitude;
    public float SupportRatio;
    public floatQuat Cce2Phys;
}

/// <summary>
/// Locomotion states.
/// </summary>
public enum LocomotionMode : byte
{
    Mmu,
    Grounded,
    Airborne,
    Tumbling,
    Rightening,
    Ladder,
    Swimming
}

/// <summary>
/// Locomotion mode state.
/// </summary>
public struct LocomotionState
{
    public LocomotionMode Mode;
    /// <summary>
    /// Times here are doubles, like LocomotionFacts.Time rather than DeltaTime.
    /// </summary>
    public double ModeStartTime;
    public float3 FacingDirPhys;
    public float GroundSpeed;
    public bool JumpConsumed;
    public bool JumpFired;
    public double LastContactTrueTime;
    public double SettleConditionStartTime;
    public double LiftoffTime;
    public bool ContactClearedSinceLiftoff;
    public bool MmuAttitudeApplied;
    public float3 UprightDirPhys;
    public float UprightAlignment;
    public float FaceDownAlignment;
    public float GravityMagnitude;
    public float SupportRatio;
    public double JumpFiredTime;

    /// <summary>
    /// The ladder host is identified by the same vehicle hash and part instance id pair that
    /// LadderAnchorId uses.
    /// </summary>
    public KeyHash LadderHostVehicleHash;
    public uint LadderHostPartInstanceId;
    public float LadderRailT;
    public bool GrabConsumed;
    public bool LadderParked;
    public double LadderQuiescentStartTime;

    /// <summary>
    /// Anchor output pose in the host body frame, paired with its own validity flag.
    /// </summary>
    public float3 LadderAnchorOutputPosHostBody;
    public floatQuat LadderAnchorOutputKitten2HostBody;
    public bool LadderAnchorOutputValid;

    /// <summary>
    /// Blend start pose in the host body frame, with the blend's start time and active flag.
    /// </summary>
    public float3 LadderBlendFromPosHostBody;
    public floatQuat LadderBlendFromKitten2HostBody;
    public double LadderBlendStartTime;
    public bool LadderBlendActive;

    /// <summary>
    /// Swim parking mirrors the ladder's parked flag and quiescent start time.
    /// </summary>
    public bool SwimParked;
    public double SwimQuiescentStartTime;
}
