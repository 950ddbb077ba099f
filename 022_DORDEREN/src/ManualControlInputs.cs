/*
 * Holds manual control inputs; the parameterless constructor starts with the engine off, throttle
 * 1, no thruster flags, and sprint and grab released.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public struct ManualControlInputs
{
    public bool EngineOn;
    public float EngineThrottle;
    public ThrusterMapFlags ThrusterCommandFlags;

    public bool Sprint;
    public bool GrabHeld;

    public ManualControlInputs()
    {
        EngineOn = false;
        EngineThrottle = 1f;

        ThrusterCommandFlags = ThrusterMapFlags.None;

        Sprint = false;
        GrabHeld = false;
    }
}
