/*
 * Holds a trapped-particle dose rate as separate proton and electron parts. Addition, scaling and
 * division act on each part on its own, so the split survives arithmetic, and Total sums the two
 * parts.
 */
namespace DORDEREN;

/// <summary>Trapped-particle dose rate split into its proton and electron parts.</summary>
public readonly record struct BeltDoseRate(SievertsPerSecond Protons, SievertsPerSecond Electrons) {
    public SievertsPerSecond Total => Protons + Electrons;

    public static BeltDoseRate operator +(BeltDoseRate a, BeltDoseRate b)
        => new(a.Protons + b.Protons, a.Electrons + b.Electrons);

    public static BeltDoseRate operator *(BeltDoseRate rate, double scale)
        => new(rate.Protons * scale, rate.Electrons * scale);

    public static BeltDoseRate operator /(BeltDoseRate rate, double divisor)
        => new(rate.Protons / divisor, rate.Electrons / divisor);
}
