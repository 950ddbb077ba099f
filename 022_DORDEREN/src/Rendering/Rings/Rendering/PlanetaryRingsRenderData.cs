/*
 * Fills the per-frame ring uniform data that the shaders read, from the camera's position relative
 * to the ring, the sun position and the planet's mass. UpdateData is the entry point: it works out
 * where the camera projects onto the ring plane, samples the control texture at that radius, then
 * hands the shared intermediate vectors to helpers that write the slab planes, texture detail
 * offsets, mesh tangent frame and orbital scrolling rows into one RingShaderData slot.
 * GenerateChunkInstances separately fills a mapped buffer with seeded random per-instance
 * transforms. Dispose unmaps both mapped buffers before disposing them.
 */
using System;
using Ellatix;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.TextureApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering.Rings.Rendering.ShaderStructs;
using DORDEREN.Rendering.Water.Rendering;
using RenderCore;

namespace DORDEREN.Rendering.Rings.Rendering;

public partial class PlanetaryRingsRenderData
{
	public const int RING_MESH_RANDOMIZATION_CHUNKS = 64;
    /// <summary>
    /// Added to the universe's elapsed seconds before the scrolling maths, so the simulation time
    /// fed to the shaders is never near zero.
    /// </summary>
    public const double INITIAL_SIM_TIME_OFFSET = 10000000;
	
    /// <summary>
    /// Each frame gets its own slot of this size, rounded up so every slot starts on a valid
    /// uniform-buffer offset.
    /// </summary>
    public static readonly ByteSize RingShaderDataStride = ByteSize
                                                                .Of<RingShaderData>()
                                                                .AlignTo(Utils.MinUniformBufferOffsetAlignment);

    private PlanetaryRingsReference _reference;
    private DescriptorSetLayoutEx _descriptorSetLayout;
    private MeshReference[] _meshLods;
    private DescriptorPoolEx _descriptorPool;
    private VkDescriptorSet _descriptorSet;
    private BufferEx _dataBuffer;
    private MappedMemory _memory;
    /// <summary>
    /// Rotation from the ring's local frame into its parent frame; local +Z is used as the ring
    /// normal and local +X as the spin reference axis.
    /// </summary>
    private doubleQuat _orb2ParentCci;
    private double _meshChunkSize;
    private double _meshAreaSize;
    private int _chunkInstanceCount;
    private BufferEx _chunkInstanceBuffer;
    private MappedMemory _chunkInstanceMemory;
    private int _maxViewableMeshes;
    private int _maxViewableImpostors;
    public doubleQuat Orb2ParentCci => _orb2ParentCci;
    public MeshReference[] MeshLods => _meshLods;
    public VkDescriptorSet GetDescriptorSet() => _descriptorSet;
    public double MeshChunkSize => _meshChunkSize;
    public double MeshAreaSize => _meshAreaSize;
    public int ChunkInstanceCount => _chunkInstanceCount;
    public int MaxViewableMeshes => _maxViewableMeshes;
    public int MaxViewableImpostors => _maxViewableImpostors;

