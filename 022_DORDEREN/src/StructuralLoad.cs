namespace DORDEREN;

// Per-frame structural-load readout: peak G-load and dynamic pressure
// against their ceilings. Fractions are zero when a ceiling is zero.
public struct StructuralLoad
{
    public double PeakGLoad;
    public double MaxGLoad;
    public double PeakDynamicPressure;
    public double MaxDynamicPressure;
    public bool IsPressureHydrodynamic;

    /// <summary>G-load fraction in [0, inf) (overload-able).</summary>
    public double GLoadFraction => MaxGLoad > 0.0 ? PeakGLoad / MaxGLoad : 0.0;
    /// <summary>
    /// As with the G fraction, this goes past 1 on overload, and a zero ceiling yields 0 rather
    /// than infinity.
    /// </summary>
    public double DynamicPressureFraction => MaxDynamicPressure > 0.0 ? PeakDynamicPressure / MaxDynamicPressure : 0.0;
}
