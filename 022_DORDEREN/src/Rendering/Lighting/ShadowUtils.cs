#pragma warning disable 1591

using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN.Rendering.Lighting;

public static class ShadowUtils
{
    public const int FRUSTUM_CORNER_COUNT = 8;

    /// <summary>
    /// Comparison sampler for the cascaded shadow map. Compare = LessOrEqual, no mips,
    /// edges clamped to opaque white (so anything past the map is treated as fully lit).
    /// </summary>
    public static readonly VkSamplerCreateInfo SamplerConfig = new()
    {
        MagFilter = VkFilter.Linear,
        MinFilter = VkFilter.Linear,
        AddressModeU = VkSamplerAddressMode.ClampToBorder,
        AddressModeV = VkSamplerAddressMode.ClampToBorder,
        AddressModeW = VkSamplerAddressMode.ClampToBorder,
        BorderColor = VkBorderColor.FloatOpaqueWhite,
        AnisotropyEnable = false,
        MaxAnisotropy = 1.0f,
        MipmapMode = VkSamplerMipmapMode.Nearest,
        MipLodBias = 0f,
        MinLod = 0f,
        MaxLod = 0f,
        UnnormalizedCoordinates = false,
        CompareEnable = true,
        CompareOp = VkCompareOp.LessOrEqual,
    };

    /// <summary>
    /// Same as <see cref="SamplerConfig"/> but with linear filtering disabled, so the hardware PCF
    /// tap covers a single shadow-map texel instead of mixing neighbours.
    /// </summary>
    public static readonly VkSamplerCreateInfo PointSamplerConfig = new()
    {
        MagFilter = VkFilter.Nearest,
        MinFilter = VkFilter.Nearest,
        AddressModeU = VkSamplerAddressMode.ClampToBorder,
        AddressModeV = VkSamplerAddressMode.ClampToBorder,
        AddressModeW = VkSamplerAddressMode.ClampToBorder,
        BorderColor = VkBorderColor.FloatOpaqueWhite,
        AnisotropyEnable = false,
        MaxAnisotropy = 1.0f,
        MipmapMode = VkSamplerMipmapMode.Nearest,
        MipLodBias = 0f,
        MinLod = 0f,
        MaxLod = 0f,
        UnnormalizedCoordinates = false,
        CompareEnable = true,
        CompareOp = VkCompareOp.LessOrEqual,
    };

    /// <summary>
    /// Reverse-Z comparison sampler (CompareOp = GreaterOrEqual), for reverse-Z projections
    /// (near plane → depth 1, far plane → depth 0).
    /// Edges are clamped to opaque black (depth 0, the reverse-Z far plane), so anything past the
    /// map is treated as fully lit. Shares all other settings with <see cref="SamplerConfig"/>.
    /// </summary>
    public static readonly VkSamplerCreateInfo ReverseZSamplerConfig = SamplerConfig with
    {
        BorderColor = VkBorderColor.FloatOpaqueBlack,
        CompareOp = VkCompareOp.GreaterOrEqual,
    };

    /// <summary>
    /// With compare disabled, the shader reads stored values and filters them linearly.
    /// Clamp-to-edge repeats border texels instead of using a border colour.
    /// </summary>
    public static readonly VkSamplerCreateInfo MomentSamplerConfig = new()
    {
        MagFilter = VkFilter.Linear,
        MinFilter = VkFilter.Linear,
        AddressModeU = VkSamplerAddressMode.ClampToEdge,
        AddressModeV = VkSamplerAddressMode.ClampToEdge,
        AddressModeW = VkSamplerAddressMode.ClampToEdge,
        AnisotropyEnable = false,
        MaxAnisotropy = 1.0f,
        MipmapMode = VkSamplerMipmapMode.Nearest,
        MipLodBias = 0f,
        MinLod = 0f,
        MaxLod = 0f,
        UnnormalizedCoordinates = false,
        CompareEnable = false,
    };

