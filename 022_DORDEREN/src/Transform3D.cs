using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Each node keeps its scale, rotation and position relative to Parent. World values are built by
/// walking up the Parent chain, so every world query costs the depth of the hierarchy.
/// </summary>
public class Transform3D
{
    public Transform3D? Parent = null;
    public double3 LocalPosition = double3.Zero;
    public double3 LocalScale = double3.One;
    public doubleQuat LocalRotation = doubleQuat.Identity;

    public virtual double3 PositionEcl
    {
        // The parent matrix is applied only when a Parent exists, so a root node's position is the
        // same in local and world space.
        get => Parent != null ? LocalPosition.Transform(Parent.GetMatrixD()) : LocalPosition;

        set
        {
            if (Parent != null)
            {
                // Inverting the parent matrix means reading PositionEcl back gives the value that
                // was assigned.
                double4x4.Invert(Parent.GetMatrixD(), out var inverted);
                LocalPosition = value.Transform(inverted);
            }
            else
            {
                LocalPosition = value;
            }
        }
    }

    /// <summary>
    /// This is a component-wise product up the chain. For example, parent scale (2,2,2) and local
    /// scale (1,3,1) give (2,6,2).
    /// </summary>
    public double3 WorldScale => Parent == null ? LocalScale : Parent.WorldScale * LocalScale;

    public virtual doubleQuat WorldRotation
    {
        get =>
            Parent != null ?
                Parent.WorldRotation * LocalRotation
            :
                LocalRotation;
        set
        {
            if (Parent != null)
            {
                // Multiplying by the inverse parent rotation makes Parent.WorldRotation *
                // LocalRotation equal the assigned value again.
                LocalRotation = doubleQuat.Inverse(Parent.WorldRotation) * value;
            }
            else
            {
                LocalRotation = value;
            }
        }
    }

    /// <summary>
    /// This is the single-precision twin of GetMatrixD, with the double values packed into float.
    /// </summary>
    public float4x4 GetMatrix()
    {
        var matrix =
            // Scale is the first step, creating the object
            float4x4.CreateScale(float3.Pack(in LocalScale))
            // Next rotation, not changing the objects size, but orienting, rotating the object in local space.
            * float4x4.CreateFromQuaternion(floatQuat.Pack(in LocalRotation))
            // Final step translate object from local origin to intended position in world space.
            * float4x4.CreateTranslation(float3.Pack(in LocalPosition))
            ;
        // The parent matrix goes on the right, so the child's local transform is applied before
        // the parent's.
        if (Parent != null) matrix = matrix * Parent.GetMatrix();
        return matrix;
    }

    public double4x4 GetMatrixD()
    {
        var matrix =
            // Scale is the first step, creating the object
            double4x4.CreateScale(LocalScale)
            // Next rotation, not changing the objects size, but orienting, rotating the object in local space.
            * double4x4.CreateFromQuaternion(LocalRotation)
            // Final step translate object from local origin to intended position in world space.
            * double4x4.CreateTranslation(LocalPosition)
            ;
        if (Parent != null) matrix = matrix * Parent.GetMatrixD();
        return matrix;
    }

    public void SetMatrix(float4x4 matrix)
    {
        // The decomposed parts are written to the local fields, so the matrix is taken as local to
        // Parent.
        float4x4.Decompose(matrix, out var scale, out var rotation, out var position);
        LocalScale = double3.Unpack(in scale);
        LocalRotation = doubleQuat.Unpack(in rotation);
        LocalPosition = double3.Unpack(in position);
    }

    public void SetPosition(double x, double y, double z) => PositionEcl = new double3(x, y, z);

    /// <summary>
    /// This goes through PositionEcl, so the translation is in world space, not local space.
    /// </summary>
    public virtual void Translate(double3 translation) => PositionEcl += translation;

    /// <summary>
    /// The rotation is multiplied on the right. Quaternion products are not commutative, so the
    /// order matters.
    /// </summary>
    public void Rotate(doubleQuat rotation) => LocalRotation *= rotation;

    public void Rotate(double3 axis, float angle) => LocalRotation *= doubleQuat.CreateFromAxisAngle(axis, angle);

    public void ScaleBy(double3 scale) => LocalScale *= scale;

    public void ScaleBy(float scale) => LocalScale *= scale;

    /// <summary>
    /// Parent is left unchanged.
    /// </summary>
    public void Reset()
    {
        LocalPosition = double3.Zero;
        LocalScale = double3.One;
        LocalRotation = doubleQuat.Identity;
    }
}
