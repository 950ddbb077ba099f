using System;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;
#nullable enable

public class Vector3Reference : IDataReference, ISpanFormattable
{
    /// <summary>
    /// Leaves the cached copies at zero until OnDataLoad runs.
    /// </summary>
    public Vector3Reference() { }
    /// <summary>
    /// Sets all three components to the same value, so 2 gives (2, 2, 2).
    /// </summary>
    public Vector3Reference(double v)
    {
        X = v;
        Y = v;
        Z = v;
        _double3 = new double3(v);
        _float3 = new float3((float)v);
    }

    public Vector3Reference(double3 value)
    {
        X = 0;
        Y = 0;
        Z = 0;
        X = value.X;
        Y = value.Y;
        Z = value.Z;
        _double3 = value;
        _float3 = float3.Pack(in value, Pack.Float.None);
    }

    public Vector3Reference(float3 value)
    {
        X = value.X;
        Y = value.Y;
        Z = value.Z;
        _double3 = new(value.X, value.Y, value.Z);
        _float3 = value;
    }

    [XmlAttribute("X")]
    public double X = 0;
    [XmlAttribute("Y")]
    public double Y = 0;
    [XmlAttribute("Z")]
    public double Z = 0;

    private double3 _double3;
    private float3 _float3;

    public virtual void OnDataLoad(Mod mod)
    {
        _double3 = new double3(X, Y, Z);
        // Each float component is narrowed separately, which loses precision on large or very
        // precise values.
        _float3 = new float3((float)X, (float)Y, (float)Z);
    }
    public bool IsValid()
    {
        return !double.IsNaN(X) &&
            !double.IsNaN(Y) &&
            !double.IsNaN(Z);
    }
    /// <summary>
    /// Uses exact comparison: -0.0 counts as zero, while tiny nonzero values and NaN do not.
    /// </summary>
    public bool IsExactlyZero()
    {
        return X == 0 && Y == 0 && Z == 0;
    }
    public static implicit operator float3(Vector3Reference reference)
    {
        return reference._float3;
    }
    public static implicit operator double3(Vector3Reference reference)
    {
        return reference._double3;
    }

    [Obsolete("Use ToNearest(double3, Span<char>) instead")]
    public static Vector3Reference FromVector3D(double3 value)
    {
        return new Vector3Reference(value);
    }
    public static void ToNearest(double3 vector, ref SpanBuilder sb)
    {
        ToNearest(vector.X, vector.Y, vector.Z, ref sb);
    }
    /// <summary>
    /// Writes labelled components with two decimals, as in X: 1.00 Y: 2.00 Z: 3.00. The double3 and
    /// span overloads forward here.
    /// </summary>
    public static void ToNearest(double x, double y, double z, ref SpanBuilder sb)
    {
        sb.Append("X: ");
        sb.Append(x, "F2");
        sb.Append(" Y: ");
        sb.Append(y, "F2");
        sb.Append(" Z: ");
        sb.Append(z, "F2");
    }

    public static ReadOnlySpan<char> ToNearest(double3 vector, Span<char> buffer)
    {
        return ToNearest(vector.X, vector.Y, vector.Z, buffer);
    }
    public static ReadOnlySpan<char> ToNearest(double x, double y, double z, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(x, y, z, ref sb);
        return sb.Written;
    }

    /// <summary>
    /// Ignores format and provider, and formats the cached double copy rather than the fields. When
    /// the builder overflows, it reports 0 characters and returns false.
    /// </summary>
    public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
    {
        var sb = new SpanBuilder(destination);
        ToNearest(_double3, ref sb);
        charsWritten = sb.Overflowed ? 0 : sb.Length;
        return !sb.Overflowed;
    }
    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        Span<char> buffer = stackalloc char[128];
        return ToNearest(_double3, buffer).ToString();
    }
    public override string ToString()
    {
        return ToString(null, null);
    }
    public float3 ToFloat3()
    {
        return _float3;
    }
    public double3 ToDouble3()
    {
        return _double3;
    }
}
