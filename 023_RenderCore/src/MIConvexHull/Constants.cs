/*
 * Holds shared numeric tolerances and a table size for the hull code.
 */
namespace MIConvexHull
{
    internal static class Constants
    {
        internal const double DefaultPlaneDistanceTolerance = 1e-10;
        internal const double StartingDeltaDotProductInSimplex = 0.5;
        internal const int ConnectorTableSize = 2017;
    }
}
