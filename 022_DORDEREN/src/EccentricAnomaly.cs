namespace DORDEREN;

/// <summary>
/// The eccentric anomaly E of a closed orbit in radians; on open orbits the same slot holds the
/// hyperbolic anomaly H or, on a parabola, tan(ν/2).
/// </summary>
public readonly struct EccentricAnomaly(double value)
{
    private readonly double _value = value;

    public static readonly EccentricAnomaly NaN = new(double.NaN);

    public double Value() => _value;
}