    public void UpdateData(double3 ringEgoPosition, int frameIndex, Celestial celestial, double3 sunPosition)
    {
        // Writes into this frame's slot of the mapped buffer, so frames still in flight keep their
        // own data.
        ref var data = ref _memory.Offset(frameIndex * RingShaderDataStride).As<RingShaderData>();
        // W of 0 makes the transform treat the normal as a direction, not a point.
        var ringNormalHcci = double4.Transform(new double4(0, 0, 1, 0), _orb2ParentCci);
        var ringNormalCce = double4.Transform(ringNormalHcci, celestial.GetCci2Cce());
        data.Normal = new float4(float3.Pack(ringNormalCce.XYZ), 0f);
        data.Position = new float4(float3.Pack(ringEgoPosition), 1);
        data.MeshesWindowScrollAndSize = new float4(float3.Zero, (float)_meshChunkSize);
        var cameraPositionRelativeToRingOrigin = double3.Zero - ringEgoPosition;
        // With the camera at the origin, dot(ego, n)·n is the point of the ring mid-plane nearest
        // the camera, expressed relative to the camera.
        var cameraProjectionOnCenterPlane = -double3.Dot(cameraPositionRelativeToRingOrigin,
                                                         ringNormalCce.XYZ) *
                                            ringNormalCce.XYZ;
        // Same point, but relative to the ring centre, so its length is the camera's radius
        // measured in the ring plane.
        var projectedCameraPositionRelativeToRingOrigin = cameraProjectionOnCenterPlane - ringEgoPosition;
        var cameraOrbitalRadius = projectedCameraPositionRelativeToRingOrigin.Length();
        var normalizedProjectedCameraPosition = projectedCameraPositionRelativeToRingOrigin / cameraOrbitalRadius;
        // 0 at the inner edge and 1 at the outer edge; e.g. inner 100, outer 200 and radius 150
        // give 0.5.
        var ringCoord = (cameraOrbitalRadius - _reference.InnerRadius) /
                        (_reference.OuterRadius - _reference.InnerRadius);
        var pixel = SampleRingTexture((float)ringCoord, _reference.ControlTexture.Get().TextureAsset);
        // The green channel of the control texture drives thickness, raymarch step size and render
        // distance together.
        var currentVolumeThickness = double.Lerp(_reference.Volume.MinThickness, _reference.Volume.MaxThickness, pixel.Y);
        var currentRaymarchingStepSize = double.Lerp(_reference.Volume.Step.MinSize, _reference.Volume.Step.MaxSize, pixel.Y);
        var currentVolumetricsRenderDistance = double.Lerp(_reference.Volume.MinRenderDistance, _reference.Volume.MaxRenderDistance, pixel.Y);
        data.VolumetricThickness = (float)currentVolumeThickness;
        data.RaymarchingStepSize = (float)currentRaymarchingStepSize;
        data.VolumetricsRenderDistance = (float)currentVolumetricsRenderDistance;
        SetRingPlaneData(ringEgoPosition, sunPosition, ringNormalCce, cameraProjectionOnCenterPlane, currentVolumeThickness, ref data);
        SetTextureDetailOffsets(projectedCameraPositionRelativeToRingOrigin, ref data);
        SetMeshesTangentFrame(ringNormalCce, normalizedProjectedCameraPosition, ref data);
        SetMeshChunkScrollingData(celestial, cameraOrbitalRadius, cameraProjectionOnCenterPlane,
                                  normalizedProjectedCameraPosition, ringNormalCce, projectedCameraPositionRelativeToRingOrigin, ref data);
    }

    /// <summary>
    /// Linear sampling along the texture's first row, with edge texels clamped. With width 256 and
    /// coord 0.5, samplePos is 127.5, so texels 127 and 128 are blended half and half.
    /// </summary>
    private float4 SampleRingTexture(float coord, TextureAsset textureAsset)
    {
        var width = textureAsset.Texture.Width;
        var dataSpan = textureAsset.Texture.Data;
        var format = textureAsset.Texture.Format.ToVkFormat();
        var samplePos = coord * width - 0.5f;
        var baseIndex = (int)Math.Floor(samplePos);
        var blend = samplePos - baseIndex;
        var x0 = Math.Clamp(baseIndex, 0, width - 1);
        var x1 = Math.Clamp(baseIndex + 1, 0, width - 1);
        var bytesPerTexel = TextureAsset.BytesPerTexel(format);
        var index0 = (int)(x0 * bytesPerTexel);
        var index1 = (int)(x1 * bytesPerTexel);
        
        // The first four bytes of each texel are read as channels and scaled from 0–255 to 0–1.
        var pixel0 = new float4(dataSpan[index0 + 0], dataSpan[index0 + 1], dataSpan[index0 + 2], dataSpan[index0 + 3]) / 255f;
        var pixel1 = new float4(dataSpan[index1 + 0], dataSpan[index1 + 1], dataSpan[index1 + 2], dataSpan[index1 + 3]) / 255f;
        
        return pixel0 + blend * (pixel1 - pixel0);
    }

    /// <summary>
    /// The three axes of the frame are the in-plane tangent (normal × radial direction), the inward
    /// radial direction and the ring normal, with no translation.
    /// </summary>
    private static void SetMeshesTangentFrame(double4 cceNormal,
                                              double3 normalizedProjectedPosition,
                                              ref RingShaderData data)
    {
        var up = double3.Cross(cceNormal.XYZ, normalizedProjectedPosition);
        data.RingTangentFrameToWorld = float4x4.Pack(new double4x4(
                                                                     new double4(up, 0),
                                                                     new double4(-normalizedProjectedPosition, 0),
                                                                     new double4(cceNormal.XYZ, 0),
                                                                     new double4(double3.Zero, 1)));
    }

