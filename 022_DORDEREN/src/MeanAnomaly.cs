namespace DORDEREN;

/// <summary>
/// The mean anomaly M in radians: the time since periapsis times the mean motion.
/// </summary>
public readonly struct MeanAnomaly(double value)
{
    private readonly double _value = value;

    public double Value() => _value;

    public bool IsNaN => double.IsNaN(_value);
}
