using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Re-derives an interstellar brake's finite burn with a given supply.
/// </summary>
public static class InterstellarBrakeReplan
{
    /// <summary>
    /// A private constant, so changing it affects only this class.
    /// </summary>
    private const int TIMING_PASSES = 2;
}
