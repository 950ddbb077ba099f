/*
 * Holds the per-body GPU state that an ocean shader reads. It has a host-visible uniform buffer
 * with fixed ocean parameters, a second one split into one stride per frame in flight, and one
 * descriptor set per frame binding both buffers plus the height, color and wind images. Create
 * builds all of this and writes every set; UpdateData rewrites only the fixed buffer, and
 * UpdateHeightMapView swaps the height image for one frame's set. Each frame,
 * UpdateTangentFrameData rebuilds a tangent frame under the given normal, adds up how far that
 * point has moved along the ocean surface, and writes the frame vectors, time and per-cascade
 * offsets into that frame's slice. Both buffers stay mapped until Dispose.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using static DORDEREN.Rendering.Utils;
using DORDEREN.Rendering.Water.Data;
using DORDEREN.Rendering.Water.Rendering;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using System;
using System.Diagnostics;


namespace DORDEREN.Atmosphere.Rendering;

/// <summary>
/// Instances come from Create, which sets the private fields through an object initializer; the
/// primary constructor only records the device that Dispose needs.
/// </summary>
public class OceanRenderData(Device device)
{
    // Ocean renderer matrices and data

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Device _device = device;

    /// <summary>
    /// One set per frame index, chosen by the frameIndex passed to UpdateHeightMapView and
    /// WriteDescriptorSet.
    /// </summary>
    public VkDescriptorSet[] OceanDataDescriptorSets = null!;

    /// <summary>
    /// Body mean radius plus ocean level, in the units of MeanRadius; it also turns the angles in
    /// the tangent frame code into arc lengths.
    /// </summary>
    public double OceanRadius;
    public double OceanLevel;
    /// <summary>
    /// Gerstner bound plus the fixed FFT allowance, taken from EstimateMaxDisplacement.
    /// </summary>
    public double MaxDisplacement;
    public double GerstnerMaxDisplacement;
    private const double FFT_MAX_DISPLACEMENT_ESTIMATE = 10.0; // meters; practical upper bound for observable ocean scenarios (Beaufort 9)

    private DescriptorPoolEx _oceanDataDescriptorPool;
    private BufferEx _oceanStaticDataBuffer;
    private BufferEx _oceanDynamicDataBuffer;
    private MappedMemory _oceanStaticDataMemory;
    private MappedMemory _oceanDynamicDataMemory;

    /// <summary>
    /// Ordered height, color, wind, as built in Create; the whole array is written into a
    /// descriptor set each time one is written.
    /// </summary>
    private VkDescriptorImageInfo[] _imageSamplerInfos = null!;
    private VkDescriptorBufferInfo _staticDataBufferInfo;
    private VkDescriptorBufferInfo _dynamicDataBufferInfo;
    private VkSampler _heightMapSampler;

    /// <summary>
    /// Slot of the height image in _imageSamplerInfos, the only slot UpdateHeightMapView
    /// overwrites.
    /// </summary>
    private const int HeightMapImageIndex = 0;

    // Tangent frame stability
    private bool _oceanFrameInitialized = false;
    /// <summary>
    /// The frame axes are kept in planet space; UpdateTangentFrameData turns them into world space
    /// only when it writes the buffer.
    /// </summary>
    private double3 _oceanFrameTangent;
    private double3 _oceanFrameBitangent;
    private double3 _oceanFrameNormal;
    /// <summary>
    /// Starts at zero, so on the first update the normalized origin is zero, the cross product is
    /// zero and no offset is added.
    /// </summary>
    private double3 _oceanFrameOrigin = default;
    /// <summary>
    /// Accumulated surface travel in frame-plane units; it is kept in double because it grows
    /// without bound, and only per-cascade reductions of it reach the GPU.
    /// </summary>
    private double2 _oceanFrameOffset = default;
    /// <summary>
    /// Last per-cascade offsets written, one for each cascade index 0 to 4, kept for CPU-side
    /// reads.
    /// </summary>
    public float2[] CascadeOffsets = new float2[5];

    // Keep alive between frames
    private OceanReference _oceanReference;

    /// <summary>
    /// Adds the fixed 10 m FFT allowance to the Gerstner bound, so a Gerstner bound of 2.5 gives
    /// 12.5.
    /// </summary>
    public static double EstimateMaxDisplacement(OceanReference oceanReference)
    {
        return oceanReference.GerstnerWaves.MaxDisplacement + FFT_MAX_DISPLACEMENT_ESTIMATE;
    }

    public MappedMemory OceanStaticDataMemory => _oceanStaticDataMemory;

    public MappedMemory OceanDynamicDataMemory => _oceanDynamicDataMemory;

    /// <summary>
    /// Unmaps each buffer before disposing it; destroying the pool also frees every descriptor set
    /// allocated from it, so OceanDataDescriptorSets must not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _oceanStaticDataMemory.Unmap();
        _oceanStaticDataBuffer.Dispose();

        _oceanDynamicDataMemory.Unmap();
        _oceanDynamicDataBuffer.Dispose();

        _device.DestroyDescriptorPool(_oceanDataDescriptorPool, VkAllocator.Null);
    }

    public static OceanRenderData Create(AtmosphericBody body,
        OceanReference oceanReference,
        Core.Renderer renderer,
        DescriptorSetLayoutEx oceanDataDescriptorSetLayout, BindingCounts oceanDataBindingCounts,
        int frameCount, VkSampler linearRepeatSampler)
    {
        // A body without a height map gets the blank cubemap, as its render data does.
        var heightMapImageInfo = GetHeightMapImageInfo((body.BodyTemplate.HeightReference?.Get() ?? TextureReference.EmptyCubemap).ImageView, linearRepeatSampler);

        // A missing color or wind texture falls back to PlanetMeshLibrary.BlankWhite, so every
        // image slot is filled.
        var colorImageInfo =  new VkDescriptorImageInfo()
        {
            ImageView = oceanReference.ColorTexture?.Get().ImageView ?? PlanetMeshLibrary.BlankWhite,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Sampler = linearRepeatSampler,
        };

        var windImageInfo = new VkDescriptorImageInfo()
        {
            ImageView = oceanReference.WindWaves.WindTexture?.Get().ImageView ?? PlanetMeshLibrary.BlankWhite,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Sampler = linearRepeatSampler,
        };

        // Both buffers are host-visible and coherent, so CPU writes through the kept mappings need
        // no explicit flush.
        var oceanStaticDataBuffer = renderer.Allocator.CreateBuffer(new()
        {
            Name = "OceanStaticDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = ByteSize.Of<StaticOceanData>(),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });

        // Holds frameCount slices of DynamicOceanDataStride bytes, one per frame in flight.
        var oceanDynamicDataBuffer = renderer.Allocator.CreateBuffer(new()
        {
            Name = "OceanDynamicDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = frameCount * OceanRenderer.DynamicOceanDataStride,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });

        // Every frame's set uses the same layout, so the pool is sized for frameCount copies of
        // the same binding counts.
        Span<BindingCounts> layoutCounts = stackalloc BindingCounts[frameCount];
        layoutCounts.Fill(oceanDataBindingCounts);

        var descriptorPool = Utils.CreateDescriptorPool(renderer, layoutCounts);
        var descriptorSets = new VkDescriptorSet[frameCount];
        for (int i = 0; i < frameCount; i++)
        {
            descriptorSets[i] = renderer.Device.AllocateDescriptorSet(descriptorPool, oceanDataDescriptorSetLayout);
        }

        var oceanRadius = body.MeanRadius + (double)oceanReference.Level;
        var estMaxDisplacement = EstimateMaxDisplacement(oceanReference);

        // The body's height reference may be null; it only supplies the terrain height range
        // written into the static data.
        var staticData = GetOceanDataToWrite(oceanReference, oceanRadius, (double)oceanReference.Level, body.BodyTemplate.HeightReference);
        // The mapping stays open in _oceanStaticDataMemory so that UpdateData can overwrite it
        // later.
        var ocean_data_mapped = oceanStaticDataBuffer.Map();
        ocean_data_mapped.As<StaticOceanData>() = staticData;

        var staticDataBufferInfo = new VkDescriptorBufferInfo()
        {
            Buffer = oceanStaticDataBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<StaticOceanData>(),
        };

        var dynamicDataMapped = oceanDynamicDataBuffer.Map();
        // Zero-fills every frame slice, so a set bound before its first UpdateTangentFrameData
        // reads zeros and not whatever the memory held.
        dynamicDataMapped.AsSpan<float>().Fill(0.0f);

        // The binding covers one stride from offset zero, while UpdateTangentFrameData writes
        // frame N at N times the stride; slices past the first are reached only through an offset
        // supplied when the set is bound.
        var dynamicDataBufferInfo = new VkDescriptorBufferInfo()
        {
            Buffer = oceanDynamicDataBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = OceanRenderer.DynamicOceanDataStride
        };

        var renderData = new OceanRenderData(renderer.Device) 
        {
            OceanDataDescriptorSets = descriptorSets,
            _imageSamplerInfos = [heightMapImageInfo, colorImageInfo, windImageInfo],
            _staticDataBufferInfo = staticDataBufferInfo,
            _dynamicDataBufferInfo = dynamicDataBufferInfo,

            _heightMapSampler = linearRepeatSampler,
            _oceanDataDescriptorPool = descriptorPool,

            _oceanStaticDataBuffer = oceanStaticDataBuffer,
            _oceanStaticDataMemory = ocean_data_mapped,

            _oceanDynamicDataBuffer = oceanDynamicDataBuffer,
            _oceanDynamicDataMemory = dynamicDataMapped,

            OceanRadius = oceanRadius,
            OceanLevel = (double)oceanReference.Level,

            MaxDisplacement = estMaxDisplacement,
            GerstnerMaxDisplacement = oceanReference.GerstnerWaves.MaxDisplacement,

            _oceanReference = oceanReference,
        };

        // Writes all sets once so that each is complete before first use; after this, only
        // UpdateHeightMapView rewrites sets, one at a time.
        for (int i = 0; i < frameCount; ++i)
            renderData.WriteDescriptorSet(renderer, i);

        return renderData;
    }

    /// <summary>
    /// Recomputes radius, level and displacement bounds and overwrites the static buffer in place;
    /// images and descriptor sets are left as they are, so texture changes are not picked up here.
    /// </summary>
    public void UpdateData(Core.Renderer renderer, AtmosphericBody body, OceanReference oceanReference, VkSampler linearRepeatSampler)
    {
        OceanRadius = (float)(body.MeanRadius + (double)oceanReference.Level);
        OceanLevel = (double)oceanReference.Level;
        MaxDisplacement = EstimateMaxDisplacement(oceanReference);
        GerstnerMaxDisplacement = oceanReference.GerstnerWaves.MaxDisplacement;

        _oceanStaticDataMemory.As<StaticOceanData>() = GetOceanDataToWrite(oceanReference, OceanRadius, OceanLevel, body.BodyTemplate.HeightReference);
    }

    /// <summary>
    /// Overwrites the shared height slot but rewrites only the set for frameIndex; the other frames
    /// keep their earlier height view until their own set is rewritten.
    /// </summary>
    public void UpdateHeightMapView(Core.Renderer renderer, VkImageView heightView, int frameIndex)
    {
        _imageSamplerInfos[HeightMapImageIndex] = GetHeightMapImageInfo(heightView, _heightMapSampler);

        WriteDescriptorSet(renderer, frameIndex);
    }

    private static VkDescriptorImageInfo GetHeightMapImageInfo(VkImageView heightView, VkSampler sampler)
    {
        return new VkDescriptorImageInfo()
        {
            ImageView = heightView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Sampler = sampler,
        };
    }

    private void WriteDescriptorSet(Core.Renderer renderer, int frameIndex)
    {
        var descriptorSet = OceanDataDescriptorSets[frameIndex];

        Utils.WriteDescriptorSets(descriptorSet,
            [],
            _imageSamplerInfos,
            [_staticDataBufferInfo],
            [_dynamicDataBufferInfo],
            [],
            renderer);
    }

    /// <summary>
    /// Narrows the doubles into the float fields of the shader struct; a null height reference
    /// gives a terrain range of 0 to 0.
    /// </summary>
    private static StaticOceanData GetOceanDataToWrite(OceanReference oceanReference, double oceanRadius, double oceanLevel, HeightReference heightReference)
    {
        float terrainMinHeight = 0.0f;
        float terrainMaxHeight = 0.0f;

        if (heightReference != null)
        {
            terrainMinHeight = (float)heightReference.Minimum;
            terrainMaxHeight = (float)heightReference.Maximum;
        }

        return new StaticOceanData()
        {
            OceanRadius = (float)oceanRadius,
            OceanLevel = (float)oceanLevel,

            Color = Utils.PackColorUint(oceanReference.ColorRgb),
            TransparencyDepth = (float)oceanReference.TransparencyDepth,
            FoamAmount = (float)oceanReference.WindWaves.FoamAmount,

            Wavelength = (float)oceanReference.GerstnerWaves.Length,
            WaveSpeed = (float)oceanReference.GerstnerWaves.Speed,
            WaveAmplitude = (float)oceanReference.GerstnerWaves.Amplitude,
            WavelengthPersistence = (float)oceanReference.GerstnerWaves.LengthPersistence,
            SpeedPersistence = (float)oceanReference.GerstnerWaves.SpeedPersistence,
            AmplitudePersistence = (float)oceanReference.GerstnerWaves.AmplitudePersistence,
            WaveCount = (int)oceanReference.GerstnerWaves.Count,

            TerrainMinHeight = terrainMinHeight,
            TerrainMaxHeight = terrainMaxHeight,
        };
    }

    // Calculate and Update Ocean Tangent Frame.
    public void UpdateTangentFrameData(double3 worldNormal, int frameIndex, doubleQuat worldToPlanet, doubleQuat planetToWorld, float4x4 billboardMatrix)
    {
        // The world-space normal is turned into planet space, so the frame is expressed relative
        // to the body and not the world.
        _oceanFrameNormal = double3.Transform(worldNormal, worldToPlanet);

        // After the first call, the tangent comes from the previous bitangent crossed with the new
        // normal, so the frame turns smoothly with the normal and is not rebuilt from a fixed axis
        // that could flip it.
        if (_oceanFrameInitialized)
            _oceanFrameTangent = double3.NormalizeOrZero(double3.Cross(_oceanFrameBitangent, _oceanFrameNormal));
        else
        {
            // UnitY is used unless the normal lies within about 8 degrees of the Y axis (|Y| >=
            // 0.99), where the cross product would be too short to normalize reliably; in that
            // case UnitX is used.
            var tangentBase = Math.Abs(_oceanFrameNormal.Y) < 0.99 ? double3.UnitY : double3.UnitX;
            _oceanFrameTangent = double3.NormalizeOrZero(double3.Cross(tangentBase, _oceanFrameNormal));
            _oceanFrameInitialized = true;
        }

        // Recomputing the bitangent from the normal and the tangent keeps all three axes
        // perpendicular to each other on every call.
        _oceanFrameBitangent = double3.NormalizeOrZero(double3.Cross(_oceanFrameNormal, _oceanFrameTangent));

        // position is the point on the ocean sphere under the normal, and delta is how far it has
        // moved since the previous call.
        var position = _oceanFrameNormal * OceanRadius;
        var delta = position - _oceanFrameOrigin;

        // Removing the normal component leaves only the direction of travel within the tangent
        // plane; its length is discarded further down.
        var back_to_tangent_space = delta - double3.Dot(delta, _oceanFrameNormal) * _oceanFrameNormal;
        var planar_offset = new double2(
            double3.Dot(_oceanFrameTangent, back_to_tangent_space),
            double3.Dot(_oceanFrameBitangent, back_to_tangent_space));

        var cross = double3.Cross(double3.NormalizeOrZero(_oceanFrameOrigin), double3.NormalizeOrZero(position));
        // The angle comes from the length of the cross product through asin, which equals the true
        // angle only up to 90 degrees; with a radius of 6,371,000 and a change of 1e-6 rad,
        // arcLength is about 6.37.
        var radiansDeltaApprox = Math.Asin(Math.Clamp(cross.Length(), 0.0, 1.0));
        var arcLength = OceanRadius * radiansDeltaApprox;

        // The planar direction is rescaled to the arc length, so the offset follows distance along
        // the curved surface; a zero direction adds nothing.
        planar_offset = double2.NormalizeOrZero(planar_offset);
        planar_offset *= arcLength;
        _oceanFrameOffset += planar_offset;
        _oceanFrameOrigin = position;

        // Write to UBO
        var worldTangent = double3.Transform(_oceanFrameTangent, planetToWorld);
        var worldBitangent = double3.Transform(_oceanFrameBitangent, planetToWorld);

        // Writes only this frame's slice, which starts at frameIndex times the stride.
        ref var dynamic_data = ref _oceanDynamicDataMemory.Offset(frameIndex * OceanRenderer.DynamicOceanDataStride).As<DynamicOceanData>();

        dynamic_data.FrameTangent = new float4(float3.Pack(ref worldTangent), 0f);
        dynamic_data.FrameBitangent = new float4(float3.Pack(ref worldBitangent), 0f);
        // Time is wrapped at 100,000 seconds because near that value a float still resolves about
        // 0.008 s; larger values would be coarser.
        dynamic_data.FrameNormalAndTime = new float4(float3.Pack(ref worldNormal), (float)(Universe.GetElapsedSeconds() % 100_000.0));

        // The count of five matches the length of CascadeOffsets.
        for (int i = 0; i < 5; i++)
        {
            // Each cascade gets the accumulated offset measured in its own size and passed through
            // GetFractionalPart; for example, 1250 of travel over a 500 cascade gives 2.5 before
            // that reduction.
            var cascade_fraction_offset = Utils.GetFractionalPart(_oceanFrameOffset / OceanFFT.GetCascadeSize(i));
            var cascade_offset = float2.Pack(ref cascade_fraction_offset);
            CascadeOffsets[i] = cascade_offset;

            dynamic_data.CascadeData[i] = new float4(cascade_offset, 0.0f, 0.0f);
        }

        // The planet rotation is narrowed to float and stored as a matrix, next to the caller's
        // billboard matrix.
        dynamic_data.WorldToPlanet = float4x4.CreateFromQuaternion(floatQuat.Pack(ref worldToPlanet));
        dynamic_data.BillboardMatrix = billboardMatrix;
    }

    /// <summary>
    /// Uses the frame from the last UpdateTangentFrameData: the direction comes from projecting
    /// ccfPosition onto the tangent and bitangent, and the length is the arc between the frame
    /// normal and the given normal. A zero projection gives zero, and that includes every call
    /// before the first update, when the axes are still zero.
    /// </summary>
    public double2 GetPlanarPosition(double3 ccfPosition, double3 normal)
    {
        var projected_ccf = new double2(
            double3.Dot(ccfPosition, _oceanFrameTangent),
            double3.Dot(ccfPosition, _oceanFrameBitangent));

        var cross = double3.Cross(_oceanFrameNormal, normal);
        var radiansDeltaApprox = Math.Asin(Math.Clamp(cross.Length(), 0.0, 1.0));
        var arcLength = OceanRadius * radiansDeltaApprox;

        projected_ccf = double2.NormalizeOrZero(projected_ccf);
        projected_ccf *= arcLength;

        return projected_ccf;
    }
}
