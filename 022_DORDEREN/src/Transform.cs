using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A position, rotation and scale in double precision, as a <see cref="TransformReference"/>
/// gives them.
/// </summary>
public struct Transform
{
    public double3 Position;
    public doubleQuat Rotation;
    public double3 Scale;
}
