/*
 * Holds a four-component value read from XML, either as X, Y, Z and W or as X and Y with a Width
 * and Height that define Z and W. OnDataLoad turns Width and Height into Z = X + Width and W = Y +
 * Height, then refreshes the cached double and float copies that the conversions and instance
 * formatting read. SetWidthHeight goes the other way, and UpdateCache refreshes the copies without
 * touching the sizes.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;
#nullable enable

public class Vector4Reference : IDataReference, ISpanFormattable
{
    public Vector4Reference() { }
    /// <summary>
    /// Turns the far corner into sizes: with X = 10 and Z = 30, Width becomes 20 and Z becomes NaN,
    /// and W turns into Height the same way. A later OnDataLoad restores Z = 30 and W, but only
    /// when both Width and Height are set.
    /// </summary>
    public void SetWidthHeight()
    {
        if (!double.IsNaN(Z))
        {
            Width = Z - X;
            Z = double.NaN;
        }
        if (!double.IsNaN(W))
        {
            Height = W - Y;
            W = double.NaN;
        }
    }
    /// <summary>
    /// Rebuilds the caches straight from X, Y, Z and W without applying Width and Height, so any
    /// NaN left by SetWidthHeight reaches the caches.
    /// </summary>
    public void UpdateCache()
    {
        _double4 = new double4(X, Y, Z, W);
        _float4 = float4.Pack(in _double4, Pack.Float.None);
    }
    public Vector4Reference(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
        if (!double.IsNaN(Width) && !double.IsNaN(Height))
        {
            Z = x + Width;
            W = y + Height;
        }
        _double4 = new double4(x, y, z, w);
        _float4 = new float4(x, y, z, w);
    }
    public Vector4Reference(float4 value)
    {
        X = value.X;
        Y = value.Y;
        Z = value.Z;
        W = value.W;

        if (!double.IsNaN(Width) && !double.IsNaN(Height))
        {
            Z = value.X + Width;
            W = value.Y + Height;
        }
        _double4 = new(value.X, value.Y, value.Z, value.W);
        _float4 = value;
    }
    public Vector4Reference(double4 value)
    {
        X = 0;
        Y = 0;
        Z = 0;
        W = 0;
        Width = double.NaN;
        Height = double.NaN;
        X = value.X;
        Y = value.Y;
        Z = value.Z;
        W = value.W;
        if (!double.IsNaN(Width) && !double.IsNaN(Height))
        {
            Z = value.X + Width;
            W = value.Y + Height;
        }
        _double4 = value;
        _float4 = float4.Pack(in value, Pack.Float.None);
    }
    [XmlAttribute("X")]
    public double X = 0;
    [XmlAttribute("Y")]
    public double Y = 0;
    [XmlAttribute("Z")]
    public double Z = 0;
    [XmlAttribute("W")]
    public double W = 0;
    [XmlAttribute("Width")]
    public double Width = double.NaN;
    [XmlAttribute("Height")]
    public double Height = double.NaN;

    private double4 _double4;
    private float4 _float4;

    public virtual void OnDataLoad(Mod mod)
    {
        // Width and Height take effect only together, and then they override any Z and W read from
        // XML. With only one of them set, Z and W stay as given.
        if (!double.IsNaN(Width) && !double.IsNaN(Height))
        {
            Z = X + Width;
            W = Y + Height;
        }
        _double4 = new double4(X, Y, Z, W);
        _float4 = float4.Pack(in _double4);
    }
    public bool IsValid()
    {
        // Only X and Y are checked, so a value with NaN Z or W, as SetWidthHeight leaves it, still
        // counts as valid.
        return !double.IsNaN(X) &&
            !double.IsNaN(Y);
    }
    public static implicit operator float4(Vector4Reference reference)
    {
        return reference._float4;
    }
    public static implicit operator double4(Vector4Reference reference)
    {
        return reference._double4;
    }
    public static Vector4Reference FromVector3D(double4 value)
    {
        return new Vector4Reference(value);
    }

    /// <summary>
    /// Writes all four labelled components with two decimals; Width and Height are not printed.
    /// </summary>
    public static void ToNearest(double4 vector, ref SpanBuilder sb)
    {
        sb.Append("X: ");
        sb.Append(vector.X, "F2");
        sb.Append(" Y: ");
        sb.Append(vector.Y, "F2");
        sb.Append(" Z: ");
        sb.Append(vector.Z, "F2");
        sb.Append(" W: ");
        sb.Append(vector.W, "F2");
    }
    public static ReadOnlySpan<char> ToNearest(double4 vector, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(vector, ref sb);
        return sb.Written;
    }

    /// <summary>
    /// Formats the cached copy, not the fields, and ignores format and provider. When the builder
    /// overflows, it reports 0 characters and returns false.
    /// </summary>
    public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
    {
        var sb = new SpanBuilder(destination);
        ToNearest(_double4, ref sb);
        charsWritten = sb.Overflowed ? 0 : sb.Length;
        return !sb.Overflowed;
    }
    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        Span<char> buffer = stackalloc char[128];
        return ToNearest(_double4, buffer).ToString();
    }
    public override string ToString()
    {
        return ToString(null, null);
    }
    public float4 ToFloat4()
    {
        return _float4;
    }
}
