namespace DORDEREN;

/// <summary>How the storm changes a planet's magnetic field model. Scales all default to 1 when quiet.</summary>
public readonly record struct StormEffects(double StandoffScale, double CutoffShift, double OuterBeltScale)
{
    /// <summary>
    /// Both scales are 1, but the cutoff shift is 0.
    /// </summary>
    public static StormEffects Quiet => new(1, 0, 1);
}
