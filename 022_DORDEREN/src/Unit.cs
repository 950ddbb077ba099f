namespace DORDEREN;

/// <summary>
/// Distance units a packed gauge value can carry in its last digit; 0 marks no unit.
/// </summary>
public enum Unit
{
    Invalid,
    Millimeter,
    Centimeter,
    Meter,
    Kilometer,
    Gigameter,
    AU,
    LightYear
}
