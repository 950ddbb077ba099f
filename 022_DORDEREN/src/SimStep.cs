/*
 * Immutable step value; all three properties are required at initialization.
 */
namespace DORDEREN;

public readonly struct SimStep
{
    public required UniverseTime PreviousTime { get; init; }

    public required UniverseTime NextTime { get; init; }

    public required double DeltaTime { get; init; }
}