    private void SetMeshChunkScrollingData(Celestial celestial, double cameraOrbitalRadius, double3 cameraProjectionOnCenterPlane, 
                                           double3 normalizedCameraProjectionOnCenterPlane, double4 cceNormal, 
                                           double3 projectedCameraPositionRelativeToRingOrigin,
                                           ref RingShaderData data)
    {
        // X is the camera's ring radius and Y its signed height from the mid-plane. Divided by
        // chunk size, the fractional part gives the offset within a chunk; e.g. radius 1050 with
        // chunk size 100 gives 0.5.
        var multiplier = new double2(cameraOrbitalRadius, double3.Dot(cameraProjectionOnCenterPlane, cceNormal.XYZ));
        var scaledPos = multiplier / _meshChunkSize;
        var scaledPosFraction = Utils.GetFractionalPart(scaledPos);

        data.ChunkYOffset = (float)scaledPosFraction.X;
        data.ChunkZOffset = (float)scaledPosFraction.Y;

        var hcciSpin = double4.Transform(new double4(1, 0, 0, 0), _orb2ParentCci);
        var cceSpin = double4.Transform(hcciSpin, celestial.GetCci2Cce());
        var cceUp = double3.Cross(cceNormal.XYZ, cceSpin.XYZ);
        // The camera's angle around the ring, measured from the spin axis toward the in-plane
        // perpendicular.
        var prograde = double.Atan2(double3.Dot(normalizedCameraProjectionOnCenterPlane, cceUp),
                                    double3.Dot(normalizedCameraProjectionOnCenterPlane, cceSpin.XYZ));
        var simTime = Universe.GetElapsedTime().Seconds() + INITIAL_SIM_TIME_OFFSET;
        var simTimePrecisionSplit = Utils.SplitDoubleTo4Floats(simTime);

        data.PrecisionSplitSimTime = simTimePrecisionSplit;

        // Each of the 40 rows samples a radius across the mesh area, centred on the camera and
        // shifted by the sub-chunk radial offset. Row 0 sits at −0.4875 times the area size.
        for (var i = 0; i < 40; i++)
        {
            var uv = (i + 0.5) / 40d;
            uv = (uv - 0.5) * _meshAreaSize;
            uv = uv + scaledPosFraction.X * _meshChunkSize;
            var chunkOrbitalRadius = cameraOrbitalRadius - uv;
            // Circular Keplerian speed sqrt(G·M/r), with G the gravitational constant, so inner
            // rows move faster than outer ones.
            var chunkOrbitalSpeed = Math.Sqrt(6.67430e-11 * celestial.Mass / chunkOrbitalRadius);

            var arcLengthTraveled = chunkOrbitalSpeed * simTime;

            var chunkCircumference = 2 * Math.PI * chunkOrbitalRadius;
            var chunkCount = chunkCircumference / (_meshChunkSize * 64d);
            // Rounds the count of 64-chunk windows up to a whole number, so the windows close
            // exactly around the circumference. E.g. circumference 10000 and chunk size 10 give
            // 15.625, rounded to 16, so the stride is 10000/1024 ≈ 9.77.
            var chunkStride = chunkCircumference / (Math.Ceiling(chunkCount) * 64d);
            // Subtracting the camera's angular arc makes travel relative to where the camera sits
            // around the ring.
            var arcOffset = arcLengthTraveled - prograde * chunkOrbitalRadius;
            var chunkTravel = arcOffset / chunkStride;
            var chunkTravelFraction = Utils.GetFractionalPart(chunkTravel);
            // The double modulo keeps negative travel in [0, 64): e.g. −3.2 becomes 60.8, then
            // truncates to 60.
            var wholeWindowStep = Math.Truncate((chunkTravel % 64d + 64d) % 64d);

            var chunkProperties = new float4((float)chunkTravelFraction, (float)chunkStride, (float)wholeWindowStep,
                                              (float)chunkOrbitalSpeed);
            
            data.RingChunkRowProperties[i] = chunkProperties;
        }
    }