    /// <summary>
    /// The same as MomentSamplerConfig, but it blends linearly between mips. MaxLod 1000 leaves
    /// every mip level reachable.
    /// </summary>
    public static readonly VkSamplerCreateInfo MomentMipSamplerConfig = new()
    {
        MagFilter = VkFilter.Linear,
        MinFilter = VkFilter.Linear,
        AddressModeU = VkSamplerAddressMode.ClampToEdge,
        AddressModeV = VkSamplerAddressMode.ClampToEdge,
        AddressModeW = VkSamplerAddressMode.ClampToEdge,
        AnisotropyEnable = false,
        MaxAnisotropy = 1.0f,
        MipmapMode = VkSamplerMipmapMode.Linear,
        MipLodBias = 0f,
        MinLod = 0f,
        MaxLod = 1000f,
        UnnormalizedCoordinates = false,
        CompareEnable = false,
    };

    /// <summary>
    /// Maps clip X/Y from [-1, 1] to [0, 1] (x * 0.5 + 0.5) and leaves Z unchanged. The translation
    /// sits in the last row.
    /// </summary>
    public static readonly float4x4 TexScaleBias = new(
        0.5f,
        0.0f,
        0.0f,
        0.0f,
        0.0f,
        0.5f,
        0.0f,
        0.0f,
        0.0f,
        0.0f,
        1.0f,
        0.0f,
        0.5f,
        0.5f,
        0.0f,
        1f
    );

    /// <summary>
    /// Order is TL, TR, BR, BL on the z = 0 face, then the same on z = 1. Other helpers rely on
    /// this layout.
    /// </summary>
    public static readonly float3[] NdcCorners =
    [
        // front face
        new(-1, 1, 0),
        new(1, 1, 0),
        new(1, -1, 0),
        new(-1, -1, 0),
        // back face
        new(-1, 1, 1),
        new(1, 1, 1),
        new(1, -1, 1),
        new(-1, -1, 1),
    ];

    public static void ComputeFrustumCornersWs(float4x4 inViewProj, Span<float3> outFrustumCorners, bool inIsReverseZ = true)
    {
        // Exactly FRUSTUM_CORNER_COUNT entries are written, so a longer span keeps its extra
        // contents.
        if (outFrustumCorners.Length < FRUSTUM_CORNER_COUNT)
        {
            throw new ArgumentException("outFrustumCorners must have length >= 8");
        }

        float4x4.Invert(inViewProj, out var invMatrix);

        for (int c = 0; c < FRUSTUM_CORNER_COUNT; c++)
        {
            var ndc = NdcCorners[c].XY;
            // NdcCorners puts the near face at z = 0. Under reverse-Z the near plane is depth 1,
            // so z is flipped to keep [0..3] near and [4..7] far.
            float z = inIsReverseZ ? (1.0f - NdcCorners[c].Z) : NdcCorners[c].Z; // flip back face for reverse
            float4 clip = new(ndc, z, 1.0f);
            float4 worldH = float4.Transform(clip, invMatrix);
            // This is the perspective divide back from homogeneous coordinates.
            outFrustumCorners[c] = worldH.XYZ / worldH.W;
        }
    }

    public static void CropFrustumCornersToSlice(Span<float3> inOutFrustumCorners, Camera inCamera, float inSliceNear, float inSliceFar)
    {
        // slice ratios relative to camera depth range.
        float camRange = inCamera.FarPlane - inCamera.NearPlane;
        // This requires FarPlane > NearPlane. The input corners must follow the [0..3] near,
        // [4..7] far layout.
        float ratioNear = (inSliceNear - inCamera.NearPlane) / camRange;
        float ratioFar = (inSliceFar - inCamera.NearPlane) / camRange;

        ratioNear = Math.Clamp(ratioNear, 0f, 1f);
        ratioFar = Math.Clamp(ratioFar, 0f, 1f);

        // interpolate corners so that indices [0..3] are the near plane, [4..7] are the far plane.
        for (int i = 0; i < 4; i++)
        {
            // The far corner must be computed before the near corner moves, because both
            // interpolate from the original near corner.
            float3 dir = inOutFrustumCorners[i + 4] - inOutFrustumCorners[i];
            inOutFrustumCorners[i + 4] = inOutFrustumCorners[i] + dir * ratioFar;
            inOutFrustumCorners[i] += dir * ratioNear;
        }
    }

