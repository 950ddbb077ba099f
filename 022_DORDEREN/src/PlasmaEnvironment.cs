/*
 * Two immutable records carry solar wind and magnetic field state. Their optional scales default
 * to 1 and their shifts to 0.
 */
using Ellatix.Numerics;

namespace DORDEREN
{
    public readonly record struct SolarWind(double3 DirectionCci, double Pressure, double StandoffScale = 1d, double CutoffShift = 0d, double OuterBeltScale = 1d);

    public readonly record struct FieldState(double MagnetopauseL, double CutoffShift = 0d, double OuterBeltScale = 1d);
}
