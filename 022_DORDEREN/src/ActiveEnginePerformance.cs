/*
 * Holds an engine's thrust, mass flow and minimum throttle; exhaust velocity is thrust over mass
 * flow, or zero when flow isn't positive.
 */
using System.Runtime.CompilerServices;

namespace DORDEREN;

public struct ActiveEnginePerformance
{
    public float Thrust;
    public float MassFlowRate;
    public float MinThrottle;
    public readonly float ExhaustVelocity => MassFlowRate > 0f ? Thrust / MassFlowRate : 0f;

    public static readonly ActiveEnginePerformance Zero = new()
    {
        Thrust = 0f,
        MassFlowRate = 0f,
        MinThrottle = 0f
    };
}
