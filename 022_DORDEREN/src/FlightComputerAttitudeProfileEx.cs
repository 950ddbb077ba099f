namespace DORDEREN;

/// <summary>
/// Extension methods for <see cref="FlightComputerAttitudeProfile"/>.
/// </summary>
public static class FlightComputerAttitudeProfileEx
{
    /// <summary>
    /// Returns the angle deadzone in radians.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static float GetDeadband(this FlightComputerAttitudeProfile profile) => profile switch
    {
        FlightComputerAttitudeProfile.Strict => 0.0034906585f, // strict (0.2f deg).
        FlightComputerAttitudeProfile.Balanced => 0.017453292f, // balanced (1.0f deg).
        FlightComputerAttitudeProfile.Relaxed => 0.1308997f, // relaxed (7.5f deg).
    };


    /// <summary>
    /// Returns the angular rates limit in radians/second.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static float GetRateLimit(this FlightComputerAttitudeProfile profile) => profile switch
    {
        FlightComputerAttitudeProfile.Strict => 0.5235988f, // strict (30.0f deg/s).
        FlightComputerAttitudeProfile.Balanced => 0.08726646f, // balanced (5.0f deg/s).
        FlightComputerAttitudeProfile.Relaxed => 0.017453292f, // relaxed (1.0f deg/s).
    };
}
