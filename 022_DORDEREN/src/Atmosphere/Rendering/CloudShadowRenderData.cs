/*
 * Builds and owns the GPU-side cloud shadow inputs for one set of cloud layers: a descriptor pool
 * with one allocated set, a host-visible uniform buffer of per-layer static parameters, and a
 * host-visible uniform buffer split into one slice per frame for per-layer dynamic parameters. The
 * constructor creates the pool and set, then calls PopulateCloudShadowsDescriptors. That method
 * creates and maps both buffers, points the set's three bindings at the noise texture and the two
 * buffers, and fills the static data once. UpdateCloudShadowsDynamicData rewrites one frame's
 * slice of the dynamic buffer on each call, and Dispose unmaps and releases everything.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Atmosphere.Rendering.ShaderStructs;
using DORDEREN.Rendering;
using Core;

namespace DORDEREN.Atmosphere.Rendering;

public class CloudShadowRenderData : IDisposable
{
    readonly VkDescriptorSet _cloudShadowDescriptorSet;
    readonly DescriptorPoolEx _cloudShadowDescriptorPool;
    BufferEx _staticShadowDataBuffer;
    BufferEx _dynamicShadowDataBuffer;
    MappedMemory _staticShadowDataMemory;
    MappedMemory _dynamicShadowDataMemory;
    /// <summary>
    /// Both strides are rounded up to the device's minimum uniform buffer offset alignment, so each
    /// frame's slice of the dynamic buffer starts at an offset that is valid as a dynamic offset;
    /// for example, a 200-byte struct with a 256-byte alignment takes 256 bytes per slice.
    /// </summary>
    public static readonly ByteSize StaticUboStride = ByteSize.Of<CloudShadowStaticData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);
    public static readonly ByteSize DynamicUboStride = ByteSize.Of<DynamicShadowDataArray>().AlignTo(Utils.MinUniformBufferOffsetAlignment);
    public VkDescriptorSet CloudShadowDescriptorSet => _cloudShadowDescriptorSet;
    /// <summary>
    /// The set is allocated against the layout passed in, so that layout's three bindings must
    /// match the writes made in PopulateCloudShadowsDescriptors.
    /// </summary>
    public CloudShadowRenderData(Renderer renderer, int frameCount, CloudLayerRenderData[] layers, VkSampler linearRepeatSampler, DescriptorSetLayoutEx cloudShadowDescriptorSetLayout, RenderImage noiseTarget)
    {
        var device = renderer.Device;
        // Descriptor pool
        _cloudShadowDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo()
        {
            MaxSets = frameCount,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = frameCount },
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = frameCount },
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBufferDynamic, DescriptorCount = frameCount }
            ]
        });
        // Allocate Cloud Shadow Render Data 
        _cloudShadowDescriptorSet = renderer.Device.AllocateDescriptorSet(_cloudShadowDescriptorPool, cloudShadowDescriptorSetLayout);
        PopulateCloudShadowsDescriptors(renderer, frameCount, layers, linearRepeatSampler, noiseTarget);
    }
    /// <summary>
    /// Must run after the set is allocated, since every write targets _cloudShadowDescriptorSet.
    /// The image and buffer infos live on the stack and are referenced by pointer, so
    /// UpdateDescriptorSets is called inside this method while they are still in scope.
    /// </summary>
    public unsafe void PopulateCloudShadowsDescriptors(Renderer renderer, int frameCount, CloudLayerRenderData[] layers, VkSampler linearRepeatSampler, RenderImage noiseTarget)
    {
        // Holds one write for each of bindings 0, 1 and 2.
        Span<VkWriteDescriptorSet> writeDescriptorSets = stackalloc VkWriteDescriptorSet[3];
        // Null layers count as zero, so the static data gets LayerCount 0 and the loop below is
        // skipped. Null entries (layers without render data) are left out.
        layers = layers == null ? null : Array.FindAll(layers, layer => layer != null);
        var numLayers = layers?.Length ?? 0;
        // Binding 0 - The Volumetric Cloud Noise 3D Texture
        var noiseImageInfo = new VkDescriptorImageInfo
        {
            ImageView = noiseTarget.ImageView,
            ImageLayout = VkImageLayout.General,
            Sampler = linearRepeatSampler
        };

        writeDescriptorSets[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            DstSet = _cloudShadowDescriptorSet,
            DstBinding = 0,
            ImageInfo = &noiseImageInfo
        };
        // The Static Shadow Data UBO
        _staticShadowDataBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "CloudShadowRenderData._staticShadowDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = StaticUboStride,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible,
        });
        // The static buffer stays mapped for the object's lifetime, and host-coherent memory means
        // CPU writes through this mapping need no explicit flush.
        _staticShadowDataMemory = _staticShadowDataBuffer.Map();
        var staticShadowDataDescriptorInfo = new VkDescriptorBufferInfo
        {
            Buffer = _staticShadowDataBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = StaticUboStride
        };

        // Per Layer Dynamic Data - A static UBO with offsets per-frame 
        _dynamicShadowDataBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "CloudShadowRenderData._dynamicShadowDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = frameCount * DynamicUboStride,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible,
        });
        // The dynamic buffer holds frameCount slices of DynamicUboStride bytes each; with 3
        // frames, frame 2's slice starts at 2 * DynamicUboStride.
        _dynamicShadowDataMemory = _dynamicShadowDataBuffer.Map();
        // Zeroing the whole buffer means any layer slot that UpdateCloudShadowsDynamicData never
        // writes is read as zeros by the shader.
        _dynamicShadowDataMemory.AsSpan<float>().Fill(0.0f);
        // The range covers a single slice; the slice for the frame being drawn is selected by the
        // dynamic offset supplied when the set is bound.
        var dynamicShadowDataDescriptorInfo = new VkDescriptorBufferInfo
        {
            Buffer = _dynamicShadowDataBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = DynamicUboStride,
        };

        // Bindings 1-2 - The Shadow Map UBOs
        writeDescriptorSets[1] = new VkWriteDescriptorSet
        {
            DstSet = _cloudShadowDescriptorSet,
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            BufferInfo = &staticShadowDataDescriptorInfo,
            DstBinding = 1
        };
        writeDescriptorSets[2] = new VkWriteDescriptorSet
        {
            DstSet = _cloudShadowDescriptorSet,
            DescriptorType = VkDescriptorType.UniformBufferDynamic,
            DescriptorCount = 1,
            BufferInfo = &dynamicShadowDataDescriptorInfo,
            DstBinding = 2
        };
        // Update the descriptor sets
        renderer.Device.UpdateDescriptorSets(writeDescriptorSets);

        // Populate Static Data 
        ref var staticData = ref _staticShadowDataMemory.As<CloudShadowStaticData>();
        // The shader uses LayerCount to know how many array entries are valid; with null or
        // all-null input it is 0 and the array is left untouched.
        staticData.LayerCount = numLayers;
        // The quality level is read from the current graphics settings at populate time, so a
        // later settings change only takes effect after repopulating.
        staticData.QualityLevel = (int)GameSettings.Current.Graphics.CloudShadows;
        // The maximum shadow altitude is taken from the first layer only.
        if (numLayers > 0) staticData.MaxAltitude = layers[0].MaxShadowAltitude;
        for (var i = 0; i < numLayers; i++)
        {
            // Each element is edited in a local and stored back into the array at the end of the
            // iteration.
            var staticLayerData = staticData.StaticShadowDataArray[i];
            staticLayerData.bottomRadius = layers[i].BottomRadius;
            // This is the midpoint of the layer's shell; for example, a bottom radius of 6000 and
            // a top radius of 6010 give 6005.
            staticLayerData.middleRadius = 0.5f * (layers[i].BottomRadius + layers[i].TopRadius);
            // Reciprocals are computed once here so the shader can multiply instead of divide.
            staticLayerData.InvDetailTextureScale = (float)(1.0 / layers[i].DetailTextureFrameSize);
            staticLayerData.InvAverageNoiseScale = 1.0f / layers[i].AverageNoiseScale;

            var volumetricCloud = layers[i].GetCloudLayerReference().VolumetricCloud;
            // Missing color and detail textures fall back to an empty white texture. A missing
            // detail selector stays null here and falls back to empty black when its handle is
            // taken below.
            var cloudColorRef = volumetricCloud.Texture?.Get() ?? TextureReference.EmptyWhite;
            var cloudDetailSelectorRef = layers[i].GetCloudLayerReference().VolumetricCloud.Detail.DetailSelector?.Get();
            var cloudDetailRef = volumetricCloud.Detail.Texture?.Get() ?? TextureReference.EmptyWhite;

            staticLayerData.VolumetricTextureSingleChannel = layers[i].VolumetricTextureIsSingleChannel ? 1 : 0;
            // Each cube-map flag is 1 only when the whole chain down to the texture exists and
            // reports a cubemap; a null anywhere along the way gives 0.
            staticLayerData.VolumetricTextureCubeMap = cloudColorRef.TextureAsset?.Texture?.IsCubemap ?? false ? 1 : 0;
            staticLayerData.DetailSelectorTextureCubeMap = cloudDetailSelectorRef?.TextureAsset?.Texture?.IsCubemap ?? false ? 1 : 0;
            staticLayerData.DetailTextureCubeMap = cloudDetailRef.TextureAsset?.Texture?.IsCubemap ?? false ? 1 : 0;

            staticLayerData.CloudColorTextureId = cloudColorRef.BindlessHandle;
            staticLayerData.DetailSelectorTextureId = (cloudDetailSelectorRef ?? TextureReference.EmptyBlack).BindlessHandle;
            staticLayerData.DetailMapTextureId = cloudDetailRef.BindlessHandle;
            staticLayerData.ShadowDensityLutTextureId = layers[i].GetShadowDensityLookUpBindlessHandle();
            staticLayerData.LinearRepeatSamplerId = layers[i].LinearRepeatSamplerHandle;
            staticLayerData.LinearClampSamplerId = layers[i].LinearClampSamplerHandle;

            staticLayerData.TransitionStartAltitude = layers[i].TransitionStartAltitude;
            staticLayerData.TransitionEndAltitude = layers[i].TransitionEndAltitude;
            staticData.StaticShadowDataArray[i] = staticLayerData;
        }
    }
    /// <summary>
    /// Writes only the slice at frameIndex * DynamicUboStride, so frameIndex must be below the
    /// frameCount given at construction. Other frames' slices are left as they are while the GPU
    /// may still be reading them.
    /// </summary>
    public void UpdateCloudShadowsDynamicData(int frameIndex, CloudLayerRenderData[] activeLayerData)
    {
        // Since the debug gui changes data at runtime, it makes it easier to make this a dynamic update, even though the data can probably be stored statically
        ref var dynamicData = ref _dynamicShadowDataMemory.Offset(frameIndex * DynamicUboStride).As<DynamicShadowDataArray>();
        // Null entries are skipped, so the slots match the static data's layer order.
        var slot = 0;
        for (var i = 0; i < activeLayerData.Length; i++)
        {
            var rd = activeLayerData[i];
            if (rd == null)
                continue;
            var dynamicShadowData = dynamicData.DynamicLayerData[slot];
            dynamicShadowData.WorldToCloud = rd.GetWorldToCloud().Pack();
            dynamicShadowData.DetailMapFrame = rd.GetDetailMapFrame();
            // Only the fractional part of scroll divided by scale is kept, which keeps the offset
            // in [0, 1) as the scroll grows; for example, a scroll of 7.5 with a scale of 2 gives
            // 3.75 and an offset of 0.75.
            var noiseFrame = Utils.GetFractionalPart(rd.GetNoiseScroll() / rd.AverageNoiseScale);
            dynamicShadowData.AverageNoiseOffset = new float4(noiseFrame.Pack(), 0);

            dynamicData.DynamicLayerData[slot++] = dynamicShadowData;
        }
    }

    public void Dispose()
    {
        // Both mappings are released before their buffers are disposed, and the pool goes last,
        // freeing the set allocated from it.
        _dynamicShadowDataMemory.Unmap();
        _staticShadowDataMemory.Unmap();
        _dynamicShadowDataBuffer.Dispose();
        _staticShadowDataBuffer.Dispose();
        _cloudShadowDescriptorPool.Dispose();
    }
}
