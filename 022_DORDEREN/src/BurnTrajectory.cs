namespace DORDEREN;

/// <summary>The Keplerian analytic burn arc as a <see cref="ITerrainTrajectory"/>.</summary>
/// <remarks>
/// The arc's position at the query time, rotated from CCI to CCF.
/// </remarks>
public readonly struct BurnTrajectory : ITerrainTrajectory
{
    /// <summary>
    /// A readonly copy of the arc, so later changes to the caller's result do not alter this
    /// trajectory.
    /// </summary>
    private readonly FiniteBurnResult _arc;
    private readonly Celestial _body;

    public BurnTrajectory(in FiniteBurnResult arc, Celestial body)
    {
        _arc = arc;
        _body = body;
    }

    public double3 PositionCcf(UniverseTime time)
    {
        // Velocity is discarded; terrain checks need position alone.
        _arc.StateAt(time, out var positionBCI, out _);
        // Rotating with the body's orientation at the same instant keeps the point fixed against
        // the turning surface.
        return Double3Ex.Transform(positionBCI, _body.GetCci2Ccf(time));
    }
}
