/*
 * Checks the vector, quaternion and matrix types and a few game and animation helpers by feeding
 * them quarter turns, unit axes and round numbers whose results can be worked by hand. Two Near
 * helpers compare vectors by distance and matrices entry by entry. Quaternion results are compared
 * through the absolute dot product, since q and -q give the same rotation. The random-point test
 * uses a fixed seed, so its draws are the same on every run.
 */
using Ellatix.Maths;
using Ellatix.Numerics;
using Xunit;
using AnimationUtils = RenderCore.Animation.AnimationUtils;
using TransformTRS = RenderCore.TransformTRS;

namespace Tests.Numerics;

public class NumericsTests
{
    /// <summary>
    /// Passes when the two points lie closer than the tolerance in any direction; averaged results
    /// pass a looser one.
    /// </summary>
    private static void Near(float3 expected, float3 actual, float tolerance = 1e-5f) =>
        Assert.True(float3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// Compares all sixteen entries to four decimal places.
    /// </summary>
    private static void Near(float4x4 expected, float4x4 actual)
    {
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++)
                Assert.Equal(expected[row, column], actual[row, column], 4);
    }

    [Fact]
    public void QuaternionsRotateVectorsAsTheirMatricesDoAndComposeInOrder()
    {
        // A quarter turn about Z takes X to Y (counter-clockwise, right-handed).
        var quarterZ = floatQuat.CreateFromAxisAngle(float3.UnitZ, MathF.PI / 2);
        // The quaternion and the matrix built from it must both take (1,0,0) to (0,1,0).
        Near(float3.UnitY, float3.Transform(float3.UnitX, quarterZ));
        Near(float3.UnitY, float3.Transform(float3.UnitX, float4x4.CreateFromQuaternion(quarterZ)));

        // a * b turns by b first; Concatenate(a, b) turns by a first.
        var quarterX = floatQuat.CreateFromAxisAngle(float3.UnitX, MathF.PI / 2);
        var zThenX = floatQuat.Concatenate(quarterZ, quarterX);
        // Traced by hand, X goes to Y under quarterZ, then Y goes to Z under quarterX, so zThenX
        // takes (1,0,0) to (0,0,1).
        Near(float3.Transform(float3.Transform(float3.UnitX, quarterZ), quarterX), float3.Transform(float3.UnitX, zThenX));
        // The product must be written in reverse order, quarterX * quarterZ, to match
        // Concatenate(quarterZ, quarterX).
        Near(float3.Transform(float3.UnitX, zThenX), float3.Transform(float3.UnitX, quarterX * quarterZ));
        Near(float3.UnitX, float3.Transform(float3.Transform(float3.UnitX, zThenX), floatQuat.Inverse(zThenX)));

        // The matrix of a rotation gives the same rotation back (up to sign).
        var back = floatQuat.CreateFromRotationMatrix(float4x4.CreateFromQuaternion(zThenX));
        // An absolute dot of 1 means the same rotation, whichever sign the matrix conversion
        // returns.
        Assert.Equal(1f, MathF.Abs(floatQuat.Dot(back, zThenX)), 5);

        // The double forms agree, and packing narrows without changing the rotation.
        var quarterZd = doubleQuat.CreateFromAxisAngle(double3.UnitZ, Math.PI / 2);
        // Pack narrows the double3 result to a float3 so that the float helper can compare it.
        Near(float3.UnitY, (quarterZd * double3.UnitX).Pack());
        Near(float3.UnitY, float3.Transform(float3.UnitX, floatQuat.Pack(quarterZd)));
    }

    [Fact]
    public void MatricesApplyLeftToRightAndInvert()
    {
        // Row vectors: scale, then rotate, then translate.
        var rotation = floatQuat.CreateFromAxisAngle(float3.UnitZ, MathF.PI / 2);
        var transform = float4x4.CreateScale(2f) * float4x4.CreateFromQuaternion(rotation) * float4x4.CreateTranslation(new float3(10f, 0f, 0f));
        // X is scaled to (2,0,0), turned to (0,2,0), then moved by 10 on X to (10,2,0).
        Near(new float3(10f, 2f, 0f), float3.Transform(float3.UnitX, transform));
        // TransformNormal leaves out the translation row, so only the scale and the turn act on X.
        Near(new float3(0f, 2f, 0f), float3.TransformNormal(float3.UnitX, transform));

        // The inverse must bring (10,2,0) back to X and give the identity when multiplied with the
        // transform.
        Assert.True(float4x4.Invert(transform, out var inverse));
        Near(float4x4.Identity, transform * inverse);
        Near(float3.UnitX, float3.Transform(new float3(10f, 2f, 0f), inverse));

        // Decompose must give back the parts the transform was built from: scale 2, the same turn
        // and translation 10 on X.
        Assert.True(float4x4.Decompose(transform, out var scale, out var rotationBack, out var translation));
        Near(new float3(2f), scale);
        Near(new float3(10f, 0f, 0f), translation);
        Assert.Equal(1f, MathF.Abs(floatQuat.Dot(rotation, rotationBack)), 5);

        // A zero Y scale makes the matrix singular: Invert returns false and fills its output with
        // NaN.
        Assert.False(float4x4.Invert(float4x4.CreateScale(new float3(1f, 0f, 1f)), out var singular));
        Assert.True(float.IsNaN(singular.M11));

        var transformD = double4x4.Unpack(transform);
        Assert.True(double4x4.Invert(transformD, out var inverseD));
        Near(float3.UnitX, Double3Transform(new double3(10.0, 2.0, 0.0), inverseD).Pack());
    }

