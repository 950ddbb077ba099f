/*
 * Keeps radiation dose (Sieverts) and dose rate (SievertsPerSecond) as separate wrappers around a
 * double. Sums and differences stay within one type, and scaling by a plain double keeps the type.
 * Dividing two values of the same type yields a bare double ratio. Differentiate and Integrate
 * convert between the two types by dividing or multiplying by a time in seconds.
 */
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// The attribute targets the primary constructor and asks the JIT to inline it.
/// </summary>
[method: MethodImpl(MethodImplOptions.AggressiveInlining)]
public readonly struct Sieverts(double value) : IEquatable<Sieverts>
{
    private readonly double _value = value;

    public static Sieverts Zero => new(0.0);
    public static Sieverts NaN => new(double.NaN);

    public static Sieverts operator -(Sieverts a) => new(-a._value);
    public static Sieverts operator *(Sieverts a, double b) => new(a._value * b);
    public static Sieverts operator /(Sieverts a, double b) => new(a._value / b);
    public static Sieverts operator +(Sieverts a, Sieverts b) => new(a._value + b._value);
    public static Sieverts operator -(Sieverts a, Sieverts b) => new(a._value - b._value);
    /// <summary>
    /// Dose over dose cancels the unit, so this returns a bare double, for example a fraction of
    /// some limit.
    /// </summary>
    public static double operator /(Sieverts a, Sieverts b) => a._value / b._value;
    public static Sieverts operator *(double a, Sieverts b) => new(a * b._value);
    public static bool operator <(Sieverts a, Sieverts b) => a._value < b._value;
    public static bool operator >(Sieverts a, Sieverts b) => a._value > b._value;
    public static bool operator <=(Sieverts a, Sieverts b) => a._value <= b._value;
    public static bool operator >=(Sieverts a, Sieverts b) => a._value >= b._value;
    public static bool operator <(Sieverts a, double b) => a._value < b;
    public static bool operator >(Sieverts a, double b) => a._value > b;
    public static bool operator <=(Sieverts a, double b) => a._value <= b;
    public static bool operator >=(Sieverts a, double b) => a._value >= b;
    public static bool operator <(double a, Sieverts b) => a < b._value;
    public static bool operator >(double a, Sieverts b) => a > b._value;
    public static bool operator <=(double a, Sieverts b) => a <= b._value;
    public static bool operator >=(double a, Sieverts b) => a >= b._value;
    /// <summary>
    /// This uses double.Equals rather than ==, so two NaN doses compare equal here, while 0.0 and
    /// -0.0 still match.
    /// </summary>
    public static bool operator ==(Sieverts a, Sieverts b) => a._value.Equals(b._value);
    public static bool operator !=(Sieverts a, Sieverts b) => !(a == b);
    /// <summary>
    /// Equality with a double is defined only with the dose on the left, whereas the ordering
    /// operators accept either side.
    /// </summary>
    public static bool operator ==(Sieverts a, double b) => a._value.Equals(b);
    public static bool operator !=(Sieverts a, double b) => !a._value.Equals(b);
    /// <summary>
    /// A NaN makes the comparison false, so Max(NaN, x) returns x but Max(x, NaN) returns NaN; Min
    /// behaves the same way.
    /// </summary>
    public static Sieverts Max(Sieverts a, Sieverts b) => a._value > b._value ? a : b;
    public static Sieverts Min(Sieverts a, Sieverts b) => a._value < b._value ? a : b;
    public static Sieverts Abs(Sieverts a) => new(Math.Abs(a._value));

    public override bool Equals(object? other) => other is Sieverts s && Equals(s);
    public override int GetHashCode() => _value.GetHashCode();
    /// <summary>
    /// Parse never throws on bad text. It gives NaN instead, so callers must test for NaN rather
    /// than catch an exception.
    /// </summary>
    public static Sieverts Parse(string value) => TryParse(value, out Sieverts o) ? o : NaN;

    public static bool TryParse(string value, out Sieverts o)
    {
        // double.TryParse here follows the current culture, so whether a comma or a point is read
        // as the decimal separator depends on the thread's settings.
        if (double.TryParse(value, out var number))
        {
            o = new(number);
            return true;
        }
        o = NaN;
        return false;
    }

    public double Value() => _value;
    public bool Equals(Sieverts other) => _value.Equals(other._value);
    /// <summary>
    /// Dose divided by elapsed seconds gives the average rate: for example, 0.018 Sv over 3,600 s
    /// is 5e-6 Sv/s. A time of 0 yields infinity or NaN, not an exception.
    /// </summary>
    public SievertsPerSecond Differentiate(double time) => new(_value / time);
}

