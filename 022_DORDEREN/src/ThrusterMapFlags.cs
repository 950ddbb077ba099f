namespace DORDEREN;

/// <summary>
/// Rotation and translation commands a thruster answers to, one bit each. Int-backed:
/// <see cref="EnumLookup{TInput,TOutput}"/> unboxes the values as int.
/// </summary>
[Flags]
public enum ThrusterMapFlags
{
    None = 0,
    RollRight = 1 << 0,
    RollLeft = 1 << 1,
    PitchUp = 1 << 2,
    PitchDown = 1 << 3,
    YawRight = 1 << 4,
    YawLeft = 1 << 5,
    TranslateForward = 1 << 6,
    TranslateBackward = 1 << 7,
    TranslateRight = 1 << 8,
    TranslateLeft = 1 << 9,
    TranslateDown = 1 << 10,
    TranslateUp = 1 << 11,
}
