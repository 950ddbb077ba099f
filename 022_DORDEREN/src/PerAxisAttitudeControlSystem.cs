/*
 * Holds an attitude control system for each of the X, Y and Z axes; one constructor assigns a
 * single system to all three, the other takes each axis from another instance.
 */
namespace DORDEREN;

public struct PerAxisAttitudeControlSystem
{
    public required AttitudeControlSystem X;

    public required AttitudeControlSystem Y;

    public required AttitudeControlSystem Z;

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PerAxisAttitudeControlSystem(AttitudeControlSystem system)
    {
        X = system;
        Y = system;
        Z = system;
    }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PerAxisAttitudeControlSystem(in PerAxisAttitudeControlSystem systems)
    {
        X = systems.X;
        Y = systems.Y;
        Z = systems.Z;
    }
}