/// <summary>
/// Mirrors Sieverts member for member, with Integrate in place of Differentiate.
/// </summary>
[method: MethodImpl(MethodImplOptions.AggressiveInlining)]
public readonly struct SievertsPerSecond(double value) : IEquatable<SievertsPerSecond>
{
    private readonly double _value = value;

    public static SievertsPerSecond Zero => new(0.0);
    public static SievertsPerSecond NaN => new(double.NaN);

    public static SievertsPerSecond operator -(SievertsPerSecond a) => new(-a._value);
    public static SievertsPerSecond operator *(SievertsPerSecond a, double b) => new(a._value * b);
    public static SievertsPerSecond operator /(SievertsPerSecond a, double b) => new(a._value / b);
    public static SievertsPerSecond operator +(SievertsPerSecond a, SievertsPerSecond b) => new(a._value + b._value);
    public static SievertsPerSecond operator -(SievertsPerSecond a, SievertsPerSecond b) => new(a._value - b._value);
    /// <summary>
    /// Dividing one rate by another cancels the unit and leaves a plain ratio.
    /// </summary>
    public static double operator /(SievertsPerSecond a, SievertsPerSecond b) => a._value / b._value;
    public static SievertsPerSecond operator *(double a, SievertsPerSecond b) => new(a * b._value);
    public static bool operator <(SievertsPerSecond a, SievertsPerSecond b) => a._value < b._value;
    public static bool operator >(SievertsPerSecond a, SievertsPerSecond b) => a._value > b._value;
    public static bool operator <=(SievertsPerSecond a, SievertsPerSecond b) => a._value <= b._value;
    public static bool operator >=(SievertsPerSecond a, SievertsPerSecond b) => a._value >= b._value;
    public static bool operator <(SievertsPerSecond a, double b) => a._value < b;
    public static bool operator >(SievertsPerSecond a, double b) => a._value > b;
    public static bool operator <=(SievertsPerSecond a, double b) => a._value <= b;
    public static bool operator >=(SievertsPerSecond a, double b) => a._value >= b;
    public static bool operator <(double a, SievertsPerSecond b) => a < b._value;
    public static bool operator >(double a, SievertsPerSecond b) => a > b._value;
    public static bool operator <=(double a, SievertsPerSecond b) => a <= b._value;
    public static bool operator >=(double a, SievertsPerSecond b) => a >= b._value;
    public static bool operator ==(SievertsPerSecond a, SievertsPerSecond b) => a._value.Equals(b._value);
    public static bool operator !=(SievertsPerSecond a, SievertsPerSecond b) => !(a == b);
    public static bool operator ==(SievertsPerSecond a, double b) => a._value.Equals(b);
    public static bool operator !=(SievertsPerSecond a, double b) => !a._value.Equals(b);
    public static SievertsPerSecond Max(SievertsPerSecond a, SievertsPerSecond b) => a._value > b._value ? a : b;
    public static SievertsPerSecond Min(SievertsPerSecond a, SievertsPerSecond b) => a._value < b._value ? a : b;
    public static SievertsPerSecond Abs(SievertsPerSecond a) => new(Math.Abs(a._value));

    public override bool Equals(object? other) => other is SievertsPerSecond s && Equals(s);
    public override int GetHashCode() => _value.GetHashCode();
    public static SievertsPerSecond Parse(string value) => TryParse(value, out SievertsPerSecond o) ? o : NaN;

    public static bool TryParse(string value, out SievertsPerSecond o)
    {
        if (double.TryParse(value, out var number))
        {
            o = new(number);
            return true;
        }
        o = NaN;
        return false;
    }

    public double Value() => _value;
    public bool Equals(SievertsPerSecond other) => _value.Equals(other._value);
    /// <summary>
    /// Rate times seconds is the dose gathered at a constant rate: 5e-6 Sv/s for 3,600 s gives
    /// 0.018 Sv, which inverts the Differentiate example.
    /// </summary>
    public Sieverts Integrate(double time) => new(_value * time);
}
