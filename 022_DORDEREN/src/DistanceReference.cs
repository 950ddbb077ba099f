/*
 * Stores a distance given in any mix of six units, from millimetres to light years, and sums them
 * into one metre value that callers read through InMeters or an implicit double conversion. NaN
 * marks an unset unit attribute, ShouldSerialize keeps unset units out of the XML, and only
 * OnDataLoad computes the total; every non-default constructor calls it. The static helpers
 * convert between units without building an instance. ToNearest picks a display unit from the size
 * of a value, up to light years. Rescale changes only the cached total.
 */
using Ellatix.Numerics;
using Core;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Allows specifiying distance is a variety of units to be converted to meters.
/// 
/// This class is useful for gameplay logic but MUST be used with non-physical tolerances to avoid precision issues - those issues are not singular to this class.
/// </summary>
public class DistanceReference : ContextReference
{
    [XmlAttribute("Ly")] public double Ly = double.NaN;
    [XmlAttribute("Au")] public double Au = double.NaN;
    [XmlAttribute("Km")] public double Km = double.NaN;
    [XmlAttribute("M")] public double M = double.NaN;
    [XmlAttribute("Cm")] public double Cm = double.NaN;
    [XmlAttribute("Mm")] public double Mm = double.NaN;

    /// <summary>
    /// Sum in metres; NaN until OnDataLoad runs, or when all six unit fields are NaN.
    /// </summary>
    [XmlIgnore] private double _value = double.NaN;

    /// <summary>
    /// IsValid also rejects any distance whose magnitude is 1e5 m or less: 50 km gives false and
    /// 150 km gives true.
    /// </summary>
    private const double TOLERANCE = 1e5;

    private const double METERS_PER_AU = 1.495978707e11;
    private const double METERS_PER_LY = 9.461e15;

    public bool ShouldSerializeLy() => !double.IsNaN(Ly);
    public bool ShouldSerializeAu() => !double.IsNaN(Au);
    public bool ShouldSerializeKm() => !double.IsNaN(Km);
    public bool ShouldSerializeM() => !double.IsNaN(M);
    public bool ShouldSerializeCm() => !double.IsNaN(Cm);
    public bool ShouldSerializeMm() => !double.IsNaN(Mm);

    public DistanceReference() 
    { 
    }

    public DistanceReference(double distanceInMeters) : this(Mod.Empty, distanceInMeters)
    {
    }

    public DistanceReference(Mod mod, double distanceMeters)
    {
        M = distanceMeters;
        OnDataLoad(mod);
    }

    /// <summary>
    /// Calculations must always be done in meters and can be converted to std unit as required in ui.
    /// </summary>
    public DistanceReference(double distance, DistanceUnit unit)
    {
        // A unit outside these six cases sets no field, so the total stays NaN and IsValid returns
        // false.
        switch (unit)
        {
            case DistanceUnit.Millimeters: Mm = distance; break;        //10⁻³	mm
            case DistanceUnit.Centimeters: Cm = distance; break;        //10⁻²	cm
            case DistanceUnit.Meters: M = distance; break;              // SI base unit
            case DistanceUnit.Kilometers: Km = distance; break;         //10³	km
            case DistanceUnit.AstronomicalUnits: Au = distance; break;  // 1.495978707 × 10¹¹ m (approx. Earth–Sun distance)
            case DistanceUnit.LightYears: Ly = distance; break;           //9.461 × 10¹⁵ m
        }
        OnDataLoad(Mod.Empty);
    }

    /// <summary>
    /// An instance made with the parameterless constructor converts to NaN until OnDataLoad has
    /// been called.
    /// </summary>
    public static implicit operator double(DistanceReference d) => d._value;

    private void SetValue()
    {
        if (double.IsNaN(Mm) && double.IsNaN(Cm) && double.IsNaN(M) && double.IsNaN(Km) && double.IsNaN(Au) && double.IsNaN(Ly))
        {
            _value = double.NaN;
            return;
        }

        // Example: Km = 1 and M = 250 give 1000 + 250 = 1250 m.
        _value = 0;

        // Mm
        if (!double.IsNaN(Mm))
            _value += Mm * 0.001;

        //Cm
        if (!double.IsNaN(Cm))
            _value += Cm * 0.01;

        //M
        if (!double.IsNaN(M))
            _value += M;

        // Km
        if (!double.IsNaN(Km))
            _value += Km * 1000.0;

        // Au 1.495978707 x 10e11
        if (!double.IsNaN(Au))
            _value += Au * METERS_PER_AU;

        // LY 9.461 x 10e15
        if (!double.IsNaN(Ly))
            _value += Ly * METERS_PER_LY;
    }

    public sealed override void OnDataLoad(Mod mod) => SetValue();

    /// <summary>
    /// Most appropriate default retrieval unit
    /// </summary>
    public double InMeters() => _value;
    public double InKilometers() => _value * 0.001;
    public double InAstronomicalUnits() => _value * (1 / METERS_PER_AU);
    public override bool IsValid() => !double.IsNaN(_value) && Math.Abs(_value) > TOLERANCE;

    public static ReadOnlySpan<char> ToNearest(double meters, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearest(meters, ref sb);
        return sb.Written;
    }