    public static void ComputeFrustumSliceCornersWs(Camera inCamera, float inSliceNear, float inSliceFar, Span<float3> outFrustumCorners)
    {
        if (outFrustumCorners.Length < FRUSTUM_CORNER_COUNT)
        {
            throw new ArgumentException("outFrustumCorners must have length >= 8");
        }

        // basis vectors in world space.
        float3 cameraForward = float3.Normalize(inCamera.GetForwardEcl().ToFloat());
        float3 cameraRight = float3.Normalize(inCamera.GetRightEcl().ToFloat());
        float3 cameraUp = float3.Normalize(inCamera.GetUpEcl().ToFloat());

        // half sizes on near and far at unit distance.
        float tanHalfFov = float.Tan(inCamera.GetFieldOfView() * 0.5f);
        float aspect = inCamera.AspectRatio;

        float nearHalfY = tanHalfFov * inSliceNear;
        float nearHalfX = nearHalfY * aspect;
        float farHalfY = tanHalfFov * inSliceFar;
        float farHalfX = farHalfY * aspect;

        // Corners are offsets from the camera position, which is never added.
        float3 nearCenter = cameraForward * inSliceNear;
        float3 farCenter = cameraForward * inSliceFar;

        // near plane corners (ordered TL, TR, BR, BL).
        outFrustumCorners[0] = nearCenter - cameraRight * nearHalfX + cameraUp * nearHalfY;
        outFrustumCorners[1] = nearCenter + cameraRight * nearHalfX + cameraUp * nearHalfY;
        outFrustumCorners[2] = nearCenter + cameraRight * nearHalfX - cameraUp * nearHalfY;
        outFrustumCorners[3] = nearCenter - cameraRight * nearHalfX - cameraUp * nearHalfY;

        // far plane corners
        outFrustumCorners[4] = farCenter - cameraRight * farHalfX + cameraUp * farHalfY;
        outFrustumCorners[5] = farCenter + cameraRight * farHalfX + cameraUp * farHalfY;
        outFrustumCorners[6] = farCenter + cameraRight * farHalfX - cameraUp * farHalfY;
        outFrustumCorners[7] = farCenter - cameraRight * farHalfX - cameraUp * farHalfY;
    }

    /// <summary>
    /// In this space X is right, Y is up and the camera looks along +Z. Corner order matches
    /// ComputeFrustumSliceCornersWs.
    /// </summary>
    public static void ComputeFrustumSliceCornersVs(Camera inCamera, float inSliceNear, float inSliceFar, Span<float3> outCorners)
    {
        if (outCorners.Length < FRUSTUM_CORNER_COUNT)
        {
            throw new ArgumentException("outCorners must have length >= 8");
        }

        float tanHalfFov = MathF.Tan(inCamera.GetFieldOfView() * 0.5f);
        float aspect = inCamera.AspectRatio;

        float nearHalfY = tanHalfFov * inSliceNear;
        float nearHalfX = nearHalfY * aspect;
        float farHalfY = tanHalfFov * inSliceFar;
        float farHalfX = farHalfY * aspect;

        // near plane corners (TL, TR, BR, BL)
        outCorners[0] = new float3(-nearHalfX, nearHalfY, inSliceNear);
        outCorners[1] = new float3(nearHalfX, nearHalfY, inSliceNear);
        outCorners[2] = new float3(nearHalfX, -nearHalfY, inSliceNear);
        outCorners[3] = new float3(-nearHalfX, -nearHalfY, inSliceNear);

        // far plane corners
        outCorners[4] = new float3(-farHalfX, farHalfY, inSliceFar);
        outCorners[5] = new float3(farHalfX, farHalfY, inSliceFar);
        outCorners[6] = new float3(farHalfX, -farHalfY, inSliceFar);
        outCorners[7] = new float3(-farHalfX, -farHalfY, inSliceFar);
    }

    public static float3 ComputeFrustumCenter(Span<float3> inFrustumCorners)
    {
        float3 sum = float3.Zero;

        for (int i = 0; i < FRUSTUM_CORNER_COUNT; ++i)
        {
            sum += inFrustumCorners[i];
        }

        // For a symmetric slice this is the midpoint of the near and far plane centres. Near at
        // 100 and far at 2000 give 1050 along forward.
        return sum / 8f;
    }

