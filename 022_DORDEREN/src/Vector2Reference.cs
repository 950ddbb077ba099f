/*
 * Holds a 2D vector read from the XML X and Y attributes and keeps double and float copies for
 * implicit conversion. The conversions and the instance formatting read only those copies, which
 * the constructors and OnDataLoad fill from X and Y. After X or Y changes, OnDataLoad must run
 * again, or the conversions return the old values.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;
#nullable enable

public class Vector2Reference : IDataReference, ISpanFormattable
{
    /// <summary>
    /// Leaves the cached copies at zero until OnDataLoad runs.
    /// </summary>
    public Vector2Reference() { }
    public Vector2Reference(float x, float y)
    {
        X = x;
        Y = y;
        _double2 = new double2(x, y);
        _float2 = new float2(x, y);
    }
    public Vector2Reference(float2 value)
    {
        X = value.X;
        Y = value.Y;
        _double2 = new(value.X, value.Y);
        _float2 = value;
    }
    public Vector2Reference(double2 value)
    {
        X = 0;
        Y = 0;
        X = value.X;
        Y = value.Y;
        _double2 = value;
        _float2 = float2.Pack(in value, Pack.Float.None);
    }
    [XmlAttribute("X")]
    public double X = 0;
    [XmlAttribute("Y")]
    public double Y = 0;

    private double2 _double2;
    private float2 _float2;

    public virtual void OnDataLoad(Mod mod)
    {
        _double2 = new double2(X, Y);
        // The float copy narrows each component, so large or very precise values lose precision.
        _float2 = new float2((float)X, (float)Y);
    }
    public bool IsValid()
    {
        // Checks the serialized fields, not the cached copies.
        return !double.IsNaN(X) &&
            !double.IsNaN(Y);
    }
    public static implicit operator float2(Vector2Reference reference)
    {
        return reference._float2;
    }
    public static implicit operator double2(Vector2Reference reference)
    {
        return reference._double2;
    }
    public static Vector3Reference FromVector3D(double3 value)
    {
        return new Vector3Reference(value);
    }
    /// <summary>
    /// Writes labelled components with two decimals, so (1, 2.5) gives X: 1.00 Y: 2.50.
    /// </summary>
    public static void ToNearest(double2 vector, ref SpanBuilder sb)
    {
        sb.Append("X: ");
        sb.Append(vector.X, "F2");
        sb.Append(" Y: ");
        sb.Append(vector.Y, "F2");
    }

    public static ReadOnlySpan<char> ToNearest(double2 vector, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(vector, ref sb);
        return sb.Written;
    }

    /// <summary>
    /// Ignores format and provider, and formats the cached double copy. When the builder overflows,
    /// it reports 0 characters and returns false.
    /// </summary>
    public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
    {
        var sb = new SpanBuilder(destination);
        ToNearest(_double2, ref sb);
        charsWritten = sb.Overflowed ? 0 : sb.Length;
        return !sb.Overflowed;
    }
    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        Span<char> buffer = stackalloc char[128];
        return ToNearest(_double2, buffer).ToString();
    }
    public override string ToString()
    {
        return ToString(null, null);
    }
}
