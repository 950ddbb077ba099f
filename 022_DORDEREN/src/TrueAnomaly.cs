namespace DORDEREN;

/// <summary>
/// The angle ν in the orbital plane from periapsis to the orbiter, seen from the focus, in
/// radians. It passes to and from double freely, so angle arithmetic reads as plain numbers.
/// </summary>
public readonly struct TrueAnomaly(double radians)
{
    private readonly double _radians = radians;

    public static readonly TrueAnomaly Zero = new(0.0);
    public static readonly TrueAnomaly Pi = new(double.Pi);
    public static readonly TrueAnomaly NaN = new(double.NaN);

    public double Value() => _radians;

    public bool IsNaN() => double.IsNaN(_radians);
    public bool IsNotNaN() => !double.IsNaN(_radians);
    public bool IsNotZero() => _radians != 0.0;
    public bool IsNotNegativePi() => _radians != -double.Pi;

    public static implicit operator double(TrueAnomaly ta) => ta._radians;
    public static implicit operator TrueAnomaly(double radians) => new(radians);
}