    /// <summary>
    /// Places the mid, top and bottom planes of the volume slab at the camera's projection, the
    /// outer two half a thickness along the normal.
    /// </summary>
    private void SetRingPlaneData(double3 ringEgoPosition, double3 sunPosition, double4 cceNormal, 
                                  double3 cameraProjectionOnCenterPlane, double currentVolumetricThickness,
                                  ref RingShaderData data)
    {
        var volThicknessNormal = currentVolumetricThickness * 0.5 * cceNormal.XYZ;
        data.CameraCenteredMidPlane = new float4(float3.Pack(cameraProjectionOnCenterPlane), 1f);
        
        var topPlaneProjectionPos = cameraProjectionOnCenterPlane + volThicknessNormal;
        
        data.CameraCenteredTopPlane = new float4(float3.Pack(topPlaneProjectionPos), 1f);
        
        var bottomPlaneProjectionPos = cameraProjectionOnCenterPlane - volThicknessNormal;
        
        data.CameraCenteredBottomPlane = new float4(float3.Pack(bottomPlaneProjectionPos), 1f);

        var normalizedSunDirCurrentPosition = double3.NormalizeOrZero(sunPosition - ringEgoPosition);
        var cosTheta = double3.Dot(cceNormal.XYZ, normalizedSunDirCurrentPosition);
        
        // The clamp caps the value at 1e5 when the sun lies edge-on to the ring plane.
        data.InvAbsNdotL = (float)(1.0 / double.Max(double.Abs(cosTheta), 1e-5));
        // Picks the top or bottom plane, whichever faces the sun; a cosine of exactly zero leaves
        // the mid-plane.
        var lightFacingPlane = cameraProjectionOnCenterPlane + (double)double.Sign(cosTheta) * volThicknessNormal;
        data.LightFacingPlane = new float4(float3.Pack(lightFacingPlane), 1f);
    }

    private void SetTextureDetailOffsets(double3 projectedCameraPositionRelativeToRingOrigin, ref RingShaderData data)
    {
        var cameraOrbitalRadius = projectedCameraPositionRelativeToRingOrigin.Length();
        
        var ringCoord = (cameraOrbitalRadius - _reference.InnerRadius) / (_reference.OuterRadius - _reference.InnerRadius);
        // Uses the detail scales already held in XY of the data slot, so those must be set before
        // this runs; only ZW is written here.
        var uvScale = new double2(data.TextureDetailScalesAndOffsets.X, data.TextureDetailScalesAndOffsets.Y) * ringCoord;
        var scaledPosFraction = Utils.GetFractionalPart(uvScale);
        data.TextureDetailScalesAndOffsets.ZW = float2.Pack(scaledPosFraction);
    }

    /// <summary>
    /// Seed 0 gives the same instance set on every run. Each matrix holds a random rotation, and
    /// its W holds a position in [0,1)³ plus a scale.
    /// </summary>
    private void GenerateChunkInstances()
    {
        var span = _chunkInstanceMemory.AsSpan<float4x4>();
        var maxRadius = (float)_reference.RingObjects.Size.InMeters();
        var random = new Random(0);
        
        var mean = (float)RingMeshesDistribution.RingMeshesSizeDistributionMean;
        var deviation = (float)RingMeshesDistribution.RingMeshesSizeDistributionDeviation;
        
        for (var i = 0; i < _chunkInstanceCount; i++)
        {
            var rPos = new float3((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble());
            var rRot = new float3((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble()) * MathF.PI * 2f;
            // A Gaussian size capped at 1, then scaled to the ring objects' size in metres.
            var scale = float.Min(GaussianNoiseUtils.RandomGaussianValue(random, mean, deviation), 1f) * maxRadius;
            var yawPitchRoll = floatQuat.CreateFromYawPitchRoll(rRot.X, rRot.Y, rRot.Z);
            var matrix = float4x4.CreateFromQuaternion(yawPitchRoll);
            matrix.W = new float4(rPos.XYZ, scale);
            span[i] = matrix;
        }
    }

    /// <summary>
    /// Mapped memory is unmapped before its buffer is disposed; the descriptor pool is disposed
    /// along with them.
    /// </summary>
    public void Dispose()
    {
        _memory.Unmap();
        _dataBuffer.Dispose();
        
        _descriptorPool.Dispose();
        _chunkInstanceMemory.Unmap();
        _chunkInstanceBuffer.Dispose();
    }
}
