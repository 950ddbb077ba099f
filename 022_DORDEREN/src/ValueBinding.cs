namespace DORDEREN;

/// <summary>
/// The flight value a gauge digit shows, one per roller of the program.
/// </summary>
public enum ValueBinding
{
    Pitch,
    Yaw,
    Roll,
    Altitude,
    PitchVel,
    RollVel,
    YawVel,
    Velocity,
    DeltaV,
    Throttle,
    PropellantMass,
    Periapsis,
    Apoapsis,
    BurnDeltaV,
    TimeToBurn,
    StartBurnIn,
    BurnTime,
    TgtRelVelocity,
    TgtRelDistance,
    TgtClosestDistance,
    TgtClosestTime,
    ThrustWeightRatio,
    ElapsedGameTimeSecs,
    ElapsedGameTimeMins,
    ElapsedGameTimeHours,
    ElapsedGameTimeDays,
    ElapsedGameTimeYears,
    GameSpeed,
    BurnEditGameTime,
    BurnEditTimeTo,
    BurnEditDeltaV
}
