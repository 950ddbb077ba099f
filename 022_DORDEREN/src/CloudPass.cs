using System;

namespace DORDEREN;

/// <summary>
/// One CME shock traversing a planet: a sheath after the shock, then a magnetic cloud whose
/// field turns southward and/or northward until the cloud has passed.
/// </summary>
public readonly record struct CloudPass(double ShockSeconds, double SpeedKilometersPerSecond, double SheathField,
    double CloudStartSeconds, double CloudEndSeconds, double CloudField, CloudType Type)
{
    /// <summary>Southward (negative) or northward (positive) field at the given time.</summary>
    public double GetNorthwardField(double seconds)
    {
        // The window runs from the shock up to, but not including, the cloud end, and the field is
        // 0 outside it. If the start equals the end, no time reaches the ramp, so it never divides
        // by zero.
        if (seconds < ShockSeconds || seconds >= CloudEndSeconds) return 0;
        if (seconds < CloudStartSeconds) return SheathField;

        // The ramp runs from 0 to π across the cloud. At the cloud's midpoint it is π/2.
        var ramp = Math.PI * (seconds - CloudStartSeconds) / (CloudEndSeconds - CloudStartSeconds);

        // Cos changes sign at the midpoint. Sin keeps one sign and peaks at the midpoint.
        return Type switch
        {
            CloudType.SouthThenNorth => -CloudField * Math.Cos(ramp),
            CloudType.NorthThenSouth => CloudField * Math.Cos(ramp),
            CloudType.South => -CloudField * Math.Sin(ramp),
            _ => CloudField * Math.Sin(ramp)
        };
    }
}
