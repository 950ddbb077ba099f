namespace DORDEREN;

/// <summary>
/// A distance from a body's centre, in meters. It reads as a plain double in comparisons.
/// </summary>
public readonly struct Radius(double meters)
{
    private readonly double _meters = meters;

    public double Value() => _meters;

    public static implicit operator double(Radius r) => r._meters;
}
