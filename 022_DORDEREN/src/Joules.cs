/*
 * Wraps a float energy value in a struct so that arithmetic, comparison and parsing keep the
 * Joules type. Every operator unwraps to float, applies the float operation and rewraps the
 * result. IEEE rules therefore hold: dividing by zero gives infinity or NaN, and ordering
 * comparisons with NaN are false. Parse failures yield NaN instead of throwing, and Differentiate
 * divides by a time to produce Watts.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

public readonly struct Joules : IEquatable<Joules>
{
    private readonly float _value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Joules(float value) : this() => _value = value;

    public static Joules Zero => new Joules(0f);

    public static Joules NaN => new Joules(float.NaN);

    public static Joules operator -(Joules a) => new Joules(-a._value);
    public static Joules operator +(Joules a, float b) => new Joules(a._value + b);
    public static Joules operator -(Joules a, float b) => new Joules(a._value - b);
    public static Joules operator *(Joules a, float b) => new Joules(a._value * b);
    public static Joules operator /(Joules a, float b) => new Joules(a._value / b);

    public static Joules operator +(Joules a, Joules b) => new Joules(a._value + b._value);
    public static Joules operator -(Joules a, Joules b) => new Joules(a._value - b._value);
    /// <summary>
    /// Multiplying or dividing two Joules yields Joules, not a squared unit or a plain ratio; the
    /// result is just the float product or quotient.
    /// </summary>
    public static Joules operator *(Joules a, Joules b) => new Joules(a._value * b._value);
    public static Joules operator /(Joules a, Joules b) => new Joules(a._value / b._value);
    public static Joules operator +(float a, Joules b) => new Joules(a + b._value);
    public static Joules operator -(float a, Joules b) => new Joules(a - b._value);
    public static Joules operator *(float a, Joules b) => new Joules(a * b._value);
    public static Joules operator /(float a, Joules b) => new Joules(a / b._value);

    public static bool operator <(Joules a, Joules b) => a._value < b._value;
    public static bool operator >(Joules a, Joules b) => a._value > b._value;
    public static bool operator <=(Joules a, Joules b) => a._value <= b._value;
    public static bool operator >=(Joules a, Joules b) => a._value >= b._value;
    public static bool operator <(Joules a, float b) => a._value < b;
    public static bool operator >(Joules a, float b) => a._value > b;
    public static bool operator <=(Joules a, float b) => a._value <= b;
    public static bool operator >=(Joules a, float b) => a._value >= b;
    public static bool operator <(float a, Joules b) => a < b._value;
    public static bool operator >(float a, Joules b) => a > b._value;
    public static bool operator <=(float a, Joules b) => a <= b._value;
    public static bool operator >=(float a, Joules b) => a >= b._value;

    /// <summary>
    /// This uses float.Equals rather than ==, so NaN equals NaN here, and 0 and -0 are also equal.
    /// </summary>
    public static bool operator ==(Joules a, Joules b) => a._value.Equals(b._value);
    public static bool operator !=(Joules a, Joules b) => !(a == b);
    public static bool operator ==(Joules a, float b) => a._value.Equals(b);
    public static bool operator !=(Joules a, float b) => !a._value.Equals(b);

    /// <summary>
    /// Ties and NaN go to b: Max(NaN, 1) is 1, but Max(1, NaN) is NaN. Min behaves the same way.
    /// </summary>
    public static Joules Max(Joules a, Joules b) => a._value > b._value ? a : b;
    public static Joules Min(Joules a, Joules b) => a._value < b._value ? a : b;
    public static Joules Abs(Joules a) => new Joules(Math.Abs(a._value));

    /// <summary>
    /// A boxed float is compared by value, so a Joules of 3 equals (object)3f, though the float's
    /// own Equals returns false for a boxed Joules.
    /// </summary>
    public override bool Equals(object other) => other is Joules joules ? Equals(joules) : _value.Equals(other);
    public override int GetHashCode() => _value.GetHashCode();

    public static Joules Parse(string value)
    {
        // Parse never throws. Callers must test the result for NaN, or call TryParse to learn
        // whether parsing failed.
        return TryParse(value, out var result) ? result : NaN;
    }

    public static bool TryParse(string value, out Joules o)
    {
        // float.TryParse without a format provider uses the current culture, so whether "1.5" or
        // "1,5" parses depends on locale.
        if (float.TryParse(value, out var x))
        {
            o = new Joules(x);
            return true;
        }

        o = NaN;
        return false;
    }

    public float Value() => _value;
    public bool Equals(Joules other) => _value.Equals(other._value);
    /// <summary>
    /// The division happens in double and is then narrowed to float, so 100 J over a time of 4
    /// gives 25 W. A time of 0 gives infinity, or NaN for zero energy.
    /// </summary>
    public Watts Differentiate(double time) => new Watts((float)(this._value / time));
}
