/*
 * Holds the knobs the chute-cloth step reads: attractor spring-damper, pressure, aero and drag
 * rates, step budgets, and Bepu-prefixed values. ChuteClothState.Reset assigns Default, not
 * Current, so a reset state does not pick up edits to Current.
 */
using System;

namespace DORDEREN;

/// <summary>
/// Tuning knobs for the chute-cloth simulation.
/// </summary>
public struct ChuteClothTuning
{
    /// <summary>
    /// Attractor spring stiffness, scaled by 1 − PhysicsWeight in the force pass.
    /// </summary>
    public float AttractorGain;
    public float AttractorDamping;
    public float PressureGain;
    /// <summary>
    /// Floor under PressureGain·Q/5000; with defaults, pressure exceeds 70 only above Q ≈ 1167 Pa.
    /// </summary>
    public float MinInflatedAccel;
    public float AeroGain;
    /// <summary>
    /// Turned into exp(−rate·dt); at dt 0.02 s that gives about 0.990.
    /// </summary>
    public float DampingRate;
    public float AirDragRate;
    /// <summary>
    /// Air drag reaches full strength at this Q; below it, AirDragRate scales by Q/120.
    /// </summary>
    public float ReferenceQForDrag;
    public float SubstepDisplacementFraction;
    /// <summary>
    /// Multiplies line length plus diameter to set MaxPinDistance at reset.
    /// </summary>
    public float PinDistanceFactor;
    public float MinAttractorFillScale;
    public float GroundShrugAccel;
    public float NeighborCanopyProxyScale;
    public float BepuStructuralHz;
    public float BepuShearHz;
    public float BepuBendHz;
    public float BepuDampingRatio;
    public float BepuNodeRadius;
    public float BepuLineNodeRadius;
    public float BepuVelocityIterations;
    public bool BepuSelfCollision;
    public float BepuContactFriction;

    /// <summary>Default tuning values.</summary>
    public static ChuteClothTuning Default => new()
    {
        AttractorGain = 200f,
        AttractorDamping = 2f * MathF.Sqrt(40f),
        PressureGain = 300f,
        MinInflatedAccel = 70f,
        AeroGain = 0.06f,
        DampingRate = 0.5f,
        AirDragRate = 0.5f,
        ReferenceQForDrag = 120f,
        SubstepDisplacementFraction = 0.05f,
        PinDistanceFactor = 1.5f,
        MinAttractorFillScale = 0.15f,
        GroundShrugAccel = 4f,
        NeighborCanopyProxyScale = 1.1f,
        BepuStructuralHz = 2f,
        BepuShearHz = 1f,
        BepuBendHz = 4f,
        BepuDampingRatio = 40f,
        BepuNodeRadius = 0.03f,
        BepuLineNodeRadius = 0.005f,
        BepuVelocityIterations = 4f,
        BepuSelfCollision = true,
        BepuContactFriction = 0.4f,
    };

    /// <summary>Current tuning values, initialized from <see cref="Default"/>.</summary>
    public static ChuteClothTuning Current = Default;
}
