using System;
using Ellatix.Numerics;

namespace DORDEREN;

public static class UnitPacking
{
    // Internal scalar stays meters.
    private const double M_PER_MM = 0.001;
    private const double M_PER_CM = 0.01;
    private const double M_PER_M = 1.0;
    private const double M_PER_KM = 1000.0;
    private const double M_PER_Gm = 1000000000.0;

    /// <summary>Unpacks a packed value into meters.</summary>
    public static double UnpackToMeters(int packed, int decimals)
    {
        // Zero and negative inputs carry no unit digit and give NaN.
        if (packed <= 0) return double.NaN;

        // last digit is unit, remaining digits are mantissa
        var unitCode = (Unit)(packed % 10);
        int mantissa = packed / 10;

        // Codes that are invalid or missing from Order give NaN.
        if (unitCode == Unit.Invalid) return double.NaN;

        var info = GetInfo(unitCode);
        if (info is null) return double.NaN;

        // A negative decimals value scales the mantissa up instead of down.
        double v = mantissa / Math.Pow(10.0, decimals);
        return v * info.Value.metersPerUnit;
    }

    /// <summary>
    /// Packs meters as mantissa·10 + unit code, in the smallest allowed unit whose mantissa (with
    /// the given decimals) fits the digits left after the unit digit; the largest allowed unit is
    /// clamped when none fits. The inverse of UnpackToMeters.
    /// </summary>
    public static int Pack(double meters, int decimals, UnitMask mask, int digits, int minimum)
    {
        var maxMantissa = (int)Math.Pow(10, digits - 1) - 1;
        var scale = Math.Pow(10.0, decimals);
        (Unit unit, UnitMask flag, double metersPerUnit, string suffix)? last = null;
        foreach (var entry in Order)
        {
            if (!IsAllowed(mask, entry.unit)) continue;
            last = entry;
            var mantissa = Math.Round(meters / entry.metersPerUnit * scale);
            if (mantissa <= maxMantissa)
                return (int)Math.Max(mantissa, minimum) * 10 + (int)entry.unit;
        }

        if (last is not { } largest) return 0;
        return Math.Clamp((int)Math.Round(meters / largest.metersPerUnit * scale), minimum, maxMantissa) * 10 + (int)largest.unit;
    }

    private static bool IsAllowed(UnitMask mask, Unit unit) => unit switch
    {
        Unit.Millimeter => (mask & UnitMask.Millimeter) != 0,
        Unit.Centimeter => (mask & UnitMask.Centimeter) != 0,
        Unit.Meter => (mask & UnitMask.Meter) != 0,
        Unit.Kilometer => (mask & UnitMask.Kilometer) != 0,
        Unit.Gigameter => (mask & UnitMask.Gigameter) != 0,
        Unit.AU => (mask & UnitMask.AU) != 0,
        Unit.LightYear => (mask & UnitMask.LightYear) != 0,
        _ => false
    };

    // Ordered mm -> LY
    private static readonly (Unit unit, UnitMask flag, double metersPerUnit, string suffix)[] Order =
    [
        (Unit.Millimeter, UnitMask.Millimeter, M_PER_MM, " mm"),
        (Unit.Centimeter, UnitMask.Centimeter, M_PER_CM, " cm"),
        (Unit.Meter,      UnitMask.Meter,      M_PER_M,  " m"),
        (Unit.Kilometer,  UnitMask.Kilometer,  M_PER_KM, " km"),
        (Unit.Gigameter,  UnitMask.Gigameter,  M_PER_Gm, " Gm"),
        (Unit.AU,         UnitMask.AU,         149597870700.0, " AU"),
        (Unit.LightYear,  UnitMask.LightYear,  9461000000000000.0, " LY")
    ];

    private static (Unit unit, UnitMask flag, double metersPerUnit, string suffix)? GetInfo(Unit u)
    {
        // A linear scan, because Order has only seven entries.
        foreach (var x in Order) if (x.unit == u) return x;
        return null;
    }
}
