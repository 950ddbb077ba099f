/*
 * A blended mix a tank could hold, with its closest consumer distance and summed flow.
 */
using DORDEREN;
using System.Numerics;

namespace DORDEREN
{
    public readonly struct TankMixCandidate
    {
        public required ReactantMix Mix { get; init; }
        public required int MinDistance { get; init; }
        public required float TotalFlow { get; init; }
    }
}
