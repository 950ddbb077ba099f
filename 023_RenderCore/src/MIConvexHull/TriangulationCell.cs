namespace MIConvexHull
{
    /// <summary>
    /// One simplex of a triangulation: dimension + 1 vertices (a tetrahedron in 3D). TCell names
    /// the deriving class itself.
    /// </summary>
    public abstract class TriangulationCell<TVertex, TCell>
        where TVertex : IVertex
        where TCell : TriangulationCell<TVertex, TCell>
    {
        public TVertex[] Vertices { get; set; }
    }
}
