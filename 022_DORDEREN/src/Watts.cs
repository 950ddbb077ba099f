/*
 * Wraps a float as a power in watts. It supports arithmetic and comparisons against other Watts
 * and against bare floats. Parsing yields NaN on failure, and a power can be integrated over time
 * into Joules.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// Represents a power level measured in watts.
/// </summary>
public readonly struct Watts : IEquatable<Watts>
{
    /// <summary>
    /// A numeric value representing the default intensity, power or magnitude.
    /// </summary>
    private readonly float _value;

    /// <summary>
    /// Initializes a new instance of the <see cref="Watts"/> class.
    /// </summary>
    /// <param name="value">A quantity of energy being transferred per unit of time.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Watts(float value) => _value = value;

    public static Watts Zero => new Watts(0f);

    public static Watts NaN => new Watts(float.NaN);

    public static Watts operator -(Watts a) => new Watts(-a._value);

    public static Watts operator +(Watts a, float b) => new Watts(a._value + b);
    public static Watts operator -(Watts a, float b) => new Watts(a._value - b);
    public static Watts operator *(Watts a, float b) => new Watts(a._value * b);
    public static Watts operator /(Watts a, float b) => new Watts(a._value / b);

    public static Watts operator +(Watts a, Watts b) => new Watts(a._value + b._value);
    public static Watts operator -(Watts a, Watts b) => new Watts(a._value - b._value);
    /// <summary>
    /// Watts * Watts and Watts / Watts also return Watts, so the result keeps this type whatever
    /// the product means.
    /// </summary>
    public static Watts operator *(Watts a, Watts b) => new Watts(a._value * b._value);
    public static Watts operator /(Watts a, Watts b) => new Watts(a._value / b._value);

    public static Watts operator +(float a, Watts b) => new Watts(a + b._value);
    public static Watts operator -(float a, Watts b) => new Watts(a - b._value);
    public static Watts operator *(float a, Watts b) => new Watts(a * b._value);
    public static Watts operator /(float a, Watts b) => new Watts(a / b._value);

    /// <summary>
    /// Ordered comparisons follow IEEE rules, so any comparison with NaN on either side is false.
    /// </summary>
    public static bool operator <(Watts a, Watts b) => a._value < b._value;
    public static bool operator >(Watts a, Watts b) => a._value > b._value;
    public static bool operator <=(Watts a, Watts b) => a._value <= b._value;
    public static bool operator >=(Watts a, Watts b) => a._value >= b._value;

    public static bool operator <(Watts a, float b) => a._value < b;
    public static bool operator >(Watts a, float b) => a._value > b;
    public static bool operator <=(Watts a, float b) => a._value <= b;
    public static bool operator >=(Watts a, float b) => a._value >= b;

    public static bool operator <(float a, Watts b) => a < b._value;
    public static bool operator >(float a, Watts b) => a > b._value;
    public static bool operator <=(float a, Watts b) => a <= b._value;
    public static bool operator >=(float a, Watts b) => a >= b._value;

    /// <summary>
    /// Equality goes through float.Equals, which counts NaN as equal to NaN, so NaN == NaN is true
    /// here while NaN &lt; or &gt; anything is false.
    /// </summary>
    public static bool operator ==(Watts a, Watts b) => a._value.Equals(b._value);
    public static bool operator !=(Watts a, Watts b) => !(a == b);
    public static bool operator ==(Watts a, float b) => a._value.Equals(b);
    public static bool operator !=(Watts a, float b) => !a._value.Equals(b);

    /// <summary>
    /// b is returned unless a is strictly greater, so Max(NaN, 1) is 1 but Max(1, NaN) is NaN.
    /// </summary>
    public static Watts Max(Watts a, Watts b) => a._value > b._value ? a : b;

    /// <summary>
    /// Likewise Min returns b unless a is strictly smaller.
    /// </summary>
    public static Watts Min(Watts a, Watts b) => a._value < b._value ? a : b;

    public static Watts Abs(Watts a) => new Watts(Math.Abs(a._value));

    /// <summary>
    /// Any non-Watts object is compared with the float's own Equals, so a boxed float of the same
    /// value counts as equal and anything else does not.
    /// </summary>
    public override bool Equals(object other) => other is Watts watts ? Equals(watts) : _value.Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    /// <summary>
    /// float.TryParse without a provider uses the current culture, and text that fails to parse
    /// gives NaN rather than an exception.
    /// </summary>
    public static Watts Parse(string value) => TryParse(value, out var result) ? result : NaN;

    public static bool TryParse(string value, out Watts o)
    {
        if (float.TryParse(value, out var parsed))
        {
            o = new Watts(parsed);
            return true;
        }

        o = NaN;
        return false;
    }

    public float Value() => _value;

    public bool Equals(Watts other) => _value.Equals(other._value);

    /// <summary>
    /// The product is taken in double and only then cast to float, so 2 W over 1.5 s gives 3 J.
    /// </summary>
    public Joules Integrate(double time) => new Joules((float)(_value * time));
}
