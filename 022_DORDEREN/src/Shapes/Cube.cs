using System.Diagnostics;
using Ellatix.Numerics;

namespace DORDEREN.Shapes;

public class Cube : Shape
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float3 _extent;

    /// <summary>
    /// The extent is kept as given, with no checks on sign or size.
    /// </summary>
    public Cube(float3 extent)
    {
        _extent = extent;
    }
}
