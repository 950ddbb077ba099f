namespace DORDEREN;

/// <summary>
/// An angle in radians.
/// </summary>
public readonly struct Radians(double value)
{
    private readonly double _value = value;

    public double Value() => _value;

    public static implicit operator double(Radians radians) => radians._value;
}
