using System;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Atmosphere.Rendering.ShaderStructs;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN.Atmosphere.Rendering;
#nullable disable

public partial class CloudShadowVolume : IDisposable
{
    public DescriptorSetLayoutEx GetShadowVolumeDescriptorSetLayout() => _shadowVolumeDescriptorSetLayout;
    public const int SHADOW_VOLUME_HORIZONTAL_RESOLUTION = 256;
    public const int SHADOW_VOLUME_VERTICAL_RESOLUTION = 32;
    /// <summary>
    /// Direct slices refreshed per frame when there is no full rebuild.
    /// </summary>
    public const int SHADOW_VOLUME_HORIZONTAL_SLICES_PER_FRAME = 24;
    public const int AMBIENT_VOLUME_HORIZONTAL_SLICES_PER_FRAME = 8;
    public const int SHADOW_VOLUME_THREAD_GROUP_SIZE = 8;
    /// <summary>
    /// Resample when the origin or render distance moves more than 20% of the smaller render
    /// distance.
    /// </summary>
    public const double RESAMPLING_THRESHOLD = 0.2;
    /// <summary>
    /// Past 75% of that distance, resampling is skipped and every slice is regenerated.
    /// </summary>
    public const double FULL_REBUILD_THRESHOLD = 0.75;

    /// <summary>
    /// Strides are rounded up to the uniform-buffer offset alignment because frameIndex * stride is
    /// used as a dynamic offset. Example: a 200-byte struct with 256-byte alignment gets a 256-byte
    /// stride.
    /// </summary>
    public static readonly ByteSize ResamplingDataStride = ByteSize.Of<CloudShadowVolumeResamplingData>().AlignTo(DORDEREN.Rendering.Utils.MinUniformBufferOffsetAlignment);
    public static readonly ByteSize ShadowVolumeDataStride = ByteSize.Of<CloudShadowVolumeData>().AlignTo(DORDEREN.Rendering.Utils.MinUniformBufferOffsetAlignment);

    private readonly Core.Renderer _renderer;
    private readonly ShaderReference _shadowVolumeCS;
    private readonly ShaderReference _shadowVolumeResampleCS;
    private readonly VkSampler _pointClampSampler;
    private readonly VkSampler _linearClampSampler;
    private ComputePipelineWrapper _shadowVolumeResamplingFlipWrapper;
    private ComputePipelineWrapper _shadowVolumeResamplingFlopWrapper;

    private int _frameCount;
    private RenderImage _shadowVolumeFlip;
    private RenderImage _shadowVolumeFlop;
    private RenderImage _ambientVolumeFlip;
    private RenderImage _ambientVolumeFlop;
    /// <summary>
    /// Selects which image pair is current. A resample toggles it, and readers must follow it
    /// through GetShadowVolumeDescriptorSet and CloudShadowVolumeIndex.
    /// </summary>
    private bool _shadowVolumeUseFlip = true; // If false, use flop

    // Push constants
    private CloudShadowVolumePushConsts _shadowVolumePushConstants;
    private VkPushConstantRange _shadowVolumePushConstantRange;

    // Layouts, pools, and sets
    private DescriptorSetLayoutEx _shadowVolumeDescriptorSetLayout;
    private DescriptorSetLayoutEx _shadowVolumeResamplingDescriptorSetLayout;
    private DescriptorPoolEx _shadowVolumeDescriptorPool; // Used to write both cloud shadow volume images (flip and flop) to their layout
    private DescriptorPoolEx _shadowVolumeResamplingDescriptorPool;
    private VkDescriptorSet _shadowVolumeFlipDescriptorSet;
    private VkDescriptorSet _shadowVolumeFlopDescriptorSet;
    private VkDescriptorSet _shadowVolumeResamplingDescriptorSet;

    // Buffers
    private BufferEx _shadowVolumeDataBuffers;
    private BufferEx _shadowVolumeResamplingDataBuffers;
    private MappedMemory _shadowVolumeDataMemory;
    private MappedMemory _shadowVolumeResamplingDataMemory;

    // Layer data descriptor set layout is buffer and does not need to be recreated per layer
    private DescriptorSetLayoutEx _cloudLayerDataDescriptorSetLayout;
    private RenderImage _worleyNoise3dTarget;

    // Generate shadow volume
    private int _shadowVolumeSliceToUpdate;
    private int _ambientVolumeSliceToUpdate;

    // Resample shadow volume
    private float _currentRenderDistance; // Geometric distance from camera to edge of physical cloud disk. Different per planet.
    private float _bottomRadius;
    private float _topRadius;

    // Resample math
    private double4x4 _shadowVolumeToPlanet;
    private double4x4 _anchorPlanetToCloudRotation; // Rotation of the slowest rotating cloud layer, used to calculate relative rotation between cloud layers
    private CloudLayerRenderData _anchorLayer; // Reference to slowest planet rotating cloud layer
    private bool _shadowVolumeTransformInitialized;

    // References
    private readonly SunShadowTechnique _sunShadow;
    private readonly GpuTextureSystem _textureSystem;