    /// <summary>
    /// Extends the point with w = 1 so the translation row applies, then keeps XYZ without dividing
    /// by w.
    /// </summary>
    private static double3 Double3Transform(double3 p, double4x4 m) =>
        double4.Transform(new double4(p, 1.0), m).XYZ;

    [Fact]
    public void ViewAndProjectionFollowVulkanDepth()
    {
        // The view looks down -Z; the projection puts near at depth 0 and far at depth 1.
        var view = float4x4.CreateLookAt(new float3(0f, 0f, 5f), float3.Zero, float3.UnitY);
        // The camera stands at z = 5 and looks at the origin, so the origin lies 5 units ahead, at
        // z = -5.
        Near(new float3(0f, 0f, -5f), float3.Transform(float3.Zero, view));

        // A 90 degree field of view, aspect 1, near 1 and far 100; Depth divides clip z by w as
        // the perspective divide does.
        var projection = float4x4.CreatePerspectiveFieldOfView(MathF.PI / 2, 1f, 1f, 100f);
        float Depth(float distance)
        {
            var clip = float4.Transform(new float4(0f, 0f, -distance, 1f), projection);
            return clip.Z / clip.W;
        }
        Assert.Equal(0f, Depth(1f), 5);
        Assert.Equal(1f, Depth(100f), 5);

        var ortho = float4x4.CreateOrthographic(4f, 4f, 1f, 11f);
        // For width 4 and height 4, x = 2 maps to 1 and y = -2 maps to -1. z = -6 lies 5 units
        // past near 1 in a depth range of 10, so it maps to 0.5.
        Near(new float3(1f, -1f, 0.5f), float3.Transform(new float3(2f, -2f, -6f), ortho));
    }

    [Fact]
    public void AFrustumWithEqualRadiiIsTheCylinderWithItsBaseAtZero()
    {
        var frustum = DORDEREN.MassGeometry.ComputeSolidTruncatedCone(2f, 1f, 1f);
        var cylinder = DORDEREN.MassGeometry.ComputeSolidCylinder(2f, 1f);
        Assert.Equal(cylinder.Volume, frustum.Volume, 4);
        // The centroid lies halfway along an axis of length 2 on X, which puts the base at x = 0.
        Near(new float3(1f, 0f, 0f), frustum.CentroidPaf);
    }

    [Fact]
    public void FromToRotationTurnsLongVectorsByTheirAngle()
    {
        // Two perpendicular vectors of length 2 are a quarter turn apart, whatever their length.
        var rotation = DORDEREN.QuaternionEx.FromToRotation(new double3(2, 0, 0), new double3(0, 2, 0));
        Near(float3.UnitY, (rotation * double3.UnitX).Pack());
    }

    [Fact]
    public void AChildsWorldPositionAddsItsParentsPosition()
    {
        var parent = new DORDEREN.Transform3D { LocalPosition = new double3(10, 0, 0) };
        var child = new DORDEREN.Transform3D { Parent = parent, LocalPosition = new double3(0, 2, 0) };
        // The parent is not rotated, so (0,2,0) plus (10,0,0) gives (10,2,0).
        Near(new float3(10f, 2f, 0f), child.PositionEcl.Pack());
    }

    [Fact]
    public void ScaledAxisAngleOfARotationIsItsAxisTimesItsAngle()
    {
        var rotation = floatQuat.CreateFromAxisAngle(float3.UnitZ, 1f);
        // One radian about Z gives the scaled axis (0,0,1).
        Near(new float3(0f, 0f, 1f), RenderCore.Animation.AnimationUtils.QuatToScaledAxisAngle(rotation));
    }

