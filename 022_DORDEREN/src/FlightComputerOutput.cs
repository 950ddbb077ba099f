/*
 * Carries the results of a flight-computer step: state updaters for gimbals, thrusters and
 * engines, plus scalar outputs such as the next wakeup delay and engine throttle. The constructor
 * and Clear set the scalars to the same defaults, so one value can be reused across steps by
 * calling Clear without replacing the updaters.
 */
namespace DORDEREN;

public struct FlightComputerOutput
{
    public required ModuleStateful<GimbalController, GimbalControllerState, EmptyStruct, EmptyStruct>.StateUpdater Gimbals;
    public required ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>.StateUpdater Thrusters;
    public required ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>.StateUpdater Engines;
    public double NextWakeupDeltaTime;
    public bool AnyActuatorCommanded;
    public bool ManualTranslationFired;
    public double EngineBurnDuration;
    public float EngineThrottle;

    /// <summary>
    /// SetsRequiredMembers lets callers use this constructor without also setting the three
    /// required updaters in an object initializer.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public FlightComputerOutput(
        ModuleStateful<GimbalController, GimbalControllerState, EmptyStruct, EmptyStruct>.StateUpdater gimbals,
        ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>.StateUpdater thrusters,
        ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>.StateUpdater engines)
    {
        Gimbals = gimbals;
        Thrusters = thrusters;
        Engines = engines;
        NextWakeupDeltaTime = double.PositiveInfinity;
        AnyActuatorCommanded = false;
        ManualTranslationFired = false;
        EngineBurnDuration = 0;
        EngineThrottle = 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
        NextWakeupDeltaTime = double.PositiveInfinity;
        AnyActuatorCommanded = false;
        ManualTranslationFired = false;
        EngineBurnDuration = 0;
        EngineThrottle = 0;
    }
}