    public VkDescriptorSet GetShadowVolumeDescriptorSet() => _shadowVolumeUseFlip ? _shadowVolumeFlipDescriptorSet : _shadowVolumeFlopDescriptorSet;
    public VkImageView GetShadowVolumeFlipImageView() => _shadowVolumeFlip.ImageView;
    public VkImageView GetShadowVolumeFlopImageView() => _shadowVolumeFlop.ImageView;

    public CloudShadowVolume(Core.Renderer renderer, int frameCount, SunShadowTechnique sunShadow, GpuTextureSystem textureSystem)
    {
        DeviceEx device = renderer.Device;
        _renderer = renderer;
        _frameCount = frameCount;
        _sunShadow = sunShadow;
        _textureSystem = textureSystem;
        _pointClampSampler = device.CreateSampler(Presets.Sampler.SamplerPointClamped);
        _linearClampSampler = device.CreateSampler(Presets.Sampler.SamplerLinearClamped);
        _shadowVolumeCS = ModLibrary.Get<ShaderReference>("CloudShadowVolumeCompute");
        _shadowVolumeResampleCS = ModLibrary.Get<ShaderReference>("ResampleShadowVolumesCompute");
    }

    /// <summary>
    /// Must run before CreateLayerPipelines, which reads the layer layout and Worley noise target
    /// stored here. The targets are built first because the wrappers below capture the images.
    /// </summary>
    public void Build(DescriptorSetLayoutEx cloudLayerDataDescriptorSetLayout, RenderImage worleyNoise3dTarget)
    {
        BuildRenderTargets();
        CreateShadowVolumeDescriptors();
        _cloudLayerDataDescriptorSetLayout = cloudLayerDataDescriptorSetLayout;
        _worleyNoise3dTarget = worleyNoise3dTarget;
        // Used when flop is current: it writes the flip images from the flop images, as MoveVolume
        // selects it.
        _shadowVolumeResamplingFlipWrapper = new ComputePipelineWrapper(
            [_shadowVolumeFlip, _ambientVolumeFlip],
            [], // Outputs unnecessary here
            [_shadowVolumeFlop, _ambientVolumeFlop],
            [],
            _shadowVolumeResampleCS,
            [_shadowVolumeResamplingDescriptorSetLayout],
            [],
            _frameCount,
            _renderer,
            "ShadowVolume.ShadowVolumeResamplingFlip",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute
        );

        // Used when flip is current: it writes the flop images from the flip images.
        _shadowVolumeResamplingFlopWrapper = new ComputePipelineWrapper(
            [_shadowVolumeFlop, _ambientVolumeFlop],
            [], // Outputs unnecessary here
            [_shadowVolumeFlip, _ambientVolumeFlip],
            [],
            _shadowVolumeResampleCS,
            [_shadowVolumeResamplingDescriptorSetLayout],
            [],
            _frameCount,
            _renderer,
            "ShadowVolume.ShadowVolumeResamplingFlop",
            _pointClampSampler,
            _linearClampSampler,
            VkShaderStageFlags.Compute
        );
    }

    public void CreateLayerPipelines(CloudLayerRenderData layerData)
    {
        // Four variants per layer (direct or ambient, flip or flop) let the current pair be chosen
        // without rebinding images.
        layerData.ShadowVolumeDirectFlipPipeline = CreateShadowVolumePipeline(layerData, false, true);
        layerData.ShadowVolumeDirectFlopPipeline = CreateShadowVolumePipeline(layerData, false, false);
        layerData.ShadowVolumeAmbientFlipPipeline = CreateShadowVolumePipeline(layerData, true, true);
        layerData.ShadowVolumeAmbientFlopPipeline = CreateShadowVolumePipeline(layerData, true, false);
    }