    /// <summary>
    /// This is the radius of the sphere around inCenter that encloses all eight corners.
    /// </summary>
    public static float ComputeFrustumRadius(Span<float3> inFrustumCorners, float3 inCenter)
    {
        float maxSqr = 0f;

        for (int i = 0; i < FRUSTUM_CORNER_COUNT; ++i)
        {
            float sqr = float3.DistanceSquared(inFrustumCorners[i], inCenter);
            maxSqr = Math.Max(maxSqr, sqr);
        }

        return float.Sqrt(maxSqr);
    }

    public static void ComputeFrustumBoundsVs(Span<float3> inFrustumCorners, float4x4 inViewMatrix, out float3 outMin, out float3 outMax)
    {
        // Starting at opposite infinities lets the first corner set both min and max.
        outMin = new(float.PositiveInfinity);
        outMax = new(float.NegativeInfinity);

        for (int i = 0; i < FRUSTUM_CORNER_COUNT; ++i)
        {
            var viewCorner = float3.Transform(inFrustumCorners[i], inViewMatrix);
            outMin = float3.Min(outMin, viewCorner);
            outMax = float3.Max(outMax, viewCorner);
        }
    }

    public static void ComputeSafeOrthonormals(float3 inDir, out float3 outRight, out float3 outUp)
    {
        float3 safeDir = inDir.NormalizeOrZero();

        // Guard against zero-length normalized inputs.
        if (safeDir.IsNearlyZero())
        {
            outRight = Core.World.Right;
            outUp = Core.World.Up;
            return;
        }

        safeDir.GetOrthonormalBasis(out outRight, out outUp);
    }

    /// <summary>
    /// The outs here are in the order up then right, unlike the three-argument overloads. The
    /// preferred up is projected onto the plane perpendicular to the direction. If it is parallel,
    /// the preferred right is tried, then any basis.
    /// </summary>
    public static void ComputeSafeOrthonormals(float3 inDir, float3 inPreferredUp, float3 inPreferredRight, out float3 outUp, out float3 outRight)
    {
        float3 safeDir = inDir.NormalizeOrZero();
        if (safeDir.IsNearlyZero())
        {
            outRight = Core.World.Right;
            outUp = Core.World.Up;
            return;
        }

        float3 preferredUp = inPreferredUp.NormalizeOrZero();
        float3 upProj = preferredUp - (safeDir * float3.Dot(preferredUp, safeDir));

        if (upProj.IsNearlyZero())
        {
            float3 preferredRight = inPreferredRight.NormalizeOrZero();
            float3 rightProj = preferredRight - (safeDir * float3.Dot(preferredRight, safeDir));
            if (!rightProj.IsNearlyZero())
            {
                outRight = float3.Normalize(rightProj);
                outUp = float3.Cross(outRight, safeDir);
                return;
            }

            safeDir.GetOrthonormalBasis(out outRight, out outUp);
            return;
        }

        outUp = float3.Normalize(upProj);
        outRight = float3.Normalize(float3.Cross(safeDir, outUp));
        // Rebuilding up from the cross product keeps the basis exactly perpendicular after
        // normalisation rounding.
        outUp = float3.Cross(outRight, safeDir);
    }

    public static void ComputeSafeOrthonormals(double3 inDir, out double3 outRight, out double3 outUp)
    {
        double3 safeDir = double3.Normalize(inDir);
        if (safeDir.LengthSquared() < 1e-20)
        {
            outRight = double3.UnitX;
            outUp = double3.UnitY;
            return;
        }

        double absX = System.Math.Abs(safeDir.X);
        double absY = System.Math.Abs(safeDir.Y);
        double absZ = System.Math.Abs(safeDir.Z);

        double3 helper;
        // Crossing with the axis of the smallest absolute component is the least parallel choice,
        // so the cross product stays well conditioned. Ties pick X, then Y. For example, (0.9,
        // 0.1, 0.42) picks UnitY.
        if (absX <= absY && absX <= absZ)
        {
            helper = double3.UnitX;
        }
        else if (absY <= absZ)
        {
            helper = double3.UnitY;
        }
        else
        {
            helper = double3.UnitZ;
        }

        outRight = double3.Normalize(double3.Cross(safeDir, helper));
        outUp = double3.Cross(outRight, safeDir);
    }

