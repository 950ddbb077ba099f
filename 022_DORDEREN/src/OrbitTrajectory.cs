namespace DORDEREN;

/// <summary>
/// An orbit seen from the turning surface of the body it circles: the position at a time, in the
/// body's CCF frame.
/// </summary>
public readonly struct OrbitTrajectory(Orbit orbit, Celestial body) : ITerrainTrajectory
{
    public double3 PositionCcf(UniverseTime time)
        => orbit.GetPositionCci(orbit.GetTimeSincePeriapsisThisOrbit(time)).Transform(body.GetCci2Ccf(time));
}
