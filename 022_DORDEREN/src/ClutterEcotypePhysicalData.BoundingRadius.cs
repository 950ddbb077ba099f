using System.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;

namespace DORDEREN;

public partial class ClutterEcotypePhysicalData
{
    /// <summary>
    /// Radius of the sphere about the shape's own origin that holds its bounding box.
    /// </summary>
    public static float ComputeBoundingRadius(TypedIndex handle)
    {
        ConstraintSim.ReadOnlyShapes.UpdateBounds(RigidPose.Identity, handle, out var bounds);
        return Vector3.Max(Vector3.Abs(bounds.Min), Vector3.Abs(bounds.Max)).Length();
    }
}
