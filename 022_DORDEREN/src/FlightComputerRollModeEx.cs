/*
 * Maps a roll mode to whether roll is decoupled and to a roll angle in radians: Down is π, while
 * Up and Decoupled are 0.
 */
using System.Runtime.CompilerServices;

namespace DORDEREN;

public static class FlightComputerRollModeEx
{
    /// <summary>
    /// Unknown modes fall back to Up here and in Angle, so they count as coupled with angle 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsDecoupled(this FlightComputerRollMode mode) => mode switch
    {
        FlightComputerRollMode.Decoupled => true,
        FlightComputerRollMode.Up => false,
        FlightComputerRollMode.Down => false,
        _ => IsDecoupled(FlightComputerRollMode.Up)
    };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Angle(this FlightComputerRollMode mode) => mode switch
    {
        FlightComputerRollMode.Decoupled => 0,
        FlightComputerRollMode.Up => 0,
        FlightComputerRollMode.Down => Math.PI,
        _ => Angle(FlightComputerRollMode.Up)
    };
}
