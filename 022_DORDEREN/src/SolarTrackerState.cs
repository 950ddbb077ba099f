/*
 * Solar tracker state: activity, occlusion, sun angle and current angle.
 */
namespace DORDEREN;

public struct SolarTrackerState
{
    public bool Active;
    public bool IsOccluded;
    public double SunAoA;
    public double CurrentAngle;
}
