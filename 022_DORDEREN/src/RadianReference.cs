/*
 * Holds an angle loaded from XML as either Radians or Degrees and resolves it into one cached
 * radian value. OnDataLoad must run after the attributes are set, because the conversion,
 * GetRadians, IsValid, ToDegrees and the formatting methods read only that cache. Every
 * constructor except the parameterless one calls OnDataLoad itself.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace DORDEREN;
#nullable enable

[XmlRoot("Radian")]
public class RadianReference : IRadianReference
{
    private const double DegToRad = Constants.DEGREES_TO_RADIANS;
    private const double RadToDeg = Constants.RADIANS_TO_DEGREES;

    public RadianReference()
    {
    }
    public RadianReference(double radians)
        : this(Mod.Empty, radians)
    {
    }
    public RadianReference(Mod mod, double radians)
    {
        Radians = radians;
        OnDataLoad(mod);
    }
    /// <summary>
    /// Only OnDataLoad fills this field, so until then it keeps the default 0 rather than NaN.
    /// </summary>
    [XmlIgnore]
    private double _radians;
    [XmlAttribute("Radians")]
    public double Radians = double.NaN;
    [XmlAttribute("Degrees")]
    public double Degrees = double.NaN;
    public static implicit operator double(RadianReference reference)
    {
        return reference._radians;
    }
    public void OnDataLoad(Mod mod)
    {
        // Radians wins when both attributes are present, and Degrees is used only when Radians is
        // NaN.
        if (!double.IsNaN(Radians))
        {
            _radians = Radians;
            return;
        }

        if (!double.IsNaN(Degrees))
        {
            _radians = Degrees * DegToRad;
            // Writes the converted value back, so Radians also holds it after loading.
            Radians = _radians;
            return;
        }

        // When neither attribute is set the angle stays NaN, which IsValid reports as invalid.
        _radians = double.NaN;
    }
    public double GetRadians()
    {
        return _radians;
    }
    public bool IsValid()
    {
        return !double.IsNaN(_radians);
    }
    public double ToDegrees()
    {
        return _radians * RadToDeg;
    }
    public string ToStringDegrees()
    {
        return $"{ToDegrees():0.000}°";
    }
    public Span<char> ToStringDegrees(Span<char> buffer)
    {
        // If the number does not fit, TryFormat reports zero characters and only the degree sign
        // is written. Copy clamps the sign to the space left, and the returned slice covers only
        // what was written.
        ToDegrees().TryFormat(buffer, out var pos, "0.000".AsSpan());
        pos += Copy("°".AsSpan(), buffer.Slice(pos));
        return buffer[..pos];
    }
    public static RadianReference FromDegrees(double degrees)
    {
        return new RadianReference(Mod.Empty, degrees * DegToRad);
    }
    public static RadianReference FromRadians(double radians)
    {
        return new RadianReference(Mod.Empty, radians);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int Copy(ReadOnlySpan<char> source, Span<char> dest)
    {
        var len = Math.Min(source.Length, dest.Length);
        source[..len].CopyTo(dest);
        return len;
    }
}
