/*
 * Solar panel state: activity, produced and stored power, sun distance, occlusion, sun angle and
 * efficiency.
 */
namespace DORDEREN;

public struct SolarPanelState
{
    public bool Active;
    public Watts Produced;
    public Watts Stored;
    public double DistanceToSun;
    public bool IsOccluded;
    public double SunAoA;
    public double SunEfficiency;
}