    public static void ComputeSafeOrthonormals(double3 inDir, double3 inPreferredUp, double3 inPreferredRight, out double3 outUp, out double3 outRight)
    {
        double3 safeDir = inDir.NormalizeOrZero();
        if (safeDir.IsNearlyZero())
        {
            outRight = double3.UnitX;
            outUp = double3.UnitY;
            return;
        }

        double3 preferredUp = inPreferredUp.NormalizeOrZero();
        double3 upProj = preferredUp - safeDir * double3.Dot(preferredUp, safeDir);

        if (upProj.IsNearlyZero())
        {
            double3 preferredRight = inPreferredRight.NormalizeOrZero();
            double3 rightProj = preferredRight - (safeDir * double3.Dot(preferredRight, safeDir));
            if (!rightProj.IsNearlyZero())
            {
                outRight = double3.Normalize(rightProj);
                outUp = double3.Cross(outRight, safeDir);
                return;
            }

            safeDir.GetOrthonormalBasis(out outRight, out outUp);
            return;
        }

        outUp = double3.Normalize(upProj);
        outRight = double3.Normalize(double3.Cross(safeDir, outUp));
        outUp = double3.Cross(outRight, safeDir);
    }

    /// <summary>
    /// inSceneAabb maps the unit cube [-1, 1]³ onto the box. The loops visit its eight corners with
    /// exactly representable floats.
    /// </summary>
    public static void IncludeSceneAabbInBounds(float4x4 inViewSpaceMatrix, float4x4 inSceneAabb, ref float3 ioMin, ref float3 ioMax)
    {
        for (float x = -1; x <= 1; x += 2f)
        {
            for (float y = -1; y <= 1; y += 2f)
            {
                for (float z = -1; z <= 1; z += 2f)
                {
                    var localCorner = inSceneAabb * new float4(x, y, z, 1f);
                    var viewCorner = float3.Transform(localCorner.XYZ, inViewSpaceMatrix);
                    ioMin = float3.Min(ioMin, viewCorner.XYZ);
                    ioMax = float3.Max(ioMax, viewCorner.XYZ);
                }
            }
        }
    }

