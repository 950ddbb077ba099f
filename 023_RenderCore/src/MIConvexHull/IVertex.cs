/*
 * Gives a vertex its coordinates as an array of doubles.
 */
using System.Runtime.CompilerServices;

namespace MIConvexHull
{
    public interface IVertex
    {
        double[] Position { get; }
    }
}