    public static void ToNearest(double meters, ref SpanBuilder sb)
    {
        // The thresholds test the magnitude, but the printed number keeps the sign of meters, so
        // -250 prints as -250.00 m.
        var abs = Math.Abs(meters);

        if (double.IsInfinity(abs)) { sb.Append("Infinity".AsSpan()); return; }
        if (double.IsNaN(abs)) { sb.Append("NaN".AsSpan()); return; }
        if (abs < 0) { sb.Append("Invalid".AsSpan()); return; }

        // Every bound below is inclusive: 0.01 m prints as 10.00 mm, 1.0 as 100.00 cm, 1000 as
        // 1000.00 m and 1e9 as 1000000.00 km.
        if (abs <= double.Epsilon)
        {
            sb.Append("0 m".AsSpan());
            return;
        }

        // Millimeters
        if (abs <= 0.01)
        {
            sb.Append(meters * 1000.0, "F2".AsSpan());
            sb.Append(" mm".AsSpan());
            return;
        }

        // Centimeters
        if (abs <= 1.0)
        {
            sb.Append(meters * 100.0, "F2".AsSpan());
            sb.Append(" cm".AsSpan());
            return;
        }

        // Meters
        if (abs <= 1000.0)
        {
            sb.Append(meters, "F2".AsSpan());
            sb.Append(" m".AsSpan());
            return;
        }

        // Kilometers
        if (abs <= 1000000000)
        {
            sb.Append(meters * 0.001, "F2".AsSpan());
            sb.Append(" km".AsSpan());
            return;
        }

        // Megameters
        const double HALF_AU = METERS_PER_AU / 2;

        // Between 1e9 m and half an AU, about 7.48e10 m, megametres are used, so 1e10 m prints as
        // 10000.00 Mm.
        if (abs <= HALF_AU)
        {
            sb.Append(meters / 1e6, "F2".AsSpan());
            sb.Append(" Mm".AsSpan());
            return;
        }

        // Astronomical units and above
        var au = meters * (1.0 / METERS_PER_AU);

        // Beyond half an AU the unit is chosen from the AU figure. 1.5e11 m is about 1.0027 AU and
        // prints as 1.00 AU; up to 1000 AU stays in AU, and larger values are divided by
        // Constants.LY_TO_AU and printed as LY.
        var absAu = Math.Abs(au);
        switch (absAu)
        {
            // Astronomical
            case <= 1000: sb.Append(au, "F2".AsSpan()); sb.Append(" AU".AsSpan()); return;
            // Light Years
            case <= 63241077.084: sb.Append(au / Constants.LY_TO_AU, "F2".AsSpan()); sb.Append(" LY".AsSpan()); return;
            // Infinities
            case >= double.PositiveInfinity: sb.Append("Infinity".AsSpan()); return;
        };

        // A finite distance beyond the bound of the LY case reaches this line and prints Invalid.
        sb.Append("Invalid".AsSpan());
        return;
    }

    public static void ToNearestPerSecond(double metersPerSecond, ref SpanBuilder sb)
    {
        // Speeds reuse the distance text and add a suffix, so 250 m/s prints as 250.00 m/s.
        ToNearest(metersPerSecond, ref sb);
        sb.Append("/s".AsSpan());
    }

    public static ReadOnlySpan<char> ToNearestPerSecond(double metersPerSecond, Span<char> buffer)
    {
        var sb = new SpanBuilder(buffer);
        ToNearestPerSecond(metersPerSecond, ref sb);
        return sb.Written;
    }

    protected override void Format(ref SpanBuilder sb) => ToNearest(_value, ref sb);

    /// <summary>
    /// FromAu and FromKilometers convert to metres before constructing, so the new instance sets
    /// only the M attribute and is written to XML in metres.
    /// </summary>
    public static DistanceReference FromAu(double distanceInAu) => new(distanceInAu * METERS_PER_AU);

    public bool IsNaN() => double.IsNaN(_value);

    public static DistanceReference FromKilometers(double kilometers) => new(kilometers * 1000.0);

    public static DistanceReference FromMeters(double meters) => new(meters);

    // Convert any unit → meters
    public static double ToMeters(double distance, DistanceUnit unit) => unit switch
    {
        DistanceUnit.Millimeters => distance * 0.001,
        DistanceUnit.Centimeters => distance * 0.01,
        DistanceUnit.Meters => distance,
        DistanceUnit.Kilometers => distance * 1000.0,
        DistanceUnit.AstronomicalUnits => distance * METERS_PER_AU,    // ≈ 1.495978707 × 10¹¹ m
        DistanceUnit.LightYears => distance * METERS_PER_LY,             // ≈ 9.461 × 10¹⁵ m
        _ => double.NaN
    };

    // Convert any unit → AU
    public static double ToAstronomicalUnits(double distance, DistanceUnit unit) => unit switch
    {
        DistanceUnit.Millimeters => distance * 0.001 * (1.0 / METERS_PER_AU),
        DistanceUnit.Centimeters => distance * 0.01 * (1.0 / METERS_PER_AU),
        DistanceUnit.Meters => distance * (1.0 / METERS_PER_AU),
        DistanceUnit.Kilometers => distance * 6.6845871222684464E-09,
        DistanceUnit.AstronomicalUnits => distance,
        DistanceUnit.LightYears => distance * Constants.LY_TO_AU,
        _ => double.NaN
    };

    public void Rescale(double scale)
    {
        if (double.IsNaN(_value))
            return;

        // Only the cached total is scaled; the unit fields keep their values, so a later
        // OnDataLoad rebuilds the total from them and the scaling is lost.
        _value *= scale;
    }
}