    [Fact]
    public void AveragingTwoTurnsAboutOneAxisGivesTheTurnBetweenThem()
    {
        TransformTRS[] Turn(float angle) => new[] { new TransformTRS { Rotation = floatQuat.CreateFromAxisAngle(float3.UnitZ, angle) } };
        var average = new TransformTRS[1];
        // Equal weights on turns of 0.5 and 1.5 radians about Z should average to 1 radian.
        AnimationUtils.weighted_average_rotations(average, new float4x4[1], new[] { Turn(0.5f), Turn(1.5f) }, new[] { 0.5f, 0.5f });
        Near(new float3(0f, 0f, 1f), AnimationUtils.QuatToScaledAxisAngle(average[0].Rotation), 1e-4f);
    }

    [Fact]
    public void IntegratingADiffedVelocityReachesTheTargetAndSpringsTurnTheShortWay()
    {
        var prev = floatQuat.CreateFromAxisAngle(float3.UnitX, 0.5f);
        var next = floatQuat.CreateFromAxisAngle(float3.UnitZ, 0.3f) * prev;
        var velocity = AnimationUtils.QuatDiffAngularVelocity(prev, next, 0.5f);
        // Taking the difference over 0.5 seconds and integrating back over the same 0.5 seconds
        // must give next again, up to sign.
        Assert.Equal(1f, MathF.Abs(floatQuat.Dot(next, AnimationUtils.QuatIntegrateAngularVelocity(prev, velocity, 0.5f))), 5);

        // The target is the identity with its sign flipped, so the spring turns back from 0.2, not onward.
        var current = floatQuat.CreateFromAxisAngle(float3.UnitZ, 0.2f);
        var spin = float3.Zero;
        AnimationUtils.SimpleSpringDamperExact(ref current, ref spin, -floatQuat.Identity, 0.1f, 0.1f);
        // QuatAbs picks the hemisphere before the angle is read, so the Z angle must lie between 0
        // and the 0.2 it started from.
        Assert.InRange(AnimationUtils.QuatToScaledAxisAngle(AnimationUtils.QuatAbs(current)).Z, 0f, 0.2f);
    }

    [Fact]
    public void NormalizingAZeroVectorGivesNaNOrStaysZero()
    {
        Near(float3.UnitY, float3.Normalize(new float3(0f, 3f, 0f)));
        // Normalising zero divides by a length of zero and gives NaN. The NormalizeOrZero forms
        // return zero for each type.
        Assert.True(float.IsNaN(float3.Normalize(float3.Zero).X));
        Assert.Equal(float3.Zero, float3.NormalizeOrZero(float3.Zero));
        Assert.Equal(double3.Zero, double3.NormalizeOrZero(double3.Zero));
        Assert.Equal(float2.Zero, float2.NormalizeOrZero(float2.Zero));
        Assert.Equal(doubleQuat.Zero, doubleQuat.NormalizeOrZero(doubleQuat.Zero));
    }

    [Fact]
    public void ColoursPackToBytesAndReadBackAsArgb()
    {
        // A green of 0.5 times 255 is 127.5, which packs to 128; 128/255 reads back as about
        // 0.502.
        var color = byte4.Pack(new float4(1f, 0.5f, 0f, 1f));
        Assert.Equal(new byte4(255, 128, 0, 255).AsSpan().ToArray(), color.AsSpan().ToArray());
        Assert.Equal(0.5f, float4.Unpack(color).G, 2);
        // Channels are clamped: red 2 becomes 255 and alpha 0 stays 0, so the top sixteen bits,
        // 0x00FF, equal 255.
        Assert.Equal(255u, (uint)byte4.Pack(new float4(2f, -1f, 0f, 0f)) >> 16);

        // As a uint the colour reads 0xAARRGGBB, the order the star renderer unpacks.
        Assert.Equal(0xFF123456u, (uint)byte4.Rgb(0x12, 0x34, 0x56));
        // The preset converted from the hex colour gets an alpha of 0xFF, as Rgb does.
        Color.Preset preset = byte3.HexColor(0x123456);
        Assert.Equal(0xFF123456u, (uint)preset.AsByte4);
    }

    [Fact]
    public void RandomPointsStayInsideTheirShapes()
    {
        var random = new Random(7);
        for (var i = 0; i < 200; i++)
        {
            Assert.True(random.NextDoublePointInCircle(2.0).Length() <= 2.0);
            Assert.True(random.NextSinglePointInSphere(3f).Length() <= 3f);
            // Unit vectors must have length 1 to four decimal places.
            Assert.Equal(1f, random.NextSingleUnit3().Length(), 4);
            var point = random.NextSinglePointInRectangle(2f, 5f);
            Assert.InRange(point.X, 0f, 2f);
            Assert.InRange(point.Y, 0f, 5f);
        }
        // A negative radius and a minimum above the maximum must both throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => random.NextSinglePointInCircle(-1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => random.NextDouble(3.0, 2.0));
    }
}
