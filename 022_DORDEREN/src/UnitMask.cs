using System;

namespace DORDEREN;

/// <summary>
/// The distance units a gauge may pick from when it packs a value.
/// </summary>
[Flags]
public enum UnitMask
{
    Millimeter = 1 << 0,
    Centimeter = 1 << 1,
    Meter = 1 << 2,
    Kilometer = 1 << 3,
    Gigameter = 1 << 4,
    AU = 1 << 5,
    LightYear = 1 << 6
}
