using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Time-averaged belt trapped-particle rate and field modifiers for one orbit.
/// </summary>
/// <param name="BeltDoseRate">Time-averaged trapped-particle dose rate.</param>
/// <param name="FieldShielding">Time-averaged geomagnetic-shielding factor in [0, 1], 1 = no field.</param>
/// <param name="CosmicFraction">Time-averaged fraction of the galactic background, in [0, 1].</param>
public readonly record struct OrbitDoseAverage(
    BeltDoseRate BeltDoseRate,
    double FieldShielding,
    double CosmicFraction) {

    /// <summary>
    /// Dose rates from the given star and cosmic rates, scaled by the averaged field modifiers.
    /// </summary>
    public DoseRates ComputeDoseRates(SievertsPerSecond starDoseRate, SievertsPerSecond cosmicDoseRate)
        => new(starDoseRate * FieldShielding, cosmicDoseRate * CosmicFraction, BeltDoseRate, FieldShielding);

    /// <summary>
    /// Composes this average with the local field of a host body.
    /// </summary>
    /// <param name="hostBeltDoseRate">Trapped-particle dose rate in the host field.</param>
    /// <param name="hostFieldShielding">The host field's shielding factor.</param>
    public OrbitDoseAverage InHostField(BeltDoseRate hostBeltDoseRate, double hostFieldShielding) {
        // The host belt is attenuated by this average's own shielding, the shieldings multiply,
        // and the cosmic fraction scales with the square root of the host shielding. With
        // FieldShielding 0.5 and host shielding 0.25, the host belt counts at half, shielding
        // becomes 0.125 and the cosmic fraction is multiplied by 0.5.
        return new(
            BeltDoseRate       + hostBeltDoseRate * FieldShielding,
            FieldShielding     * hostFieldShielding,
            CosmicFraction     * Math.Sqrt(hostFieldShielding));
    }
}