    public static void CalculateShadowMatrices(
        Camera inCamera,
        float3 inLightDirection,
        float inMaxShadowDistance,
        int inShadowMapResolution,
        float4x4 inSceneAabb,
        out float4x4 outLightViewMatrix,
        out float4x4 outLightProjectionMatrix,
        out float3 outFrustumCenter,
        out float3 outMinBounds,
        out float3 outMaxBounds)
    {
        // The pooled span is not cleared, but all eight entries are written before any is read.
        using var spanOwner = SpanOwner<float3>.Allocate(FRUSTUM_CORNER_COUNT);
        var frustumCorners = spanOwner.Span;
        // The slice starts at 5% of the shadow distance, clamped between the camera near plane and
        // half the distance. For example, 2000 gives 100. Math.Clamp throws if NearPlane exceeds
        // half the distance.
        float sliceNear = System.Math.Clamp(inMaxShadowDistance * 0.05f, inCamera.NearPlane, inMaxShadowDistance * 0.5f);
        ComputeFrustumSliceCornersWs(inCamera, sliceNear, inMaxShadowDistance, frustumCorners);
        float3 frustumCenterAsCamera = ComputeFrustumCenter(frustumCorners);
        float3 lightDir = float3.Normalize(inLightDirection);
        // Only the up vector is kept. CreateLookTo derives right from the look direction and up.
        ComputeSafeOrthonormals(lightDir, out _, out float3 lightUp);

        outLightViewMatrix = float4x4.CreateLookTo(frustumCenterAsCamera, -lightDir, lightUp);

        // initial bounds include scene aabb.
        ComputeFrustumBoundsVs(frustumCorners, outLightViewMatrix, out float3 min, out float3 max);
        IncludeSceneAabbInBounds(outLightViewMatrix, inSceneAabb, ref min, ref max);

        // re-center the light view around the combined frustum + scene center.
        float3 centerVs = (min + max) * 0.5f;

        // The bounds midpoint is in light view space, so it is taken back to world space to place
        // the new view origin.
        float4x4.Invert(outLightViewMatrix, out float4x4 invLightView);
        float3 frustumCenter = float3.Transform(centerVs, invLightView);
        outLightViewMatrix = float4x4.CreateLookTo(frustumCenter, -lightDir, lightUp);

        // recompute bounds since we've moved center.
        ComputeFrustumBoundsVs(frustumCorners, outLightViewMatrix, out min, out max);
        IncludeSceneAabbInBounds(outLightViewMatrix, inSceneAabb, ref min, ref max);

        // compute symmetric extents around the new center.
        float radiusX = (max.X - min.X) * 0.5f;
        float radiusY = (max.Y - min.Y) * 0.5f;
        float radiusZ = (max.Z - min.Z) * 0.5f;

        // square the light-space XY rectangle to preserve texel density. this keeps diagonal pcf footprints symmetric. If this isn' there, the shadow would stretch a bit in diagonal directions
        float xyExtent = float.Max(float.Max(radiusX, radiusY) * 2f, 0.0001f);
        float texelSize = xyExtent / inShadowMapResolution;
        float exponent = MathF.Pow(2f, MathF.Floor(MathF.Log2(float.Max(texelSize, 1e-10f))));
        float xyStep = exponent / 16f;
        // The max with xyStep keeps the texel size non-zero even when the bounds collapse.
        float stableTexel = float.Max(MathF.Ceiling(texelSize / xyStep) * xyStep, xyStep);
        xyExtent = stableTexel * inShadowMapResolution;
        radiusX = radiusY = xyExtent * 0.5f;

        outLightViewMatrix = float4x4.CreateLookTo(frustumCenter, -lightDir, lightUp);

        // depth range: tight along the light ray (small bias), symmetric around the slice center.
        float zBias = MathF.Max(1f, 0.05f * (max.Z - min.Z));
        float symMinBounds = -radiusZ - zBias;
        float symMaxBounds = radiusZ + zBias;
        float lightZRange = System.Math.Max(symMaxBounds - symMinBounds, 0.0001f);

        float invExtentX = 1f / xyExtent;
        float invExtentY = 1f / xyExtent;
        float lightZRangeInv = 1.0f / lightZRange;
        // With symmetric depth bounds, min + max is 0, so view Z maps to z/range + 0.5. For
        // example, with radiusZ 300 and bias 30, z = -330 maps to 0, z = 0 to 0.5 and z = 330 to
        // 1. The Y scale is negated to match Vulkan's downward clip Y.
        outLightProjectionMatrix = new float4x4(
            2f * invExtentX, 0f, 0f, 0f,
            0f, -2f * invExtentY, 0f, 0f,
            0f, 0f, lightZRangeInv, 0f,
            0f, 0f, -(symMaxBounds + symMinBounds) * lightZRangeInv + 0.5f, 1f);

        // ---------------------------------------------------------------------
        // texel snap. Snap the light-view origin so projecting onto this cascade
        // lands exactly on a shadow-map texel center. This makes the rasterization grid
        // translation-invariant: as the camera slides smoothly forward, edges map to the
        // same texel boundaries from frame to frame, eliminating sub-texel jitter (shimmer).
        // ---------------------------------------------------------------------
        float4x4 viewProj = outLightViewMatrix * outLightProjectionMatrix;
        var originClip = float4.Transform(new float4(0f, 0f, 0f, 1f), viewProj);

        // clip [-1, 1] to pixel coords.
        float originPixelsX = originClip.X * inShadowMapResolution * 0.5f;
        float originPixelsY = originClip.Y * inShadowMapResolution * 0.5f;

        // how far off this cascade origin is (positive or negative).
        // compute the nearest texel center.
        float snapOffsetPixelX = (float.Round(originPixelsX) - originPixelsX) / (inShadowMapResolution * 0.5f);
        float snapOffsetPixelY = (float.Round(originPixelsY) - originPixelsY) / (inShadowMapResolution * 0.5f);

        // M41/M42 are the translation row, so these shifts move every projected point by the same
        // clip offset.
        outLightProjectionMatrix.M41 += snapOffsetPixelX;
        outLightProjectionMatrix.M42 += snapOffsetPixelY;

        outFrustumCenter = frustumCenter;
        outMinBounds = new(-radiusX, -radiusY, symMinBounds);
        outMaxBounds = new(radiusX, radiusY, symMaxBounds);
    }