    private unsafe ComputePipelineWrapper CreateShadowVolumePipeline(CloudLayerRenderData layerData, bool ambient, bool flip)
    {
        // Calculate specialization constants
        RenderImage target = ambient ? flip ? _ambientVolumeFlip : _ambientVolumeFlop : flip ? _shadowVolumeFlip : _shadowVolumeFlop;
        VolumetricCloudReference cloudData = layerData.GetCloudLayerReference().VolumetricCloud;
        ByteSize sizeOfInt = ByteSize.Of<int>();
        // Entry i pairs with constValues[i] at byte offset i * 4. Nine constants give offsets 0 to
        // 32 and a DataSize of 36 bytes. Reordering either list without the other silently swaps
        // shader features.
        ReadOnlySpan<int> specializationConsts = stackalloc int[]
        {
            SpecializationConstant.SHADOW_VOLUME_AMBIENT,
            SpecializationConstant.USES_FLOW_MAP,
            SpecializationConstant.SINGLE_NOISE_SCALE,
            SpecializationConstant.USES_VOLUMETRIC_TEXTURE,
            SpecializationConstant.VOLUMETRIC_COLOR_IS_CUBEMAP,
            SpecializationConstant.VOLUMETRIC_TEXTURE_IS_SINGLE_CHANNEL,
            SpecializationConstant.VOLUMETRIC_TEXTURE_IS_CUBEMAP,
            SpecializationConstant.DETAIL_TEXTURE_IS_CUBEMAP,
            SpecializationConstant.DETAIL_SELECTOR_TEXTURE_IS_CUBEMAP
        };
        VkSpecializationMapEntry* specializationMapEntries = stackalloc VkSpecializationMapEntry[specializationConsts.Length];
        for (int i = 0; i < specializationConsts.Length; i++)
        {
            specializationMapEntries[i] = new VkSpecializationMapEntry
            {
                ConstantID = specializationConsts[i],
                Offset = (ByteSize32)(i * sizeOfInt), // Multiply by size of int
                Size = sizeOfInt
            };
        }
        int[] constValues = [
            ambient ? 1 : 0,
            cloudData.VolumetricsFlowMap != null ? 1 : 0,
            layerData.SingleNoiseScale ? 1 : 0,
            cloudData.VolumetricsColorMap != null ? 1 : 0,
            layerData.VolumetricColorIsCubemap ? 1 : 0,
            layerData.VolumetricTextureIsSingleChannel ? 1 : 0,
            layerData.VolumetricTextureIsCubemap ? 1 : 0,
            layerData.DetailTextureIsCubemap ? 1 : 0,
            layerData.DetailSelectorTextureIsCubemap ? 1 : 0,
        ];
        // specializationInfo holds raw pointers into the stackalloc map entries and the pinned
        // constValues array, so the wrapper must be constructed inside this fixed block; the
        // pointers are invalid once the method returns.
        fixed (int* specConsts = constValues)
        {
            VkSpecializationInfo specializationInfo = new()
            {
                MapEntryCount = specializationConsts.Length,
                MapEntries = specializationMapEntries,
                DataSize = sizeOfInt * specializationConsts.Length,
                Data = specConsts
            };

            // Creating pipline for specific volume target
            string ambientString = ambient ? "Ambient" : "Direct";
            string flipString = flip ? "Flip" : "Flop";
            return new ComputePipelineWrapper(
                [target],
                [], // Output unnecessary here
                [], // Not resampling
                [_worleyNoise3dTarget],
                _shadowVolumeCS,
                [_cloudLayerDataDescriptorSetLayout, _textureSystem.Layout],
                [_shadowVolumePushConstantRange],
                _frameCount,
                _renderer,
                $"ShadowVolume.{ambientString}{flipString}",
                _pointClampSampler,
                _linearClampSampler,
                VkShaderStageFlags.Compute,
                [],
                [],
                specializationInfo
            );
        }
    }


    /// <summary>
    /// Blocks on a fence until the clears finish, so this belongs only at build time, not per
    /// frame.
    /// </summary>
    private unsafe void BuildRenderTargets()
    {
        // Allocate temporary command buffer to create image and clear it
        DeviceEx device = _renderer.Device;
        CommandBuffer tempCommandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo()
        {
            CommandPool = _renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary
        });
        // Each 256×256×32 R16 volume holds 2,097,152 texels × 2 bytes = 4 MiB, or 16 MiB for the
        // four.
        var volumeFormat = VkFormat.R16Sfloat;

        // It is not always the best idea to use 256 x 256 x 32 when the current viewport is small or far from planet
        VkExtent3D volumeExtent = new(SHADOW_VOLUME_HORIZONTAL_RESOLUTION, SHADOW_VOLUME_HORIZONTAL_RESOLUTION, SHADOW_VOLUME_VERTICAL_RESOLUTION);
        _shadowVolumeFlip = RenderImage.CreateVolumeStorage(_renderer, "Cloud Shadow Volume Shadow Flip", volumeExtent, volumeFormat);
        _shadowVolumeFlop = RenderImage.CreateVolumeStorage(_renderer, "Cloud Shadow Volume Shadow Flop", volumeExtent, volumeFormat);
        _ambientVolumeFlip = RenderImage.CreateVolumeStorage(_renderer, "Cloud Shadow Volume Ambient Flip", volumeExtent, volumeFormat);
        _ambientVolumeFlop = RenderImage.CreateVolumeStorage(_renderer, "Cloud Shadow Volume Ambient Flop", volumeExtent, volumeFormat);

