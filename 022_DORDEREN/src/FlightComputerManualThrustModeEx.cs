/*
 * Gives the manual rotation rate in radians per second for a thrust mode, divided by the square
 * root of the simulation speed clamped to at least 1.
 */
using System.Runtime.CompilerServices;

namespace DORDEREN;

public static class FlightComputerManualThrustModeEx
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double GetManualAngularRate(this FlightComputerManualThrustMode mode)
    {
        var sqrt = Math.Sqrt(Math.Max(1.0, Universe.GetSimulationSpeed()));
        if (sqrt.IsNearlyZero())
        {
            return 0;
        }

        // Unknown modes fall back to Direct; at 4x speed Direct gives (π/4)/2 ≈ 0.39 rad/s.
        return mode switch
        {
            FlightComputerManualThrustMode.Direct => (Math.PI * .25) / sqrt, // ~45 deg/sec
            FlightComputerManualThrustMode.Pulse => (Math.PI / 36) / sqrt, // 5 deg/sec
            _ => GetManualAngularRate(FlightComputerManualThrustMode.Direct)
        };
    }
}
