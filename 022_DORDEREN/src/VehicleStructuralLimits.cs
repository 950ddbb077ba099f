namespace DORDEREN;

// Shared vehicle step-limit constants and pure helpers.
public static class VehicleStructuralLimits
{
    // Structural G limit for vehicles at or below the reference radius.
    public const double MaxGLoad = 50.0;

    // Bounding-sphere radius (m) at or below which the structural limit holds at
    // MaxGLoad. Above it the limit scales by ReferenceRadius / radius, so larger
    // vehicles hold lower G.
    public const double ReferenceRadius = 5.0;

    // Floor on the scaled structural limit.
    public const double MinGLoad = 5.0;

    public const double StructuralResponseSpeed = 200.0;

    // Maximum dynamic pressure (Pa) a vehicle will tolerate.
    public const double MaxDynamicPressure = 200000.0;

    /// <summary>
    /// Radius-scaled G limit. Above the reference radius the limit scales by
    /// reference / radius (a vehicle with a radius of 10 m holds 25 G
    /// vs the reference 50 G), floored at 5 G.
    /// </summary>
    public static double EffectiveMaxGLoad(double boundingSphereRadius) =>
        System.Math.Max(MinGLoad, MaxGLoad * System.Math.Min(1.0, ReferenceRadius / System.Math.Max(boundingSphereRadius, 1e-3)));

    /// <summary>
    /// Load factor (G) from the body acceleration magnitude. Zero when
    /// ladder-follow owns the body.
    /// </summary>
    public static double ComputeLoadFactor(bool ladderFollowOwnsBody, double accelerationBodyMagnitude) =>
        ladderFollowOwnsBody ? 0.0 : accelerationBodyMagnitude / Constants.STANDARD_GRAVITY;
}
