namespace DORDEREN;

/// <summary>
/// An angle in degrees.
/// </summary>
public readonly struct Degrees(double value)
{
    private readonly double _value = value;

    public double Value() => _value;

    public Radians ToRadians => new(MathEx.Radians(_value));
}
