using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Locomotion-side instruction to the body. Velocities are given in the body-physics frame.
/// </summary>
public struct LocomotionCommand
{
    /// <summary>
    /// Defaults to false, so a default command is inactive.
    /// </summary>
    public bool Active;

    /// <summary>Target linear velocity in body-physics.</summary>
    public float3 TargetVelocityPhys;

    /// <summary>Unit vertical that the kitten aligns its body feet toward.</summary>
    public float3 UpDirPhys;

    /// <summary>Direction the body's upright basis points at.</summary>
    public float3 UprightDirPhys;

    /// <summary>Facing direction the body's forward basis points at.</summary>
    public float3 FacingDirPhys;

    /// <summary>Camera forward captured at command build.</summary>
    public float3 CameraForwardPhys;

    /// <summary>Camera up captured alongside <see cref="CameraForwardPhys"/>.</summary>
    public float3 CameraUpPhys;

    /// <summary>
    /// A scalar magnitude; this struct gives it no direction.
    /// </summary>
    public float JumpImpulse;

    /// <summary>
    /// The two ladder fields below are in the host body frame, unlike the physics-frame vectors
    /// above.
    /// </summary>
    public bool LadderActive;

    /// <summary>Ladder anchor in the host body frame.</summary>
    public float3 LadderAnchorPositionHostBody;

    /// <summary>Ladder anchor rotation from kitten local into host body-fixed.</summary>
    public floatQuat LadderKitten2HostBody;
}