    /// <summary>
    /// Builds a camera-independent orthographic shadow rect for the planetary body
    /// shadow slot. Operates on a fixed <paramref name="inCenter"/> instead of a moving camera frustum.
    /// </summary>
    /// <param name="inCenter">World-space center of the casting body.</param>
    /// <param name="inLightDirection">Sun-toward-scene direction (matches the convention used by <see cref="CalculateShadowMatrices"/>).</param>
    /// <param name="inRadius">Bounding-sphere radius. The rect spans <c>2 * radius</c>.</param>
    /// <param name="inShadowMapResolution">Edge length of the destination shadow texel grid (used for the snap step).</param>
    /// <param name="outLightViewMatrix">Out: look-at matrix from behind the body toward its center.</param>
    /// <param name="outLightProjectionMatrix">Out: orthographic projection spanning <c>[-radius, radius] x [-radius, radius]</c>.</param>
    public static void CalculateStaticShadowMatrices(
        float3 inCenter,
        float3 inLightDirection,
        float inRadius,
        int inShadowMapResolution,
        out float4x4 outLightViewMatrix,
        out float4x4 outLightProjectionMatrix,
        out float outNearPlane,
        out float outFarPlane,
        out float outSize)
    {
        // guard against degenerate inputs.
        inRadius = float.Max(inRadius, 0.0001f);
        float diameter = inRadius * 2f;

        // snap the rect's edge length to the shadow texel grid.
        float texelSize = inShadowMapResolution / diameter;
        outSize = float.Floor(diameter * texelSize) / texelSize;

        // build an orthonormal frame around the (already normalized) sun direction.
        ComputeSafeOrthonormals(inLightDirection, out float3 lightUp, out float3 lightright);

        // view: eye sits behind the body (along -L from center) and looks at its center.
        outLightViewMatrix = float4x4.CreateLookAt(inCenter - inLightDirection * inRadius, inCenter, lightright);
        outNearPlane = 0.01f;
        outFarPlane = diameter;
        outLightProjectionMatrix = float4x4.CreateOrthographic(outSize, outSize, outNearPlane, outFarPlane);
        // Y is negated to match Vulkan's downward clip Y, like the -2 scale in
        // CalculateShadowMatrices.
        outLightProjectionMatrix.M22 *= -1.0f;
    }

    public static void DrawFrustumScreenSpace(
        float4x4 inViewProjection,
        Camera inCamera,
        float2 inViewportPos,
        ImDrawListPtr inDrawList,
        byte4 inColor,
        float inThickness,
        bool inReverseZ = true)
    {
        // transparent fill.
        var line = inColor;
        // A W of 127 is about half of 255, giving a half-transparent fill.
        line.W = 127;
        var transparentFill = line;

        using var frustumSs = SpanOwner<float2>.Allocate(FRUSTUM_CORNER_COUNT);
        using var frustumWs = SpanOwner<float3>.Allocate(FRUSTUM_CORNER_COUNT);

        var ws = frustumWs.Span;
        var ss = frustumSs.Span;

        ComputeFrustumCornersWs(inViewProjection, ws, inReverseZ);

        for (int i = 0; i < FRUSTUM_CORNER_COUNT; ++i)
        {
            ss[i] = inViewportPos + inCamera.EgoToScreen(ws[i]);
        }

        // These are the screen positions of the near and far face centres, and the arrow between
        // them shows the viewing direction.
        float2 center = inViewportPos + inCamera.EgoToScreen((ws[0] + ws[1] + ws[2] + ws[3]) * 0.25f);
        float2 dir = inViewportPos + inCamera.EgoToScreen((ws[4] + ws[5] + ws[6] + ws[7]) * 0.25f);

        inDrawList.AddCircle(center, 4, inColor);
        inDrawList.AddCircle(dir, 10, inColor);
        ImGuiHelper.DrawArrow(inDrawList, center, dir, inColor, 10f);

        // near plane
        inDrawList.AddQuadFilled(ss[0], ss[1], ss[2], ss[3], transparentFill);
        // The far face is outlined only, so the filled near face stays distinguishable.
        inDrawList.AddQuad(ss[4], ss[5], ss[6], ss[7], inColor, inThickness);

        // also draw sides.
        for (int i = 0; i < 4; ++i)
        {
            // Each near corner is joined to the far corner with the same index.
            inDrawList.AddLine(ss[i], ss[i + 4], inColor, inThickness);
        }
    }
}
