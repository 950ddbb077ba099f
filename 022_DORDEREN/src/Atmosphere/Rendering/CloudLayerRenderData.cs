/*
 * Builds and maintains the GPU-side data for one cloud layer of an atmospheric body, and owns its
 * Vulkan resources. Create allocates two host-visible uniform buffers (static settings and
 * per-frame dynamic data), a descriptor set pointing at them, and two 128x128 lookup textures
 * registered as bindless handles. UpdateStaticData rewrites the static buffer and both tables in
 * place when layer settings change. Each frame, UpdateCommonFrameData must run before
 * UpdateVolumetricsFrameData, because it moves the current world-to-cloud matrix into the previous
 * slot that the reprojection step reads. Dispose releases everything Create allocated.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN.Atmosphere.Rendering
{
    /// <summary>
    /// Holds the mapped memory, descriptor set, lookup tables and accumulated animation state
    /// (rotation, detail-map frame, noise scroll, flow-map phases) for one cloud layer.
    /// </summary>
    public class CloudLayerRenderData
    {
        /// <summary>
        /// Device that created the descriptor pool, image views and pipelines; the same device is
        /// used to destroy them in Dispose and DestroyPipelines.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Device _device;
        
        /// <summary>
        /// Set allocated from _layerDataDescriptorPool with the static buffer bound as its uniform
        /// buffer and one stride of the dynamic buffer as its second buffer.
        /// </summary>
        public VkDescriptorSet LayerDataDescriptorSet;
        
        /// <summary>
        /// Per-axis angular speed, computed as the layer's RotationSpeed divided by BottomRadius;
        /// UpdateCommonFrameData multiplies it by total elapsed seconds to get yaw, pitch and roll.
        /// </summary>
        public double3 AngularRotationSpeed { get; private set; }
        public double AngularRotationSpeedLength { get; private set; }
        
        /// <summary>
        /// Radii in the same units as body.MeanRadius, computed as mean radius plus the layer's
        /// bottom or top altitude; refreshed by UpdateStaticData.
        /// </summary>
        public float BottomRadius;
        public float TopRadius;
        public float MaxShadowAltitude;
        /// <summary>
        /// Arithmetic mean of NoiseScale over all cloud types, filled through the out parameter of
        /// GetStaticLayerDataToWrite.
        /// </summary>
        public float AverageNoiseScale;
        public float TransitionStartAltitude;
        public float TransitionEndAltitude;
        /// <summary>
        /// True only when every cloud type has the same inverse noise scale, i.e. the minimum and
        /// maximum found in GetStaticLayerDataToWrite are equal.
        /// </summary>
        public bool SingleNoiseScale;
        
        private DescriptorPoolEx _layerDataDescriptorPool;
        
        private BufferEx _staticLayerDataBuffer;
        /// <summary>
        /// Holds frameCount slots of CloudRenderer.DynamicLayerDataStride bytes each; frame i
        /// writes at offset i * stride so frames in flight do not share a slot.
        /// </summary>
        private BufferEx _dynamicLayerDataBuffers;
        /// <summary>
        /// Both mappings stay open for the object's lifetime; writes go straight into host-coherent
        /// memory and are unmapped only in Dispose.
        /// </summary>
        private MappedMemory _staticLayerDataMemory;
        private MappedMemory _dynamicLayerDataMemory;
        
        /// <summary>
        /// 128x128 R8G8Unorm table: red holds the blended shape value and green the blended density
        /// for a given cloud-type blend (x) and layer height (y).
        /// </summary>
        private RenderCore.SimpleVkTexture _shapeLookUpTexture;
        private VkImageView _shapeLookUpView;
        private int _shapeLookUpBindlessHandle;
        
        /// <summary>
        /// 128x128 R16Sfloat table of integrated optical depth through the whole layer, indexed by
        /// cloud-type blend (x) and a density offset (y).
        /// </summary>
        private RenderCore.SimpleVkTexture _shadowDensityLookUpTexture;
        private VkImageView _shadowDensityLookUpView;
        private int _shadowDensityLookUpBindlessHandle;
        
        /// <summary>
        /// False until the first UpdateDetailTexturesTangentFrame call, which seeds the tangent
        /// from a fixed axis; later calls carry the previous bitangent forward instead.
        /// </summary>
        private bool _detailTextureFrameInitialized;
        private double3 _detailTextureFrameTangent;
        /// <summary>
        /// Bitangent of the detail-map frame; it is kept from frame to frame and used to derive the
        /// next tangent, so the frame turns smoothly with the camera.
        /// </summary>
        private double3 _detailTextureFrameTangentBitangent;
        /// <summary>
        /// Point on the sphere of radius BottomRadius below the camera at the previous update, in
        /// cloud space; the arc from it to the new point drives the UV scroll.
        /// </summary>
        private double3 _detailTextureFrameOrigin;
        /// <summary>
        /// Accumulated detail-map UV scroll, kept in [0, 1) on each axis by subtracting the floor
        /// after every update.
        /// </summary>
        private double2 _detailTextureFrameUVOffset;
        public double DetailTextureFrameSize; // meters
        private double3 _noiseScroll; // meters
        
        private CloudLayerReference _cloudLayerReference;

        /// <summary>
        /// Product of the world-to-planet matrix and the layer's rotation for the current frame;
        /// _previousWorldToCloud keeps last frame's value for reprojection.
        /// </summary>
        private double4x4 _worldToCloud;
        private double4x4 _previousWorldToCloud;
        
        /// <summary>
        /// Last computed detail-map frame, copied into the dynamic data each frame and also
        /// returned by GetDetailMapFrame for other consumers.
        /// </summary>
        private ShaderStructs.DetailMapFrame _detailMapFrame;
        
        /// <summary>
        /// Flow-map phases in [0, 1); each advances by delta time divided by the map's LoopDuration
        /// and wraps with modulo 1.
        /// </summary>
        private double _volumetricsFlowMapPhase;
        private double _twoDimensionalFlowMapPhase;
        
        public ComputePipelineWrapper VolumetricsPipeline;
        public ComputePipelineWrapper TwoDimensionalCloudsPipeline;
        
        public ComputePipelineWrapper ShadowVolumeDirectFlipPipeline;
        public ComputePipelineWrapper ShadowVolumeDirectFlopPipeline;
        public ComputePipelineWrapper ShadowVolumeAmbientFlipPipeline;
        public ComputePipelineWrapper ShadowVolumeAmbientFlopPipeline;
        
        /// <summary>
        /// Cached texture properties, computed in Create and recomputed in UpdateStaticData; they
        /// are only read through the public properties below.
        /// </summary>
        private bool _twoDimensionalColorIsCubemap;
        private bool _twoDimensionalNormalMapIsCubemap;
        private bool _volumetricColorIsCubemap;
        private bool _volumetricTextureIsCubemap;
        private bool _detailTextureIsCubemap;
        private bool _detailSelectorTextureIsCubemap;
        private bool _twoDimensionalColorIsSingleChannel;
        private bool _volumetricTextureIsSingleChannel;

        /// <summary>
        /// Bindless sampler handles kept so UpdateStaticData can rebuild the static layer data
        /// without being passed them again.
        /// </summary>
        private int _linearRepeatSamplerHandle;
        private int _linearClampSamplerHandle;
        private int _anisotropicRepeatSamplerHandle;

        /// <summary>
        /// Accumulated noise scroll in cloud space, before it is divided by each cloud type's
        /// NoiseScale.
        /// </summary>
        public double3 GetNoiseScroll() => _noiseScroll;
        public VkImageView GetShadowDensityLookUpView() => _shadowDensityLookUpView;
        public int GetShadowDensityLookUpBindlessHandle() => _shadowDensityLookUpBindlessHandle;
        
        /// <summary>
        /// Returns a copy of the frame computed by the latest UpdateVolumetricsFrameData call, or
        /// the default value before the first one.
        /// </summary>
        public ShaderStructs.DetailMapFrame GetDetailMapFrame() => _detailMapFrame;
        
        public bool TwoDimensionalColorIsCubemap => _twoDimensionalColorIsCubemap;
        public bool TwoDimensionalNormalMapIsCubemap => _twoDimensionalNormalMapIsCubemap;
        public bool VolumetricColorIsCubemap => _volumetricColorIsCubemap;
        public bool VolumetricTextureIsCubemap => _volumetricTextureIsCubemap;
        public bool DetailTextureIsCubemap => _detailTextureIsCubemap;
        public bool DetailSelectorTextureIsCubemap => _detailSelectorTextureIsCubemap;
        public bool TwoDimensionalColorIsSingleChannel => _twoDimensionalColorIsSingleChannel;
        public bool VolumetricTextureIsSingleChannel => _volumetricTextureIsSingleChannel;
        
        public int LinearRepeatSamplerHandle => _linearRepeatSamplerHandle;
        public int LinearClampSamplerHandle => _linearClampSamplerHandle;
        
        public CloudLayerReference GetCloudLayerReference() => _cloudLayerReference;
        public double4x4 GetWorldToCloud() => _worldToCloud;

        /// <summary>
        /// Only stores the device; everything else is filled in by the object initializer in
        /// Create, which can reach the private fields and setters.
        /// </summary>
        public CloudLayerRenderData(Device device)
        {
            _device = device;
            _detailTextureFrameInitialized = false;
        }

        /// <summary>
        /// Destroys each pipeline that exists and then clears the field, so calling this twice, or
        /// calling Dispose afterwards, skips the already destroyed pipelines through the
        /// null-conditional calls.
        /// </summary>
        public void DestroyPipelines()
        {
            VolumetricsPipeline?.Destroy(_device);
            TwoDimensionalCloudsPipeline?.Destroy(_device);
            ShadowVolumeDirectFlipPipeline?.Destroy(_device);
            ShadowVolumeDirectFlopPipeline?.Destroy(_device);
            ShadowVolumeAmbientFlipPipeline?.Destroy(_device);
            ShadowVolumeAmbientFlopPipeline?.Destroy(_device);
            
            VolumetricsPipeline = null;
            TwoDimensionalCloudsPipeline = null;
            ShadowVolumeDirectFlipPipeline = null;
            ShadowVolumeDirectFlopPipeline = null;
            ShadowVolumeAmbientFlipPipeline = null;
            ShadowVolumeAmbientFlopPipeline = null;
        }
        
        /// <summary>
        /// Releases pipelines first, then unmaps each buffer before disposing it, and removes each
        /// lookup texture's bindless handle before destroying its view.
        /// </summary>
        public void Dispose()
        {
            DestroyPipelines();
            
            _staticLayerDataMemory.Unmap();
            _staticLayerDataBuffer.Dispose();
            
            _dynamicLayerDataMemory.Unmap();
            _dynamicLayerDataBuffers.Dispose();
            _device.DestroyDescriptorPool(_layerDataDescriptorPool);
            
            _shapeLookUpTexture.Dispose();
            // Frees the bindless slot taken in Create with AddTexture; the texture was disposed on
            // the line before.
            Program.Instance.BindlessTextures.FreeTexture(_shapeLookUpBindlessHandle);
            _device.DestroyImageView(_shapeLookUpView);
            
            _shadowDensityLookUpTexture.Dispose();
            Program.Instance.BindlessTextures.FreeTexture(_shadowDensityLookUpBindlessHandle);
            _device.DestroyImageView(_shadowDensityLookUpView);
        }

        /// <summary>
        /// Reads the layer's textures and cloud types, allocates both uniform buffers and both
        /// lookup tables, writes the initial static data, and returns an instance holding all of
        /// it. The dynamic buffer gets frameCount slots, one per frame in flight. The transition
        /// and shadow altitudes are stored as given; the radii come from body.MeanRadius plus the
        /// layer's altitudes.
        /// </summary>
        public static CloudLayerRenderData Create(
            string name,
            AtmosphericBody body,
            CloudLayerReference cloudLayerReference, 
            Core.Renderer renderer,
            DescriptorSetLayoutEx layerDataDescriptorSetLayout,
            VkSampler linearClampSampler,
            VkSampler linearRepeatSampler,
            VkSampler anisotropicRepeatSampler,
            float transitionStartAltitude,
            float transitionEndAltitude,
            float maxShadowAltitude,
            int frameCount,
            Utils.BindingCounts layerDataBindingCounts,
            int linearRepeatSamplerHandle,
            int linearClampSamplerHandle,
            int anisotropicRepeatSamplerHandle)
        {
            var volumetricCloud = cloudLayerReference.VolumetricCloud;
            // Missing volumetric or 2D color textures fall back to TextureReference.EmptyWhite, so
            // the cubemap and single-channel checks always get a reference.
            var staticLayerDataToCopyVolumetricColorMap = volumetricCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            var twoDimensionalCloudColorMap = cloudLayerReference.TwoDimensionalCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            var twoDimensionalCloudNormalMap = cloudLayerReference.TwoDimensionalCloud.NormalMap?.Get();
            var detailMapTexture = volumetricCloud.Detail.Texture.Get();
            // UpdateStaticData later recomputes these flags from the new layer settings.
            var twoDimensionalCloudColorIsCubemap = IsCubemapTexture(twoDimensionalCloudColorMap);
            // The normal map has no fallback here, so the cubemap flag is false when none is set
            // rather than taken from a default texture.
            var twoDimensionalNormalMapIsCubemap = twoDimensionalCloudNormalMap != null && IsCubemapTexture(twoDimensionalCloudNormalMap);
            var volumetricCloudColorIsCubemap = IsCubemapTexture(staticLayerDataToCopyVolumetricColorMap);
            var detailMapTextureIsCubemap = IsCubemapTexture(detailMapTexture);
            var detailSelectorTextureIsCubemap = IsCubemapTexture(volumetricCloud.Detail.DetailSelector?.Get() ?? TextureReference.EmptyBlack);
            var volumetricTextureIsSinglechannel = IsSingleChannelTexture(staticLayerDataToCopyVolumetricColorMap);
            var twoDimensionalCloudColorIsSingleChannel = IsSingleChannelTexture(twoDimensionalCloudColorMap);
            // Sized for exactly one StaticLayerData struct; host-visible and coherent so the
            // struct can be written through the mapping without a separate upload.
            var staticLayerDataBuffer = ((Core.DORDERENDeviceContextEx)renderer).Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = name + " - StaticLayerDataBuffer",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = ByteSize.Of<ShaderStructs.StaticLayerData>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            var volumetricsColorMapTexture = volumetricCloud.VolumetricsColorMap?.Get() ?? TextureReference.EmptyWhite;
            var volumetricColorMapTextureIsCubemap = IsCubemapTexture(volumetricsColorMapTexture);
            // Pool sized from layerDataBindingCounts; the single set allocated from it is released
            // only by destroying the pool in Dispose.
            var layerDataDescriptorPool = Utils.CreateDescriptorPool(renderer, [layerDataBindingCounts]);
            var layerDataDescriptorSet = ((Core.DORDERENDeviceContextEx)renderer).Device.AllocateDescriptorSet(layerDataDescriptorPool, layerDataDescriptorSetLayout);
            // The shape table is filled during creation, then its view is registered so the
            // bindless handle can be stored in the static data below.
            var (shapeLookUpTexture, shapeLookUpView) = CreateShapeLookUpTable(name, renderer, cloudLayerReference);
            var shapeLookUpTextureBindlessHandle = Program.Instance.BindlessTextures.AddTexture(shapeLookUpView);
            // The terrain color texture starts as EmptyCubemap and is replaced by the body's
            // diffuse texture only when MatchGroundColor is on and that texture exists.
            var terrainColorTexture = TextureReference.EmptyCubemap;
            if (cloudLayerReference.MatchGroundColor.Value) {
                terrainColorTexture = body.BodyTemplate.DiffuseReference?.Get() ?? terrainColorTexture;
            }
            var (shadowDensityLookUpTable, shadowDensityLutView) = CreateShadowDensityLookUpTable(name, renderer, cloudLayerReference);
            var shadowDensityLutBindlessHandle = Program.Instance.BindlessTextures.AddTexture(shadowDensityLutView);
            
            // Example: a MeanRadius of 6,371,000 and a BottomAltitude of 1,500 give a bottomRadius
            // of 6,372,500, stored as float.
            var bottomRadius = (float)(body.MeanRadius + cloudLayerReference.BottomAltitude);
            var topRadius = (float)(body.MeanRadius + cloudLayerReference.TopAltitude);
            // Fills the shader struct and, through the out parameters, the average noise scale and
            // single-scale flag that are stored on the instance.
            var staticLayerData = GetStaticLayerDataToWrite(cloudLayerReference,
                transitionStartAltitude,
                transitionEndAltitude,
                bottomRadius,
                topRadius,
                shapeLookUpTextureBindlessHandle,
                terrainColorTexture,
                linearRepeatSamplerHandle,
                linearClampSamplerHandle,
                anisotropicRepeatSamplerHandle,
                out var averageNoiseScale,
                out var singleNoiseScale);
            // The mapping is kept in the new instance; the struct is assigned by reference into
            // mapped memory.
            var staticLayerDataMemory = staticLayerDataBuffer.Map();
            staticLayerDataMemory.As<ShaderStructs.StaticLayerData>() = staticLayerData;
            
            // Covers the whole buffer from offset zero, the size of one StaticLayerData.
            var staticLayerBufferInfo = new VkDescriptorBufferInfo
            {
                Buffer = staticLayerDataBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = ByteSize.Of<ShaderStructs.StaticLayerData>(),
            };

            // Example: with frameCount 3 the buffer holds three strides, and frame index 2 writes
            // at byte offset 2 * DynamicLayerDataStride.
            var dynamicDataBuffer = ((Core.DORDERENDeviceContextEx)renderer).Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = name + " - DynamicLayerDataBuffer",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = frameCount * CloudRenderer.DynamicLayerDataStride,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            var dynamicLayerDataMemory = dynamicDataBuffer.Map();
            dynamicLayerDataMemory.AsSpan<float>().Fill(0); // guarantees first frame is not NaN (could be later frames too)

            // The descriptor range is one stride, the size of a single frame's slot, starting at
            // offset zero.
            var dynamicDataBufferInfo = new VkDescriptorBufferInfo
            {
                Buffer = dynamicDataBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = CloudRenderer.DynamicLayerDataStride,
            };
            
            // The static buffer info and the dynamic buffer info are passed in separate argument
            // positions; the other resource lists are empty.
            Utils.WriteDescriptorSets(
                layerDataDescriptorSet,
                [],
                [],
                [staticLayerBufferInfo],
                [dynamicDataBufferInfo],
                [],
                renderer);
            
            // AngularRotationSpeed is RotationSpeed divided by bottomRadius; example:
            // RotationSpeed (30, 0, 0) with a bottomRadius of 6,000,000 gives 0.000005 on X, which
            // UpdateCommonFrameData uses as yaw per second.
            return new CloudLayerRenderData(((Core.DORDERENDeviceContextEx)renderer).Device)
            {
                LayerDataDescriptorSet = layerDataDescriptorSet,
                _layerDataDescriptorPool = layerDataDescriptorPool,
                _staticLayerDataBuffer = staticLayerDataBuffer,
                _staticLayerDataMemory = staticLayerDataMemory,
                _dynamicLayerDataBuffers = dynamicDataBuffer,
                _dynamicLayerDataMemory = dynamicLayerDataMemory,
                AngularRotationSpeed = (double3)cloudLayerReference.RotationSpeed / bottomRadius,
                AngularRotationSpeedLength = ((double3)cloudLayerReference.RotationSpeed / bottomRadius).Length(),
                BottomRadius = bottomRadius,
                TopRadius = topRadius,
                AverageNoiseScale = averageNoiseScale,
                SingleNoiseScale = singleNoiseScale,
                TransitionStartAltitude = transitionStartAltitude,
                TransitionEndAltitude = transitionEndAltitude,
                MaxShadowAltitude = maxShadowAltitude,
                _shapeLookUpTexture = shapeLookUpTexture,
                _shapeLookUpView = shapeLookUpView,
                _shapeLookUpBindlessHandle = shapeLookUpTextureBindlessHandle,
                _shadowDensityLookUpTexture = shadowDensityLookUpTable,
                _shadowDensityLookUpView = shadowDensityLutView,
                _shadowDensityLookUpBindlessHandle = shadowDensityLutBindlessHandle,
                DetailTextureFrameSize = volumetricCloud.Detail.Size,
                _cloudLayerReference = cloudLayerReference,
                _twoDimensionalColorIsCubemap = twoDimensionalCloudColorIsCubemap,
                _twoDimensionalNormalMapIsCubemap = twoDimensionalNormalMapIsCubemap,
                _volumetricColorIsCubemap = volumetricColorMapTextureIsCubemap,
                _volumetricTextureIsCubemap = volumetricCloudColorIsCubemap,
                _detailTextureIsCubemap = detailMapTextureIsCubemap,
                _detailSelectorTextureIsCubemap = detailSelectorTextureIsCubemap,
                _twoDimensionalColorIsSingleChannel = twoDimensionalCloudColorIsSingleChannel,
                _volumetricTextureIsSingleChannel = volumetricTextureIsSinglechannel,
                _linearRepeatSamplerHandle = linearRepeatSamplerHandle,
                _linearClampSamplerHandle = linearClampSamplerHandle,
                _anisotropicRepeatSamplerHandle = anisotropicRepeatSamplerHandle,
            };
        }

        /// <summary>
        /// True only when the reference has a texture asset with a texture whose format maps to one
        /// of the listed one-channel formats (8 or 16 bit, or BC4); fallback references without an
        /// asset give false.
        /// </summary>
        private static bool IsSingleChannelTexture(TextureReference texture) => texture.TextureAsset?.Texture != null && RenderCore.VkUtils.ToVkFormat(texture.TextureAsset.Texture.Format) switch
        {
            VkFormat.R8Unorm => true,
            VkFormat.R8Snorm => true,
            VkFormat.R8Uint => true,
            VkFormat.R8Sint => true,
            VkFormat.R8Srgb => true,
            VkFormat.R16Unorm => true,
            VkFormat.R16Snorm => true,
            VkFormat.R16Uint => true,
            VkFormat.R16Sint => true,
            VkFormat.R16Sfloat => true,
            VkFormat.Bc4UnormBlock => true,
            VkFormat.Bc4SnormBlock => true,
            _ => false,
        };

        /// <summary>
        /// False when the reference has no asset or texture, so the Empty fallback references count
        /// as non-cubemap unless their asset says otherwise.
        /// </summary>
        private static bool IsCubemapTexture(TextureReference texture) => 
            texture.TextureAsset?.Texture?.IsCubemap == true;
        
        /// <summary>
        /// Applies changed layer settings without reallocating: the radii, rotation speed and
        /// texture flags are recomputed, the static struct is rewritten through the existing
        /// mapping, and both 128x128 tables are regenerated into their existing textures, so their
        /// bindless handles and views stay valid.
        /// </summary>
        public void UpdateStaticData(
            Core.Renderer renderer,
            AtmosphericBody body,
            CloudLayerReference cloudLayerReference,
            float transitionStartAltitude,
            float transitionEndAltitude,
            float maxShadowAltitude)
        {
            // Replaced first so the per-frame updates that follow read the new cloud types, flow
            // maps and noise settings.
            _cloudLayerReference = cloudLayerReference;
            
            // Radii must be set before AngularRotationSpeed, which divides by the new
            // BottomRadius.
            BottomRadius = (float)(body.MeanRadius + cloudLayerReference.BottomAltitude);
            TopRadius = (float)(body.MeanRadius + cloudLayerReference.TopAltitude);
            // Recomputed from scratch; because UpdateCommonFrameData multiplies by total elapsed
            // seconds, a new speed changes the current rotation angle at once rather than from now
            // on.
            AngularRotationSpeed = (double3)cloudLayerReference.RotationSpeed / BottomRadius;
            AngularRotationSpeedLength = AngularRotationSpeed.Length();
            MaxShadowAltitude = maxShadowAltitude;
            TransitionStartAltitude = transitionStartAltitude;
            TransitionEndAltitude = transitionEndAltitude;
            DetailTextureFrameSize = cloudLayerReference.VolumetricCloud.Detail.Size;
            var volumetricsTextureReference = cloudLayerReference.VolumetricCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            _volumetricTextureIsCubemap = IsCubemapTexture(volumetricsTextureReference);
            _volumetricTextureIsSingleChannel = IsSingleChannelTexture(volumetricsTextureReference);
            _detailTextureIsCubemap = IsCubemapTexture(cloudLayerReference.VolumetricCloud.Detail.Texture?.Get() ?? TextureReference.EmptyWhite);
            _detailSelectorTextureIsCubemap = IsCubemapTexture(cloudLayerReference.VolumetricCloud.Detail.DetailSelector?.Get() ?? TextureReference.EmptyBlack);
            var twoDimensionalColorMap = cloudLayerReference.TwoDimensionalCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            _twoDimensionalColorIsCubemap = IsCubemapTexture(twoDimensionalColorMap);
            _twoDimensionalColorIsSingleChannel = IsSingleChannelTexture(twoDimensionalColorMap);
            var twoDimensionalNormalMap = cloudLayerReference.TwoDimensionalCloud.NormalMap?.Get();
            _twoDimensionalNormalMapIsCubemap = twoDimensionalNormalMap != null && IsCubemapTexture(twoDimensionalNormalMap);
            _volumetricColorIsCubemap = IsCubemapTexture(cloudLayerReference.VolumetricCloud.VolumetricsColorMap?.Get() ?? TextureReference.EmptyWhite);

            var terrainColorTexture = TextureReference.EmptyCubemap;
            if (cloudLayerReference.MatchGroundColor.Value) {
                terrainColorTexture = body.BodyTemplate.DiffuseReference?.Get() ?? terrainColorTexture;
            }
            // The out arguments write straight into the AverageNoiseScale and SingleNoiseScale
            // fields, and the stored shape-table handle is reused.
            var staticLayerData = GetStaticLayerDataToWrite(
                cloudLayerReference,
                transitionStartAltitude,
                transitionEndAltitude,
                BottomRadius, 
                TopRadius,
                _shapeLookUpBindlessHandle, 
                terrainColorTexture, 
                _linearRepeatSamplerHandle, 
                _linearClampSamplerHandle,
                _anisotropicRepeatSamplerHandle,
                out AverageNoiseScale,
                out SingleNoiseScale);
            // Host-coherent memory, so this assignment is the whole upload of the new static
            // settings.
            _staticLayerDataMemory.As<ShaderStructs.StaticLayerData>() = staticLayerData;
            
            // Both tables depend on the cloud types and the layer's altitudes, so they are rebuilt
            // here along with the static data.
            WriteShapeLookupTable(renderer, cloudLayerReference, _shapeLookUpTexture);
            WriteShadowDensityLookupTable(renderer, cloudLayerReference, _shadowDensityLookUpTexture);
        }

        /// <summary>
        /// Runs once per frame before UpdateVolumetricsFrameData: it saves last frame's
        /// world-to-cloud matrix, builds the new one, writes both matrices into the frame's slot of
        /// the dynamic buffer, and advances the 2D flow-map phase.
        /// </summary>
        public void UpdateCommonFrameData(int frameIndex, double deltaTime, double4x4 worldToPlanet)
        {
            // Must happen before _worldToCloud is overwritten; UpdateTemporalReprojectionMatrix
            // inverts this saved copy.
            _previousWorldToCloud = _worldToCloud;
            
            // compute rotation
            var rotation = AngularRotationSpeed * Universe.GetElapsedSeconds();
            // The angle is speed times total elapsed seconds, not an accumulated sum. Example:
            // 0.000005 per second on X after 200,000 seconds gives a yaw of 1 radian.
            var rotationQuat = doubleQuat.CreateFromYawPitchRoll(rotation.X, rotation.Y, rotation.Z);
            // Combines the planet transform with the layer's own rotation, so the clouds turn
            // relative to the planet surface.
            _worldToCloud = worldToPlanet * double4x4.CreateFromQuaternion(rotationQuat);
            
            // write matrix contents to dynamic layer data
            ref var data = ref _dynamicLayerDataMemory.Offset(frameIndex * CloudRenderer.DynamicLayerDataStride).As<ShaderStructs.DynamicLayerData>();
            // The double-precision matrices are packed to float only when written into the shader
            // struct.
            data.WorldToCloud = float4x4.Pack(ref _worldToCloud);
            data.WorldToPlanet = float4x4.Pack(ref worldToPlanet);
            
            // Uses the same slot reference, so the phase lands in the same frame's data as the
            // matrices.
            Update2DFlowMapData(deltaTime, ref data);
        }

        /// <summary>
        /// Writes the volumetric part of a frame's dynamic data: the detail-map tangent frame, the
        /// noise scroll offsets, the temporal reprojection matrix and the volumetric flow-map
        /// phase. It relies on _worldToCloud and _previousWorldToCloud set by UpdateCommonFrameData
        /// for the same frame.
        /// </summary>
        public void UpdateVolumetricsFrameData(
            double3 planetRelativeCameraPosition,
            int frameIndex,
            double simulationDeltaTime,
            float4x4 previousFrameViewProjection)
        {
            // The unit vector from the planet center toward the camera serves as the local up
            // direction for the detail frame and the noise scroll.
            var normalInPlanetSpace = Double3Ex.Normalized(planetRelativeCameraPosition);
            // w = 0 treats the vector as a direction, so only the rotational part of _worldToCloud
            // moves it and any translation is ignored.
            var normalInCloudSpace = double4.Transform(new double4(normalInPlanetSpace, 0), _worldToCloud).XYZ;
            
            // Same slot layout as in UpdateCommonFrameData: frameIndex times the stride.
            ref var data = ref _dynamicLayerDataMemory.Offset(frameIndex * CloudRenderer.DynamicLayerDataStride).As<ShaderStructs.DynamicLayerData>();
            
            // The noise scroll step returns this frame's movement so the reprojection matrix can
            // account for it; that is why it runs before UpdateTemporalReprojectionMatrix.
            UpdateDetailTexturesTangentFrame(normalInCloudSpace, ref data);
            var noiseFrameMovementInCloudSpace = UpdateNoiseTextureScrollOffsets(normalInCloudSpace, simulationDeltaTime, ref data);
            UpdateTemporalReprojectionMatrix(previousFrameViewProjection, ref data, noiseFrameMovementInCloudSpace);
            
            UpdateVolumetricsFlowMapData(simulationDeltaTime, ref data);
        }

        /// <summary>
        /// The phase only advances when a volumetric flow map is set; otherwise the field in the
        /// frame data is left untouched.
        /// </summary>
        private void UpdateVolumetricsFlowMapData(double simulationDeltaTime, ref ShaderStructs.DynamicLayerData frameData) {
            if (_cloudLayerReference.VolumetricCloud.VolumetricsFlowMap != null) {
                // Example: a delta of 0.5 and a LoopDuration of 10 add 0.05, so a phase of 0.98
                // becomes 1.03 here.
                _volumetricsFlowMapPhase += (double)simulationDeltaTime / _cloudLayerReference.VolumetricCloud.VolumetricsFlowMap.LoopDuration;
                // Wraps the phase back into [0, 1); the 1.03 from the example becomes 0.03.
                _volumetricsFlowMapPhase %= 1;
                frameData.VolumetricFlowMapPhase = (float)_volumetricsFlowMapPhase;
            }
        }

        /// <summary>
        /// Same phase scheme as the volumetric flow map, driven by the delta passed to
        /// UpdateCommonFrameData and the 2D flow map's LoopDuration.
        /// </summary>
        private void Update2DFlowMapData(double deltaTime, ref ShaderStructs.DynamicLayerData frameData) {
            if (_cloudLayerReference.TwoDimensionalCloud.FlowMap != null) {
                _twoDimensionalFlowMapPhase += deltaTime / _cloudLayerReference.TwoDimensionalCloud.FlowMap.LoopDuration;
                _twoDimensionalFlowMapPhase %= 1;
                frameData.TwoDimensionalFlowMapPhase = (float)_twoDimensionalFlowMapPhase;
            }
        }

        /// <summary>
        /// Maintains a tangent frame that follows the camera over the sphere of radius BottomRadius
        /// and scrolls the detail-map UVs by the arc length travelled since the last update, in
        /// units of DetailTextureFrameSize.
        /// </summary>
        private void UpdateDetailTexturesTangentFrame(
            double3 normalInCloudSpace,
            ref ShaderStructs.DynamicLayerData frameData)
        {
            // After the first call the new tangent is derived from the previous bitangent, which
            // keeps the frame from snapping as the up direction changes.
            if (_detailTextureFrameInitialized) {
                _detailTextureFrameTangent = double3.NormalizeOrZero(double3.Cross(_detailTextureFrameTangentBitangent, normalInCloudSpace));
            } else {
                // The first tangent is seeded from the Y axis, or from X when the up direction is
                // within |Y| >= 0.99 of Y, where the cross product with Y would be near zero.
                var referenceAxis = Math.Abs(normalInCloudSpace.Y) < 0.99 ? double3.UnitY : double3.UnitX;
                _detailTextureFrameTangent = double3.NormalizeOrZero(double3.Cross(referenceAxis, normalInCloudSpace));
                _detailTextureFrameInitialized = true;
            }

            // Rebuilt from the new up direction and tangent, so the three vectors form an
            // orthonormal frame unless a cross product collapses to zero.
            _detailTextureFrameTangentBitangent = double3.NormalizeOrZero(double3.Cross(normalInCloudSpace, _detailTextureFrameTangent));

            // Arc-length movement: the camera direction projected onto the sphere at the cloud bottom radius.
            var spherePosition = normalInCloudSpace * BottomRadius;
            // Offset from the previous origin, projected onto the tangent plane by removing its
            // component along the up direction, then split into tangent and bitangent coordinates.
            var localToOriginPosition = spherePosition - _detailTextureFrameOrigin;
            var localToOriginPositionProjected = localToOriginPosition - double3.Dot(localToOriginPosition, normalInCloudSpace) * normalInCloudSpace;
            var offset = new double2(double3.Dot(_detailTextureFrameTangent, localToOriginPositionProjected), double3.Dot(_detailTextureFrameTangentBitangent, localToOriginPositionProjected));

            // Rescale the tangent-plane offset to the arc length travelled along the sphere.
            var surfaceAngle = double3.Cross(double3.NormalizeOrZero(_detailTextureFrameOrigin), double3.NormalizeOrZero(spherePosition)).Length();
            // The cross product of two unit vectors has length sin(angle), and Asin turns it back
            // into the angle, which is valid up to 90 degrees between updates. On the first call
            // the origin is the zero vector, NormalizeOrZero returns zero, and the arc is 0.
            var arcDistance = Math.Asin(Math.Clamp(surfaceAngle, 0d, 1d));
            var arcLengthTravelled = BottomRadius * arcDistance;
            // Keeps only the direction of the planar offset and gives it the arc length. Example:
            // an angle of 0.001 with a BottomRadius of 6,000,000 gives 6,000.
            offset = double2.NormalizeOrZero(offset) * arcLengthTravelled;
            // Converts to detail-map UV units; 6,000 with a frame size of 2,000 becomes 3 along
            // the movement direction.
            offset /= DetailTextureFrameSize;

            _detailTextureFrameUVOffset += offset;
            // Keeps each component in [0, 1) by subtracting its floor: 2.3 becomes 0.3 and -0.2
            // becomes 0.8.
            _detailTextureFrameUVOffset = new double2(_detailTextureFrameUVOffset.X - double.Floor(_detailTextureFrameUVOffset.X),
                _detailTextureFrameUVOffset.Y - double.Floor(_detailTextureFrameUVOffset.Y));

            // The new point becomes the origin for the next update's arc measurement.
            _detailTextureFrameOrigin = spherePosition;
            // Vectors are packed to float and padded with a zero w component to fill float4
            // fields.
            _detailMapFrame.DetailMapTangent = new float4(float3.Pack(ref _detailTextureFrameTangent), 0);
            _detailMapFrame.DetailMapBitangent = new float4(float3.Pack(ref _detailTextureFrameTangentBitangent), 0);
            _detailMapFrame.DetailMapNormal = new float4(float3.Pack(ref normalInCloudSpace), 0);
            _detailMapFrame.DetailMapFrameOrigin = new float4(float3.Pack(ref _detailTextureFrameOrigin), 0);
            _detailMapFrame.DetailMapUVOffset = new float4(float2.Pack(ref _detailTextureFrameUVOffset), 0, 0);

            // The whole frame struct is copied into this frame's slot after the cached copy is
            // updated.
            frameData.DetailMapFrame = _detailMapFrame;
        }

        /// <summary>
        /// Moves the noise along the negative up direction in proportion to ScrollSpeed and
        /// simulation time, then writes one wrapped offset per cloud type.
        /// </summary>
        private double3 UpdateNoiseTextureScrollOffsets(
            double3 normalInCloudSpace,
            double simulationDeltaTime,
            ref ShaderStructs.DynamicLayerData frameData)
        {
            // Example: a ScrollSpeed of 5 and a delta of 0.1 move the noise 0.5 units opposite to
            // the up direction.
            var noiseFrameMovementInCloudSpace = -_cloudLayerReference.VolumetricCloud.Noise.ScrollSpeed * simulationDeltaTime * normalInCloudSpace;
            // Accumulated over all frames; each cloud type's NoiseScale is applied only when the
            // per-type offsets are computed.
            _noiseScroll += noiseFrameMovementInCloudSpace;

            // One offset per cloud type, written to the same index as that type's entry in the
            // static CloudTypeDataArray.
            for (var i = 0; i < _cloudLayerReference.VolumetricCloud.CloudTypes.Count(); ++i)
            {
                // Example: a scroll of 2,500 on X with a NoiseScale of 1,000 is 2.5 before
                // GetFractionalPart.
                var offset = Utils.GetFractionalPart(_noiseScroll / _cloudLayerReference.VolumetricCloud.CloudTypes[i].NoiseScale);
                frameData.CloudTypeNoiseOffsetArray[i] = new float4(float3.Pack(ref offset), 0);
            }

            // Returned so the reprojection matrix can include this frame's noise movement.
            return noiseFrameMovementInCloudSpace;
        }

        /// <summary>
        /// Builds the matrix the shader uses to find where a point of this frame was in last
        /// frame's view-projection, accounting for the layer's rotation change and, at lower
        /// simulation speeds, the noise scroll.
        /// </summary>
        private void UpdateTemporalReprojectionMatrix(
            float4x4 previousFrameViewProjection,
            ref ShaderStructs.DynamicLayerData frameData,
            double3 noiseFrameMovementInCloudSpace)
        {
            // Inverts last frame's world-to-cloud matrix, saved by UpdateCommonFrameData.
            double4x4.Invert(_previousWorldToCloud, out var cloudToPreviousCloud);
            // At simulation speeds of 150 and above the noise shift is replaced by the identity,
            // so only the rotation change is reprojected.
            var noiseScrollTranslation = (Universe.GetSimulationSpeed() < 150) ? double4x4.CreateTranslation(noiseFrameMovementInCloudSpace) : double4x4.Identity;
            // The product chains the current world-to-cloud matrix, the noise shift, the inverse
            // of last frame's world-to-cloud and last frame's view-projection.
            var screenToPreviousScreen = (_worldToCloud * noiseScrollTranslation * cloudToPreviousCloud) * double4x4.Unpack(ref previousFrameViewProjection);
            frameData.TemporalReprojectionMatrix = float4x4.Pack(ref screenToPreviousScreen);
        }

        /// <summary>
        /// Creates the 128x128 two-channel shape table, fills it through WriteShapeLookupTable and
        /// returns it with a 2D view over all its mips and layers.
        /// </summary>
        private static (RenderCore.SimpleVkTexture, VkImageView) CreateShapeLookUpTable(
            string name,
            Core.Renderer renderer,
            CloudLayerReference cloudLayerReference)
        {
            // Must match the 128 used by WriteShapeLookupTable, which sizes its byte array from
            // its own copy of this value.
            var lutDimension = 128;
            var shapeLookUpTexture = new RenderCore.SimpleVkTexture(name + " - shape look up table", ((Core.DORDERENDeviceContextEx)renderer).Device,
                lutDimension, lutDimension, 1, VkFormat.R8G8Unorm, 1, 1, false,
                VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst);

            // Filled before the view is created; the caller registers the view as a bindless
            // texture.
            WriteShapeLookupTable(renderer, cloudLayerReference, shapeLookUpTexture);

            var shapeLookUpView = ((Core.DORDERENDeviceContextEx)renderer).Device.CreateImageView(new VkImageViewCreateInfo
            {
                Image = shapeLookUpTexture.Image,
                ViewType = VkImageViewType.Image2D,
                Format = shapeLookUpTexture.Format,
                SubresourceRange = new VkImageSubresourceRange
                {
                    AspectMask = VkImageAspectFlags.Color,
                    LevelCount = shapeLookUpTexture.MipMapCount,
                    LayerCount = shapeLookUpTexture.ArrayLayerCount,
                },
                Components = Presets.Components.Default.Value,
            });
            
            return (shapeLookUpTexture, shapeLookUpView);
        }

        /// <summary>
        /// Fills the shape table on the CPU and records an upload. Each column x blends two
        /// neighboring cloud types; each row y is an altitude between the layer's bottom and top.
        /// Red stores the blended shape curve, green the blended density curve, both clamped to [0,
        /// 1] and stored as normalized bytes.
        /// </summary>
        private static void WriteShapeLookupTable(Core.Renderer renderer, CloudLayerReference cloudLayerReference,
            RenderCore.SimpleVkTexture shapeLookUpTexture)
        {
            // Each texel takes two bytes, so the array is 128 * 128 * 2.
            var lutDimension = 128;
            var cloudTypes = cloudLayerReference.VolumetricCloud.CloudTypes;
            var cloudTypesCount = cloudTypes.Count;
            var data = new byte[lutDimension * lutDimension * 2];
            // Columns are independent, so they are filled in parallel; each writes only its own
            // texels.
            Parallel.For(0, shapeLookUpTexture.Width, x =>
            {
                // Example with three cloud types: x = 64 gives 64/127 * 2, about 1.008, so types 1
                // and 2 are blended with weight about 0.008.
                var cloudTypeFraction = x / (float)(lutDimension - 1);
                cloudTypeFraction *= cloudTypesCount - 1;
                var firstIndex = (int)cloudTypeFraction;
                // Clamped so the last column (x = 127, fraction exactly 2 with three types) uses
                // type 2 for both ends. With one type the fraction is always 0 and both indices
                // are 0; at least one cloud type is needed for the indexing.
                var secondIndex = Math.Min(firstIndex + 1, cloudTypesCount - 1);
                // Blend weight between the two types; the start and end altitudes of the blended
                // span are lerped with the same weight.
                var interpolationValue = cloudTypeFraction - firstIndex;
                var layerStartAltitude = MathEx.Lerp((double)cloudTypes[firstIndex].StartAltitude,
                    cloudTypes[secondIndex].StartAltitude, interpolationValue);
                var layerEndAltitude = MathEx.Lerp((double)cloudTypes[firstIndex].StartAltitude + cloudTypes[firstIndex].Height, 
                    cloudTypes[secondIndex].StartAltitude + cloudTypes[secondIndex].Height, interpolationValue);
                
                for (var y = 0; y < shapeLookUpTexture.Height; y++)
                {
                    // Row 0 maps to the layer's bottom altitude and row 127 to its top.
                    var layerHeightFraction = y / (double)(lutDimension - 1);
                    var currentAltitude = MathEx.Lerp(cloudLayerReference.BottomAltitude, cloudLayerReference.TopAltitude, layerHeightFraction);
                    // Position within the blended type span. Example: a span from 1,000 to 3,000
                    // at altitude 2,000 gives 0.5.
                    var shapeHeightFraction = (currentAltitude - layerStartAltitude) / (layerEndAltitude - layerStartAltitude);
                    var currentShape =
                        GetShapeValue(cloudTypes[firstIndex], currentAltitude, (float)shapeHeightFraction);
                    var nextShape = GetShapeValue(cloudTypes[secondIndex], currentAltitude, (float)shapeHeightFraction);
                    // The shape of each type is evaluated separately and then blended with the
                    // column's weight.
                    var interpolatedShape =
                        MathEx.Lerp(currentShape, nextShape, (float)interpolationValue);

                    var currentDensity = GetDensityValue(cloudTypes[firstIndex], (float)shapeHeightFraction);
                    var nextDensity = GetDensityValue(cloudTypes[secondIndex], (float)shapeHeightFraction);
                    var interpolatedDensity = MathEx.Lerp(currentDensity, nextDensity, (float)interpolationValue);
                    
                    // Row-major: texel (x, y) starts at byte (y * 128 + x) * 2.
                    var index = (y * lutDimension + x) * 2;
                    // Values are clamped before packing, since the curves and the blend can fall
                    // outside [0, 1].
                    data[index + 0] = PackUtils.Float.ToByte(Math.Clamp(interpolatedShape, 0f, 1f), Pack.Float.Normalized);
                    data[index + 1] = PackUtils.Float.ToByte(Math.Clamp(interpolatedDensity, 0f, 1f), Pack.Float.Normalized);
                }
            });

            // The staging pool is disposed at the end of the method by the using declaration; the
            // command buffer is begun and ended here around the upload.
            using var stagingPool = ((Core.DORDERENDeviceContextEx)renderer).Allocator.CreateStagingPool(renderer.GraphicsAndCompute);
            var cmd = stagingPool.NextCommandBuffer();
            cmd.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            shapeLookUpTexture.UploadData(stagingPool, cmd, data, []);
            cmd.End();
        }

        /// <summary>
        /// Returns the type's shape curve at a height fraction, or 0 outside [0, 1]. With
        /// InterpolateShapes the blended span's fraction is used; otherwise the fraction is
        /// measured against this type's own start altitude and height.
        /// </summary>
        private static float GetShapeValue(
            CloudTypeReference cloudTypeReference,
            double currentAltitude,
            float interpolatedShapeHeightFraction)
        {
            // Example: a StartAltitude of 1,000 and a Height of 2,000 at altitude 1,500 give 0.25.
            var layerHeightFraction = (currentAltitude - cloudTypeReference.StartAltitude) / cloudTypeReference.Height;
            layerHeightFraction = cloudTypeReference.CloudShape.InterpolateShapes
                ? interpolatedShapeHeightFraction
                : layerHeightFraction;
            // Outside the type's vertical span there is no cloud, so the shape is 0.
            if (layerHeightFraction < 0.0 || layerHeightFraction > 1.0) return 0;
            return (float)cloudTypeReference.CloudShape.ShapeCurve.Evaluate(layerHeightFraction);
        }
        
        /// <summary>
        /// Density curve at the blended span's fraction; outside [0, 1] it returns 1 rather than 0,
        /// so out-of-span samples are controlled by the shape value alone.
        /// </summary>
        private static float GetDensityValue(
            CloudTypeReference cloudTypeReference,
            float interpolatedShapeHeightFraction)
        {
            if (interpolatedShapeHeightFraction < 0.0 || interpolatedShapeHeightFraction > 1.0) return 1;
            return (float)cloudTypeReference.CloudShape.DensityCurve.Evaluate(interpolatedShapeHeightFraction);
        }

        /// <summary>
        /// Assembles the static shader struct from the layer's settings: radii, raymarching
        /// parameters, colors, flow-map displacements, texture and sampler bindless ids, and
        /// per-cloud-type data. Through the out parameters it also reports the average noise scale
        /// and whether every type shares the same scale.
        /// </summary>
        private static ShaderStructs.StaticLayerData GetStaticLayerDataToWrite(
            CloudLayerReference cloudLayer,
            float transitionStartAltitude,
            float transitionEndAltitude,
            float bottomRadius,
            float topRadius,
            int shapeLookUpBindlessHandle,
            TextureReference terrainColorTexture,
            int linearRepeatSamplerHandle,
            int linearClampSamplerHandle,
            int anisotropicRepeatSamplerHandle,
            out float averageNoiseScale,
            out bool singleNoiseScale)
        {
            
            var volumetricCloud = cloudLayer.VolumetricCloud;
            // Optional textures fall back to Empty references (white, black or normal), so each
            // texture id field gets a handle even when the layer leaves the texture unset.
            var volumetricTextureReference = volumetricCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            var detailSelectorTextureReference = volumetricCloud.Detail.DetailSelector?.Get() ?? TextureReference.EmptyBlack;
            var twoDimensionalColorMap = cloudLayer.TwoDimensionalCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            var detailTextureReference = volumetricCloud.Detail.Texture.Get();
            var volumetricFlowMapTextureReference = volumetricCloud.VolumetricsFlowMap?.Texture.Get() ?? TextureReference.EmptyWhite;
            var twoDimensionalFlowMapTextureReference = cloudLayer.TwoDimensionalCloud.FlowMap?.Texture.Get() ?? TextureReference.EmptyWhite;
            var volumetricsColorMapTextureReference = volumetricCloud.VolumetricsColorMap?.Get() ?? TextureReference.EmptyWhite;
            // The flow-map noise texture is looked up by name in the mod library on every call,
            // not taken from the layer.
            var flowmapNoiseTextureReference = ModLibrary.Get<TextureReference>("FlowmapNoise").Get();
            var twoDimensionalNormalMapReference = cloudLayer.TwoDimensionalCloud.NormalMap?.Get() ?? TextureReference.EmptyNormal;
            // Flags are stored as ints (1 or 0) and colors as packed uints, as the shader struct
            // expects.
            var staticLayerData = new ShaderStructs.StaticLayerData
            {
                BottomRadius = bottomRadius,
                TopRadius = topRadius,
                InvDetailTextureScale = (float)(1.0 / volumetricCloud.Detail.Size),
                RaymarchingStepSize = (float)volumetricCloud.Raymarching.Step.Size,
                RaymarchingStepSizeIncreaseFactor = volumetricCloud.Raymarching.Step.Scale,
                RaymarchingMaxStepSize = (float)volumetricCloud.Raymarching.Step.Maximum,
                LightRaymarchingDistance = (float)volumetricCloud.Raymarching.LightDistance,
                LightRaymarchingSamples = (int)volumetricCloud.Raymarching.LightSamples,
                TransitionStartAltitude = transitionStartAltitude,
                TransitionEndAltitude = transitionEndAltitude,
                CloudColor = Utils.PackColorUint((float3)volumetricCloud.ColorRgb),
                VolumetricFlowMapDisplacement = (float)(volumetricCloud.VolumetricsFlowMap?.Displacement ?? 0d),
                TwoDimensionalFlowMapDisplacement = (float)(cloudLayer.TwoDimensionalCloud.FlowMap?.Displacement ?? 0d),
                CloudTypesCount = volumetricCloud.CloudTypes.Count,
                TwoDimensionalCloudColor = Utils.PackColorUint((float3)cloudLayer.TwoDimensionalCloud.ColorRgb),
                TwoDimensionalCloudLambertian = (float)cloudLayer.TwoDimensionalCloud.Lambertian,
                TwoDimensionalColorMapAlphaOnly = cloudLayer.TwoDimensionalCloud.UseAlphaOnly.Value ? 1 : 0,
                CloudColorTextureId = volumetricTextureReference.BindlessHandle,
                TwoDimensionalColorTextureId = twoDimensionalColorMap.BindlessHandle,
                CloudShapeLutTextureId = shapeLookUpBindlessHandle,
                DetailMapTextureId = detailTextureReference.BindlessHandle,
                TerrainColorTextureId = terrainColorTexture.BindlessHandle,
                VolumetricFlowMapTextureId = volumetricFlowMapTextureReference.BindlessHandle,
                TwoDimensionalFlowMapTextureId = twoDimensionalFlowMapTextureReference.BindlessHandle,
                VolumetricColorMapTextureId = volumetricsColorMapTextureReference.BindlessHandle,
                FlowMapNoiseTextureId = flowmapNoiseTextureReference.BindlessHandle,
                TwoDimensionalNormalMapTextureId = twoDimensionalNormalMapReference.BindlessHandle,
                LinearRepeatSamplerId = linearRepeatSamplerHandle,
                LinearClampSamplerId = linearClampSamplerHandle,
                AnisotropicRepeatSamplerId = anisotropicRepeatSamplerHandle,
                DetailSelectorTextureId = detailSelectorTextureReference.BindlessHandle,
                VolumetricTextureSingleChannel = IsSingleChannelTexture(volumetricTextureReference) ? 1 : 0,
                TwoDimensionalColorSingleChannel = IsSingleChannelTexture(twoDimensionalColorMap) ? 1 : 0,
            };

            // Starts the mean at 0 and the inverse-scale range at float.MaxValue and 0. With no
            // cloud types these values stay as they are and singleNoiseScale is false.
            averageNoiseScale = 0;
            var minInvNoiseScale = float.MaxValue;
            var maxInvNoiseScale = 0f;
            
            // Each cloud type's density, inverse noise scale, edge sharpness and scattering
            // brightness go into the entry at its own index.
            for (var i = 0; i < volumetricCloud.CloudTypes.Count; ++i)
            {
                var cloudType = volumetricCloud.CloudTypes[i];
                staticLayerData.CloudTypeDataArray[i] = new ShaderStructs.CloudTypeData(
                    (float)cloudType.Density,
                    (float)(1.0 / cloudType.NoiseScale),
                    (float)cloudType.EdgeSharpness, 
                    (float)cloudType.MultipleScatteringBrightness);
                // Each scale is divided by the count before summing. Example: scales 1,000 and
                // 3,000 give 500 + 1,500 = 2,000.
                averageNoiseScale += (float)(cloudType.NoiseScale / volumetricCloud.CloudTypes.Count);
                // For the same two scales the range is 1/3,000 to 1/1,000, so singleNoiseScale is
                // false.
                minInvNoiseScale = MathF.Min(minInvNoiseScale, (float)(1.0 / cloudType.NoiseScale));
                maxInvNoiseScale = MathF.Max(maxInvNoiseScale, (float)(1.0 / cloudType.NoiseScale));
            }

            staticLayerData.MinInvNoiseScale = minInvNoiseScale;
            staticLayerData.MaxInvNoiseScale = maxInvNoiseScale;
            // Exact float comparison of the two extremes; it is true only when each type's inverse
            // scale rounds to the same float.
            singleNoiseScale = minInvNoiseScale == maxInvNoiseScale;
            
            return staticLayerData;
        }
        
        /// <summary>
        /// Creates the 128x128 half-float shadow density table, fills it through
        /// WriteShadowDensityLookupTable and returns it with a 2D view; the first tuple element is
        /// named table.
        /// </summary>
        private static (RenderCore.SimpleVkTexture table, VkImageView) CreateShadowDensityLookUpTable(
            string name,
            Core.Renderer renderer,
            CloudLayerReference cloudLayerReference)
        {
            var lutDimension = 128;
            // Single-channel 16-bit float format, so each texel is two bytes, matching the byte
            // array in WriteShadowDensityLookupTable.
            var shapeLookUpTexture = new RenderCore.SimpleVkTexture(name + " - Shadow density lookup table", ((Core.DORDERENDeviceContextEx)renderer).Device,
                lutDimension, lutDimension, 1, VkFormat.R16Sfloat, 1, 1, false,
                VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst);

            // Filled before the view is created; the caller registers the view as a bindless
            // texture.
            WriteShadowDensityLookupTable(renderer, cloudLayerReference, shapeLookUpTexture);

            var shapeLookUpView = ((Core.DORDERENDeviceContextEx)renderer).Device.CreateImageView(new VkImageViewCreateInfo
            {
                Image = shapeLookUpTexture.Image,
                ViewType = VkImageViewType.Image2D,
                Format = shapeLookUpTexture.Format,
                SubresourceRange = new VkImageSubresourceRange
                {
                    AspectMask = VkImageAspectFlags.Color,
                    LevelCount = shapeLookUpTexture.MipMapCount,
                    LayerCount = shapeLookUpTexture.ArrayLayerCount,
                },
                Components = Presets.Components.Default.Value,
            });
            
            return (shapeLookUpTexture, shapeLookUpView);
        }

        /// <summary>
        /// For each column (cloud-type blend, as in the shape table) and each row y, sums an eroded
        /// density over 128 altitude samples from bottom to top and scales the sum by the layer
        /// height per sample, giving an optical depth through the whole layer. Row y acts as an
        /// offset added to the shape before erosion.
        /// </summary>
        private static void WriteShadowDensityLookupTable(Core.Renderer renderer, CloudLayerReference cloudLayerReference, RenderCore.SimpleVkTexture densityLookUpTable)
        {
            var lutDimension = 128;
            var cloudTypes = cloudLayerReference.VolumetricCloud.CloudTypes;
            var cloudTypesCount = cloudTypes.Count;
            // Two bytes per texel for the half-float values written by Utils.WriteHalfInByteArray.
            var data = new byte[lutDimension * lutDimension * 2];
            // Total thickness of the layer; each of the 128 samples later contributes layerHeight
            // / 128 of it.
            var layerHeight = cloudLayerReference.TopAltitude - cloudLayerReference.BottomAltitude;
            
            // Columns are filled in parallel; each writes only its own texels, so no locking is
            // needed.
            Parallel.For(0, densityLookUpTable.Width, x =>
            {
                var cloudTypeFraction = x / (float)(lutDimension - 1);
                cloudTypeFraction *= cloudTypesCount - 1;
                var firstIndex = (int)cloudTypeFraction;
                var secondIndex = Math.Min(firstIndex + 1, cloudTypesCount - 1);
                var interpolationValue = cloudTypeFraction - firstIndex;
                var layerStartAltitude = MathEx.Lerp((double)cloudTypes[firstIndex].StartAltitude,
                    cloudTypes[secondIndex].StartAltitude, interpolationValue);
                var layerEndAltitude = MathEx.Lerp((double)cloudTypes[firstIndex].StartAltitude + cloudTypes[firstIndex].Height, 
                    cloudTypes[secondIndex].StartAltitude + cloudTypes[secondIndex].Height, interpolationValue);

                for (var y = 0; y < densityLookUpTable.Height; y++) {
                    // Reset per row; the sample count equals the table height, so the integration
                    // resolution matches the table size.
                    var totalOpticalDepth = 0.0;
                    var lutFractionSamples = densityLookUpTable.Height;
                    // Fixed values for the high-detail noise and the erosion depth, standing in
                    // for per-pixel noise when the table is precomputed.
                    var highDetailMultiplier = 0.5;
                    var edgeSharpness = 0.7;
                    for (var i = 0; i < lutFractionSamples; i++) {
                        // Sample i = 0 is the layer bottom and i = 127 the top, both included.
                        var layerHeightFraction = i / (double)(lutDimension - 1);
                        var altitude = MathEx.Lerp(cloudLayerReference.BottomAltitude, cloudLayerReference.TopAltitude,
                            layerHeightFraction);
                        var shapeHeightFraction = (altitude - layerStartAltitude) / (layerEndAltitude - layerStartAltitude);
                        var currentShape =
                            GetShapeValue(cloudTypes[firstIndex], altitude, (float)shapeHeightFraction);
                        var nextShape = GetShapeValue(cloudTypes[secondIndex], altitude, (float)shapeHeightFraction);
                        var interpolatedShape =
                            MathEx.Lerp(currentShape, nextShape, (float)interpolationValue);
                        var currentDensity = GetDensityValue(cloudTypes[firstIndex], (float)shapeHeightFraction);
                        var nextDensity = GetDensityValue(cloudTypes[secondIndex], (float)shapeHeightFraction);
                        var interpolatedDensity = MathEx.Lerp(currentDensity, nextDensity, (float)interpolationValue);
                        
                        var interpolatedEdgeSharpness =
                            MathEx.Lerp(cloudTypes[firstIndex].EdgeSharpness, cloudTypes[secondIndex].EdgeSharpness,
                                (float)interpolationValue);
                        var interpolatedDensityFactor = MathEx.Lerp(cloudTypes[firstIndex].Density,
                            cloudTypes[secondIndex].Density, (float)interpolationValue);


                        // Row y shifts the shape: at y = 127 the value equals the blended shape,
                        // at y = 0 it is the shape minus 1.
                        var lowDetailCloudDensity = (y / (double)(lutDimension - 1)) + interpolatedShape - 1.0;

                        // Samples below 0.01 add nothing; at y = 0 a shape up to 1 is always
                        // skipped.
                        if (lowDetailCloudDensity < 0.01) continue;

                        // The fixed 0.7 is passed as the erosion depth and the blended edge
                        // sharpness of the two types as the divisor term.
                        var opticalDepth = ApplyErosion(highDetailMultiplier, lowDetailCloudDensity, edgeSharpness,
                            interpolatedEdgeSharpness);
                        // Weighted by the blended density factor of the two cloud types and their
                        // blended density curve.
                        totalOpticalDepth += opticalDepth * interpolatedDensityFactor * interpolatedDensity;
                    }


                    // Turns the sum into a length-weighted depth. Example: a 2,000 thick layer
                    // over 128 samples weights each sample by 15.625.
                    totalOpticalDepth *= layerHeight / lutFractionSamples;

                    // Same row-major layout as the shape table: texel (x, y) starts at byte (y *
                    // 128 + x) * 2.
                    var index = (y * lutDimension + x) * 2;
                    // Stores the double as a 16-bit half float at that byte offset.
                    Utils.WriteHalfInByteArray(totalOpticalDepth, index, data);
                }
            });
                
            using var stagingPool = ((Core.DORDERENDeviceContextEx)renderer).Allocator.CreateStagingPool(renderer.GraphicsAndCompute);
            var cmd = stagingPool.NextCommandBuffer();
            cmd.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            densityLookUpTable.UploadData(stagingPool, cmd, data, []);
            cmd.End();
        }
        
        /// <summary>
        /// Erodes a low-detail density with a high-detail value and returns the result clamped to
        /// [0, 1].
        /// </summary>
        private static double ApplyErosion(double highDetail, double lowDetail, double erosionMaxDepth, double edgeSharpness)
        {
            // Remaps the high-detail value toward 1 by the erosion depth. Example: 0.5 with a
            // depth of 0.7 gives 0.5 * 0.7 + 0.3 = 0.65.
            highDetail = highDetail * erosionMaxDepth + (1 - erosionMaxDepth);
            var invLowDetail = 1 - lowDetail;
            // Subtracts the missing low-detail density; with a low-detail value of 0.5 the example
            // gives 0.65 - 0.5 = 0.15.
            var erodedDetail = highDetail - invLowDetail;
            // Dividing by 1 - edgeSharpness steepens the edge: with an edgeSharpness of 0.5 the
            // 0.15 becomes 0.3 before clamping.
            return Math.Clamp(erodedDetail / (1 - edgeSharpness), 0, 1);
        }
    }
}
