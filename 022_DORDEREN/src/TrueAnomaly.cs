namespace DORDEREN;

/// <summary>
/// The angle ν in the orbital plane from periapsis to the orbiter, seen from the focus, in
/// radians. A double turns into one implicitly; the way back is explicit (or Value()). Two NaN
/// anomalies compare equal, so comparing with NaN tests for "no anomaly".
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

    public static explicit operator double(TrueAnomaly ta) => ta._radians;
    public static implicit operator TrueAnomaly(double radians) => new(radians);

    public static TrueAnomaly operator -(TrueAnomaly ta) => new(-ta._radians);
    public static TrueAnomaly operator +(TrueAnomaly ta, double radians) => new(ta._radians + radians);
    public static TrueAnomaly operator %(TrueAnomaly ta, double radians) => new(ta._radians % radians);

    public static bool operator >(TrueAnomaly ta, double radians) => ta._radians > radians;
    public static bool operator <(TrueAnomaly ta, double radians) => ta._radians < radians;

    public static bool operator ==(TrueAnomaly a, TrueAnomaly b) => a._radians.Equals(b._radians);
    public static bool operator !=(TrueAnomaly a, TrueAnomaly b) => !a._radians.Equals(b._radians);

    public override bool Equals(object? obj) => obj is TrueAnomaly other && this == other;
    public override int GetHashCode() => _radians.GetHashCode();
}
