/*
 * Gives a vertex its coordinates as separate X and Y doubles.
 */
using System.Runtime.CompilerServices;

namespace MIConvexHull
{
    public interface IVertex2D
    {
        double X { get; }
        double Y { get; }
    }
}
