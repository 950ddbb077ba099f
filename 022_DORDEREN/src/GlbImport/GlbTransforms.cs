using Ellatix.Numerics;

namespace DORDEREN.GlbImport;

/// <summary>
/// Turning glTF node transforms into the interchange format's transform references.
/// </summary>
public static class GlbTransforms
{
    /// <summary>Lower bound for considering a floating point value as non-zero.</summary>
    public const double Epsilon = 0.00001;

    /// <summary>The interchange format stores decimal metres/degrees that are reparsed as binary floats.</summary>
    public const int RoundedDecimals = 8;

    /// <summary>A full transform reference from a glTF node's translation/rotation/scale.</summary>
    /// <remarks>Null when the node is an identity transform.</remarks>
    public static TransformReference? BuildTransform(Ellatix.GltfApi.Node node)
    {
        // Zero components of the translation are omitted, and an all-zero translation disappears
        // entirely.
        Vector3Reference? position = OmittableVector(node.Translation.X, node.Translation.Y, node.Translation.Z);
        double3 rotation = QuatToEuler(node.Rotation);
        Vector3Reference? orientation = OmittableVector(rotation.X, rotation.Y, rotation.Z);
        // Scale is compared against 1, not 0, because identity scale is (1,1,1). A non-unit scale
        // keeps all three components, since a zero component is not the default scale.
        Vector3Reference? scale = IsUnitScale(node.Scale)
            ? null
            : FullVector(node.Scale.X, node.Scale.Y, node.Scale.Z);

        // Null means identity, so callers write no transform at all.
        if (position == null && orientation == null && scale == null)
            return null;

        return new TransformReference { _positionRaw = position, _rotationRaw = orientation, _scaleRaw = scale };
    }

    /// <summary>
    /// A vector reference whose zero components are marked NaN for the XML writer to omit; the whole
    /// thing is null when every component is zero.
    /// </summary>
    public static Vector3Reference? OmittableVector(double x, double y, double z)
    {
        bool xZero = IsZero(x), yZero = IsZero(y), zZero = IsZero(z);
        if (xZero && yZero && zZero) return null;

        return new Vector3Reference
        {
            X = xZero ? double.NaN : Round(x),
            Y = yZero ? double.NaN : Round(y),
            Z = zZero ? double.NaN : Round(z)
        };
    }

    /// <summary>A vector reference carrying all three components exactly as given.</summary>
    public static Vector3Reference FullVector(double x, double y, double z)
    {
        return new Vector3Reference { X = Round(x), Y = Round(y), Z = Round(z) };
    }

    /// <summary>A scalar reference carrying <paramref name="meters"/> exactly as given.</summary>
    public static DistanceReference Distance(double meters)
    {
        return new DistanceReference { M = Round(meters) };
    }

    /// <summary>
    /// Extracts Euler angles from a glTF quaternion.
    /// </summary>
    public static double3 QuatToEuler(floatQuat rotation)
    {
        // Reuses TransformReference's RotationValue setter for the quaternion-to-Euler conversion,
        // then reads back the Euler vector it stored.
        TransformReference helper = new() { RotationValue = new doubleQuat(rotation.X, rotation.Y, rotation.Z, rotation.W) };
        Vector3Reference euler = helper._rotationRaw!;
        return new double3(euler.X, euler.Y, euler.Z);
    }

    /// <summary>
    /// With an Epsilon of 0.00001, a value of 0.000004 counts as zero.
    /// </summary>
    public static bool IsZero(double value) => MathEx.IsApprox(value, 0, Epsilon);
    public static bool IsUnitScale(float3 scale) => MathEx.IsApprox(scale.X, 1, Epsilon) && MathEx.IsApprox(scale.Y, 1, Epsilon) && MathEx.IsApprox(scale.Z, 1, Epsilon);

    /// <summary>Rounds <paramref name="value"/> to <see cref="RoundedDecimals"/> decimal places.</summary>
    public static double Round(double value)
    {
        // For example, 1.234567891 becomes 1.23456789.
        double rounded = Math.Round(value, RoundedDecimals);
        // Math.Round can yield -0, for instance for -0.000000001. The == 0 test maps it to +0 so
        // "-0" is never written.
        return rounded == 0 ? 0 : rounded;
    }
}