        // Make and submit image barriers
        tempCommandBuffer.Begin();
        BarrierBatch imageBarriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);
        // ClearColorImage requires TransferDstOptimal, so the images are moved to it before
        // clearing.
        imageBarriers.Add(_shadowVolumeFlip, ImageBarrierInfo.Presets.TransferDst);
        imageBarriers.Add(_shadowVolumeFlop, ImageBarrierInfo.Presets.TransferDst);
        imageBarriers.Add(_ambientVolumeFlip, ImageBarrierInfo.Presets.TransferDst);
        imageBarriers.Add(_ambientVolumeFlop, ImageBarrierInfo.Presets.TransferDst);
        imageBarriers.SubmitAndFlush(tempCommandBuffer);

        // Clear from UNDEFINED and change to GENERAL
        VkClearColorValue clearColorValue = new() { Float32 = float4.Zero };
        tempCommandBuffer.ClearColorImage(_shadowVolumeFlip.Image, VkImageLayout.TransferDstOptimal, &clearColorValue, [_shadowVolumeFlip.GetFullRange()]);
        tempCommandBuffer.ClearColorImage(_shadowVolumeFlop.Image, VkImageLayout.TransferDstOptimal, &clearColorValue, [_shadowVolumeFlop.GetFullRange()]);
        tempCommandBuffer.ClearColorImage(_ambientVolumeFlip.Image, VkImageLayout.TransferDstOptimal, &clearColorValue, [_ambientVolumeFlip.GetFullRange()]);
        tempCommandBuffer.ClearColorImage(_ambientVolumeFlop.Image, VkImageLayout.TransferDstOptimal, &clearColorValue, [_ambientVolumeFlop.GetFullRange()]);
        // Moves the images to storage read/write for the compute passes.
        imageBarriers.Add(_shadowVolumeFlip, ImageBarrierInfo.Presets.StorageReadWriteC);
        imageBarriers.Add(_shadowVolumeFlop, ImageBarrierInfo.Presets.StorageReadWriteC);
        imageBarriers.Add(_ambientVolumeFlip, ImageBarrierInfo.Presets.StorageReadWriteC);
        imageBarriers.Add(_ambientVolumeFlop, ImageBarrierInfo.Presets.StorageReadWriteC);
        imageBarriers.SubmitAndFlush(tempCommandBuffer);
        tempCommandBuffer.End();

        // Submit
        VkFence fence = device.CreateFence(new VkFenceCreateInfo());
        _renderer.Graphics.Submit([], [], [tempCommandBuffer], [], fence);
        // The command buffer and fence may be freed only after the GPU has finished with them.
        device.WaitForFence(fence, -1);
        device.DestroyFence(fence);
        device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, [tempCommandBuffer]);
    }

    /// <summary>
    /// Helper to submit the volume image barriers. inUseFlip is used to switch between the previous and current flip/flop pair.
    /// inBothPairs (when true) is used to submit barriers for both pairs of images.
    /// </summary>
    private void SubmitVolumeBarriers(CommandBuffer inCommandBuffer, bool inUseFlip, bool inBothPairs = false)
    {
        BarrierBatch imageBarriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);
        if (inBothPairs)
        {
            imageBarriers.Add(_shadowVolumeFlip, ImageBarrierInfo.Presets.StorageReadWriteFc);
            imageBarriers.Add(_ambientVolumeFlip, ImageBarrierInfo.Presets.StorageReadWriteFc);
            imageBarriers.Add(_shadowVolumeFlop, ImageBarrierInfo.Presets.StorageReadWriteFc);
            imageBarriers.Add(_ambientVolumeFlop, ImageBarrierInfo.Presets.StorageReadWriteFc);
        }
        else
        {
            imageBarriers.Add(inUseFlip ? _shadowVolumeFlip : _shadowVolumeFlop, ImageBarrierInfo.Presets.StorageReadWriteFc);
            imageBarriers.Add(inUseFlip ? _ambientVolumeFlip : _ambientVolumeFlop, ImageBarrierInfo.Presets.StorageReadWriteFc);
        }
        imageBarriers.SubmitAndFlush(inCommandBuffer);
    }

    /// <summary>
    /// Returns a world matrix using upVector as the Z axis and origin as translation
    /// </summary>
    public static double4x4 GetShadowVolumeWorldMatrix(double3 upVector, double3 origin)
    {
        // Build world matrix with upVector as the Z axis
        double3 absUp = double3.Abs(upVector);
        double3 axis;

        if (absUp.X <= absUp.Y && absUp.X <= absUp.Z)
            axis = new(1, 0, 0);
        else if (absUp.Y <= absUp.Z)
            axis = new(0, 1, 0);
        else
            axis = new(0, 0, 1);

        // Calculate right and forward
        double3 right = double3.NormalizeOrZero(double3.Cross(axis, upVector));
        double3 forward = double3.Cross(upVector, right);
        return new(
            right.X, right.Y, right.Z, 0d,
            forward.X, forward.Y, forward.Z, 0d,
            upVector.X, upVector.Y, upVector.Z, 0d,
            origin.X, origin.Y, origin.Z, 1d
        );
    }

    private static double3 GetVolumeOrigin(double4x4 volumeToWorld)
    {
        // Local origin transformed by volumeToWorld, i.e. the translation of the matrix
        return double4.Transform(new double4(double3.Zero, 1d), volumeToWorld).XYZ;
    }

    /// <summary>
    /// Requires at least one non-null entry; null entries are skipped. On equal speeds the
    /// earlier layer wins, since the comparison is strict.
    /// </summary>
    private static CloudLayerRenderData GetShadowVolumeAnchorLayer(CloudLayerRenderData[] layersRenderData)
    {
        // Shadow volume differs from the dome depth cloud shadows. It tends to drift using any single cloud layer cell coordinate.
        // In order to address this and keep a single transform for it, the slowest rotating cloud layer is used.
        // Relative rotations between the buffers can be calculated by applying the rotation to the old and back to the new.
        CloudLayerRenderData anchorLayer = layersRenderData[0];
        for (int i = 1; i < layersRenderData.Length; i++)
        {
            if (layersRenderData[i] != null && (anchorLayer == null || layersRenderData[i].AngularRotationSpeedLength < anchorLayer.AngularRotationSpeedLength))
            {
                anchorLayer = layersRenderData[i];
            }
        }

        return anchorLayer;
    }

    private static double4x4 GetPlanetToCloudRotation(CloudLayerRenderData layerRenderData)
    {
        double3 cloudRotation = layerRenderData.AngularRotationSpeed * Universe.GetElapsedSeconds();
        doubleQuat cloudToPlanetQuat = doubleQuat.CreateFromYawPitchRoll(cloudRotation.X, cloudRotation.Y, cloudRotation.Z);
        return double4x4.CreateFromQuaternion(cloudToPlanetQuat);
    }

    private void RotateShadowVolumeWithAnchor(double4x4 anchorPlanetToCloudRotation)
    {
        // Applying relative rotation between cloudLayers
        // Maintains previous cellcoordinate from last anchor frame. Does not allow drifting, as long as imprecision is within threshold
        double4x4.Invert(anchorPlanetToCloudRotation, out double4x4 newToPrevious);
        // Undoes this frame's anchor rotation and reapplies last frame's, so the volume turns by
        // exactly the anchor's change since the previous call.
        _shadowVolumeToPlanet *= _anchorPlanetToCloudRotation * newToPrevious;
    }

    /// <summary>
    /// Example: camera at 10000, planet radius 6000 and top cloud radius 6010 give a render
    /// distance of 8000 and a sin of 0.8. The cap adds sqrt(6010² - 6000²) ≈ 346.6, giving a render
    /// radius ≈ 6677.2 and a returned distance ≈ 3322.8.
    /// </summary>
    private static double GetShadowVolumeDistanceFromPlanet(double cameraDistanceFromPlanet, double planetRadius, float maxCloudRadius, out double renderDistance)
    {
        // Right triangle to circumscribe planet sphere between planet center, camera, and intersection between line camera and planet. 
        // No flat plane assumption here, use proper circumscribed sphere math
        // Use front face to of cloud shadow volume (longest cylinder face ray) to guarantee the covering of the whole cylinder and make sure volume starts outside cloud volume
        double renderDistance_ = double.Sqrt(cameraDistanceFromPlanet * cameraDistanceFromPlanet - planetRadius * planetRadius);
        renderDistance = renderDistance_;
        double planetToCamSin = renderDistance_ / cameraDistanceFromPlanet; // Irrelevant if planetRadius > cameraDistanceFromPlanet as long as caller made sure these invariants were held
        double capAheadDistance = renderDistance_ + double.Sqrt(double.Max(maxCloudRadius * maxCloudRadius - planetRadius * planetRadius, 0d));
        double renderRadius = planetToCamSin * capAheadDistance; // Orthogonal distance from anchor centerline to farthest point of physical cloud mesh (edge of disk, not end of renderDistance of cloud shadow projector)
        return cameraDistanceFromPlanet - renderRadius;
    }

    // Optionally done before or after frame workload cmd buffer submit
    public void UpdateVolumes(CommandBuffer inCommandBuffer, int frameIndex, CloudLayerRenderData[] layersRenderData, Viewport inViewport, AtmosphericBody atmosphericBody, double3 planetRelativeCameraPosition)
    {
        int inViewportIndex = inViewport.Index;

        // Barrier make write back to read access
        SubmitVolumeBarriers(inCommandBuffer, _shadowVolumeUseFlip, true);

        // Update anchor layer, anchor to previous position, rotate relatively
        CloudLayerRenderData anchorLayer = GetShadowVolumeAnchorLayer(layersRenderData);
        double4x4 anchorPlanetToCloudRotation = GetPlanetToCloudRotation(anchorLayer);
        // The relative rotation is applied only when the anchor is unchanged.
        // _anchorPlanetToCloudRotation belongs to the previous anchor layer, and applying it after
        // a switch would jolt the volume.
        if (_shadowVolumeTransformInitialized && anchorLayer == _anchorLayer)
        {
            RotateShadowVolumeWithAnchor(anchorPlanetToCloudRotation);
        }

        // Get camera-relative matrices
        doubleQuat planetOrientation = atmosphericBody.GetCce2Ccf();
        double4x4 planetToPlanet = double4x4.CreateFromQuaternion(planetOrientation);
        double4x4 cameraEgoToPlanetCcf = double4x4.CreateTranslation(planetRelativeCameraPosition) * planetToPlanet;

        // Calculate circumscribed sphere values, i.e. render distance and origin.
        float minCloudRadius = float.PositiveInfinity; // Cloud layers should not intersect. Cloud dome grids have depth buffer hole view occlusion at lower altitudes.
        // An empty layer array would leave these at ±infinity, but GetShadowVolumeAnchorLayer
        // already requires at least one layer.
        float maxCloudRadius = float.NegativeInfinity;
        foreach (var layer in layersRenderData)
        {
            if (layer == null)
                continue;
            minCloudRadius = MathF.Min(layer.BottomRadius, minCloudRadius);
            maxCloudRadius = MathF.Max(layer.TopRadius, maxCloudRadius);
        }
        double cameraMagnitude = planetRelativeCameraPosition.Length();
        double meanRadius = atmosphericBody.MeanRadius;
        // meanRadius is only lowered after this, so the camera stays at least 2.5 km above the
        // radius passed below, keeping the tangent square root positive.
        cameraMagnitude = double.Max(cameraMagnitude, meanRadius + 2_500d); // Make sure camera is not inside the planet. At least 2.5 km above the mean radius (0 AMSL).
        meanRadius = double.Min(meanRadius, minCloudRadius); // Make sure cloud shadow volume origin is not inside the planet either
        double desiredShadowVolumeDistance = GetShadowVolumeDistanceFromPlanet(cameraMagnitude, meanRadius, maxCloudRadius, out double renderDistance);

        // Lock up vector, produce origin
        double3 upVector = double4.Transform(new double4(double3.Zero, 1d), cameraEgoToPlanetCcf).XYZ;
        double3 origin = double3.NormalizeOrZero(upVector) * desiredShadowVolumeDistance;
        double4x4 desiredShadowVolumeToPlanet = GetShadowVolumeWorldMatrix(double3.NormalizeOrZero(origin), origin);
        double4x4.Invert(cameraEgoToPlanetCcf, out double4x4 planetCcfToCameraEgo);

        // Full rebuild if _shadowVolumeTransformInitialized is false
        bool fullRebuild = !_shadowVolumeTransformInitialized;
        if (!_shadowVolumeTransformInitialized)
        {
            _shadowVolumeToPlanet = desiredShadowVolumeToPlanet;
            _currentRenderDistance = (float)renderDistance;
            _bottomRadius = minCloudRadius;
            _topRadius = maxCloudRadius;
            _shadowVolumeTransformInitialized = true;
        }
        else
        {
            fullRebuild = MoveVolume(inCommandBuffer, frameIndex, desiredShadowVolumeToPlanet, (float)renderDistance, planetCcfToCameraEgo, minCloudRadius, maxCloudRadius, inViewportIndex);
        }

        // Stored after MoveVolume so that next frame's RotateShadowVolumeWithAnchor compares
        // against this frame's rotation.
        _anchorLayer = anchorLayer;
        _anchorPlanetToCloudRotation = anchorPlanetToCloudRotation;
        UpdateVolumeDensity(inCommandBuffer, frameIndex, layersRenderData, planetCcfToCameraEgo, minCloudRadius, maxCloudRadius, inViewportIndex, fullRebuild);
    }

    /// <summary>
    /// Returns true only for a full rebuild. Inside the resampling threshold nothing is written and
    /// the stored transform is kept, so small per-frame drifts add up against the last committed
    /// transform until they cross the threshold.
    /// </summary>
    private bool MoveVolume(CommandBuffer inCommandBuffer, int frameIndex, double4x4 desiredShadowVolumeToPlanet, float renderDistance, double4x4 planetCcfToCameraEgo, float minCloudRadius, float maxCloudRadius, int viewportIndex)
    {
        double3 previousShadowVolumeCenter = GetVolumeOrigin(_shadowVolumeToPlanet);
        double3 desiredShadowVolumeCenter = GetVolumeOrigin(desiredShadowVolumeToPlanet);
        double deltaOriginLength = (desiredShadowVolumeCenter - previousShadowVolumeCenter).Length();
        float deltaRenderDistance = float.Abs(renderDistance - _currentRenderDistance);
        // The smaller of the old and new distances is used so that the thresholds shrink as the
        // camera approaches the planet.
        float previousShadowVolumeDistance = float.Min(renderDistance, _currentRenderDistance); // Use smaller of the two to compare against
        // Example: a render distance of 8000 gives a resampling threshold of 1600 and a
        // full-rebuild threshold of 6000.
        double resamplingThreshold = previousShadowVolumeDistance * RESAMPLING_THRESHOLD;
        // Any change in the cloud radii forces at least a resample, even with no movement. The
        // float comparison is exact.
        if (deltaOriginLength <= resamplingThreshold && deltaRenderDistance <= resamplingThreshold && minCloudRadius == _bottomRadius && maxCloudRadius == _topRadius)
        {
            return false;
        }

        double rebuildThreshold = previousShadowVolumeDistance * FULL_REBUILD_THRESHOLD;
        bool fullRebuild = deltaOriginLength > rebuildThreshold || deltaRenderDistance > rebuildThreshold;
        if (!fullRebuild)
        {
            // Writes into the pair that is not current, sampling from the current one. The toggle
            // below then makes the newly written pair current for the density update that follows.
            ComputePipelineWrapper resampleWrapper = _shadowVolumeUseFlip ? _shadowVolumeResamplingFlopWrapper : _shadowVolumeResamplingFlipWrapper;
            // Each frame in flight has its own slot at frameIndex * stride, so a frame still on
            // the GPU does not see its data overwritten. The same offset is passed as the dynamic
            // offset when binding.
            ref CloudShadowVolumeResamplingData resamplingData = ref _shadowVolumeResamplingDataMemory.Offset(frameIndex * ResamplingDataStride).As<CloudShadowVolumeResamplingData>();
            double4x4 previousShadowVolumeMatrix = _shadowVolumeToPlanet * planetCcfToCameraEgo;
            double4x4 desiredShadowVolumeMatrix = desiredShadowVolumeToPlanet * planetCcfToCameraEgo;
            double3 previousVolumeOrigin = GetVolumeOrigin(previousShadowVolumeMatrix);
            double3 desiredVolumeOrigin = GetVolumeOrigin(desiredShadowVolumeMatrix);
            resamplingData.PreviousVolumeOrigin = new float4(float3.Pack(previousVolumeOrigin), 1f);
            resamplingData.CurrentVolumeOrigin = new float4(float3.Pack(desiredVolumeOrigin), 1f);
            double4x4.Invert(previousShadowVolumeMatrix, out double4x4 worldToPreviousVolume);
            resamplingData.CurrentVolumeToWorld = float4x4.Pack(desiredShadowVolumeMatrix);
            resamplingData.WorldToPreviousVolume = float4x4.Pack(worldToPreviousVolume);
            resamplingData.PreviousBottomVolumeRadius = _bottomRadius;
            resamplingData.PreviousTopVolumeRadius = _topRadius;
            resamplingData.CurrentBottomVolumeRadius = minCloudRadius;
            resamplingData.CurrentTopVolumeRadius = maxCloudRadius;
            resampleWrapper.BindPipeline(inCommandBuffer, viewportIndex, [_shadowVolumeResamplingDescriptorSet], [(ByteSize32)(frameIndex * ResamplingDataStride)]);
            int threadGroups = Utils.GetComputeThreadGroups1D(SHADOW_VOLUME_HORIZONTAL_RESOLUTION, SHADOW_VOLUME_THREAD_GROUP_SIZE);
            inCommandBuffer.Dispatch(threadGroups, threadGroups, SHADOW_VOLUME_VERTICAL_RESOLUTION);

            // Barrier make writes to this target accessible
            SubmitVolumeBarriers(inCommandBuffer, !_shadowVolumeUseFlip); // Flip tagging is opposite because barriers are for the prior write target!
            _shadowVolumeUseFlip = !_shadowVolumeUseFlip;
        }

        // The transform is committed for both a resample and a full rebuild. A full rebuild skips
        // resampling because the density pass then rewrites all 256 slices.
        _shadowVolumeToPlanet = desiredShadowVolumeToPlanet;
        _currentRenderDistance = renderDistance;
        _bottomRadius = minCloudRadius;
        _topRadius = maxCloudRadius;
        return fullRebuild;
    }

    /// <summary>
    /// Writes this frame's slot of the volume data and the lighting globals, then dispatches
    /// density for every layer into the current pair.
    /// </summary>
    private void UpdateVolumeDensity(CommandBuffer inCommandBuffer, int frameIndex, CloudLayerRenderData[] layersRenderData, double4x4 planetCcfToCameraEgo, float minCloudRadius, float maxCloudRadius, int viewportIndex, bool fullRebuild)
    {
        // Update volume data
        double4x4 volumeToWorld = _shadowVolumeToPlanet * planetCcfToCameraEgo;
        double3 volumeOrigin = GetVolumeOrigin(volumeToWorld);
        _shadowVolumePushConstants.VolumeOrigin = new float4(float3.Pack(volumeOrigin), 1f);
        double4x4.Invert(volumeToWorld, out double4x4 egoToVolume);
        // Per-frame slot at frameIndex * stride, as with the resampling data.
        ref CloudShadowVolumeData cloudShadowVolumeData = ref _shadowVolumeDataMemory.Offset(frameIndex * ShadowVolumeDataStride).As<CloudShadowVolumeData>();
        cloudShadowVolumeData.VolumeToCameraEgo = float4x4.Pack(volumeToWorld);
        cloudShadowVolumeData.EgoToVolume = float4x4.Pack(egoToVolume);
        cloudShadowVolumeData.VolumeOrigin = new float4(float3.Pack(volumeOrigin), 0f);
        cloudShadowVolumeData.BottomVolumeRadius = minCloudRadius;
        cloudShadowVolumeData.TopVolumeRadius = maxCloudRadius;

        // Push constants
        _shadowVolumePushConstants.VolumeToWorld = float4x4.Pack(volumeToWorld);
        _shadowVolumePushConstants.BottomVolumeRadius = minCloudRadius;
        _shadowVolumePushConstants.TopVolumeRadius = maxCloudRadius;
        // A full rebuild refreshes all 256 slices this frame. Otherwise the direct volume cycles
        // in ceil(256/24) = 11 frames and the ambient volume in 256/8 = 32 frames.
        int direct_sliceToUpdateCount = fullRebuild ? SHADOW_VOLUME_HORIZONTAL_RESOLUTION : SHADOW_VOLUME_HORIZONTAL_SLICES_PER_FRAME;
        int ambient_sliceToUpdateCount = fullRebuild ? SHADOW_VOLUME_HORIZONTAL_RESOLUTION : AMBIENT_VOLUME_HORIZONTAL_SLICES_PER_FRAME;
        // Only the first layer dispatched in a frame gets FirstPass = 1.
        bool firstPass = true;

        // Dispatch volume to cloud perspective, 1 : N pipelines where N is cloud layer count
        int2 threadGroupCount = Utils.GetComputeThreadGroups(new int2(SHADOW_VOLUME_HORIZONTAL_RESOLUTION, SHADOW_VOLUME_VERTICAL_RESOLUTION), SHADOW_VOLUME_THREAD_GROUP_SIZE);
        foreach (var renderData in layersRenderData)
        {
            if (renderData == null)
                continue;
            _shadowVolumePushConstants.FirstPass = firstPass ? 1 : 0;
            ComputePipelineWrapper directWrapper = _shadowVolumeUseFlip ? renderData.ShadowVolumeDirectFlipPipeline : renderData.ShadowVolumeDirectFlopPipeline;
            ComputePipelineWrapper ambientWrapper = _shadowVolumeUseFlip ? renderData.ShadowVolumeAmbientFlipPipeline : renderData.ShadowVolumeAmbientFlopPipeline;

            // Direct
            _shadowVolumePushConstants.SliceToUpdate = _shadowVolumeSliceToUpdate;
            directWrapper.BindPipeline(
                inCommandBuffer,
                viewportIndex,
                [renderData.LayerDataDescriptorSet, _textureSystem.DescriptorSet],
                [(ByteSize32)(frameIndex * CloudRenderer.DynamicLayerDataStride)],
                _shadowVolumePushConstants
            );
            // X and Z are thread-group counts over 256 and 32. Y is the raw slice count, so one
            // row of groups covers each slice.
            inCommandBuffer.Dispatch(threadGroupCount.X, direct_sliceToUpdateCount, threadGroupCount.Y);

            // Ambient
            _shadowVolumePushConstants.SliceToUpdate = _ambientVolumeSliceToUpdate;
            ambientWrapper.BindPipeline(
                inCommandBuffer,
                viewportIndex,
                [renderData.LayerDataDescriptorSet, _textureSystem.DescriptorSet],
                [(ByteSize32)(frameIndex * CloudRenderer.DynamicLayerDataStride)],
                _shadowVolumePushConstants
            );
            inCommandBuffer.Dispatch(threadGroupCount.X, ambient_sliceToUpdateCount, threadGroupCount.Y);
            // A barrier per layer, because the next layer's dispatches read and write the same
            // images.
            SubmitVolumeBarriers(inCommandBuffer, _shadowVolumeUseFlip);
            firstPass = false;
        }

        // Advances once per frame, not per layer, so every layer refreshes the same slice window.
        // Example: 240 + 24 wraps to 8. A full rebuild adds 256 and leaves the index unchanged.
        _shadowVolumeSliceToUpdate = (_shadowVolumeSliceToUpdate + direct_sliceToUpdateCount) % SHADOW_VOLUME_HORIZONTAL_RESOLUTION;
        _ambientVolumeSliceToUpdate = (_ambientVolumeSliceToUpdate + ambient_sliceToUpdateCount) % SHADOW_VOLUME_HORIZONTAL_RESOLUTION;

        // Update globals. These values are only used by other render-functions, i.e. sun ground shadows. They are not used by the volume render one.
        ref UboLightingData lightingBufferData = ref GlobalShaderBindings.LightingData(viewportIndex);
        lightingBufferData.EgoToCloudShadowVolume = cloudShadowVolumeData.EgoToVolume;
        lightingBufferData.CloudShadowVolumeOrigin = cloudShadowVolumeData.VolumeOrigin;
        lightingBufferData.CloudShadowBottomRadius = minCloudRadius;
        lightingBufferData.CloudShadowTopRadius = maxCloudRadius;
        // 0 selects flip and 1 selects flop, matching GetShadowVolumeDescriptorSet.
        lightingBufferData.CloudShadowVolumeIndex = _shadowVolumeUseFlip ? 0 : 1;
    }

    public void DestroyFrameResources(Device device)
    {
        _shadowVolumeResamplingFlipWrapper.Destroy(device);
        _shadowVolumeResamplingFlopWrapper.Destroy(device);
        _shadowVolumeFlip.Dispose();
        _shadowVolumeFlop.Dispose();
        _ambientVolumeFlip.Dispose();
        _ambientVolumeFlop.Dispose();

        // Each mapping is released before the buffer behind it is disposed.
        _shadowVolumeDataMemory.Unmap();
        _shadowVolumeDataBuffers.Dispose();
        _shadowVolumeResamplingDataMemory.Unmap();
        _shadowVolumeResamplingDataBuffers.Dispose();

        device.DestroyDescriptorSetLayout(_shadowVolumeDescriptorSetLayout);
        device.DestroyDescriptorSetLayout(_shadowVolumeResamplingDescriptorSetLayout);

        device.DestroyDescriptorPool(_shadowVolumeDescriptorPool);
        device.DestroyDescriptorPool(_shadowVolumeResamplingDescriptorPool);
    }

    public void Dispose()
    {
        DeviceEx device = _renderer.Device;
        device.DestroySampler(_pointClampSampler);
        device.DestroySampler(_linearClampSampler);
        // Samplers are released here; DestroyFrameResources does not touch them.
        DestroyFrameResources(device);
    }
}
