/*
 * Keeps one global Vulkan descriptor set for the planet shaders, along with the resources behind
 * it: a persistently mapped uniform buffer split into a slot per viewport per frame, a small
 * buffer of frost texture handles, four lookup textures, and a placeholder cloud-shadow volume.
 * Initialize must run first. It works out the slot layout, creates the pool, layout, buffers and
 * set, and writes the bindings that never change. AddAtmosphereBindings and
 * AddCloudShadowVolumeBindings later fill in or replace the atmosphere and cloud bindings. Each
 * frame, NextFrame advances the ring index, the CameraData-style accessors return refs into that
 * frame's slot, and DynamicOffset supplies the matching bind-time offset.
 */
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using Core;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// All state is static and starts as null or zero, so no member is usable until Initialize has run.
/// </summary>
public static class GlobalShaderBindings
{
    // Descriptor management
    private static DescriptorPoolEx _descriptorPool;
    /// <summary>
    /// Pipelines that read the global set are built against this layout; Destroy releases it.
    /// </summary>
    public static DescriptorSetLayoutEx DescriptorSetLayout {get; private set;}
    /// <summary>
    /// Allocated once from a pool sized for exactly one set, so a second allocation would fail;
    /// later binding changes rewrite this same set in place.
    /// </summary>
    public static VkDescriptorSet DescriptorSet {get; private set;}

    // Uniform buffer and memory — one buffer, one VkDescriptorBufferInfo covering all frames.
    // Using a single buffer+info eliminates the need to call UpdateDescriptorSets per frame;
    // dynamic offsets are passed to vkCmdBindDescriptorSets instead.
    private static BufferEx _uniformBuffer;
    /// <summary>
    /// Mapped once in Initialize and left mapped until Destroy; the memory is host-coherent, so
    /// writes through the accessor refs need no explicit flush.
    /// </summary>
    private static MappedMemory _uniformMemory;
    /// <summary>
    /// Slots are laid out viewport-major, then by frame index. With a 768-byte stride and 3 frames,
    /// viewport 1 frame 2 starts at 1*768*3 + 2*768 = 3840. viewportIndex must stay below
    /// ViewportRegistry.MAX_VIEWPORTS, and frameIndex below frameCount, or the offset runs past
    /// the end of the buffer.
    /// </summary>
    public static ByteSize FrameOffset(int viewportIndex, int frameIndex) => viewportIndex * _frameStride * _frameCount + frameIndex * _frameStride;
    /// <summary>
    /// Value passed as the dynamic offset for binding 0. It uses the same _currentFrame as the
    /// accessors, so it matches the slot that was just written only if NextFrame is not called
    /// between writing and binding. With a 768-byte stride and 3 frames, viewport 0 in frame 1
    /// gives 768.
    /// </summary>
    public static ByteSize DynamicOffset(int viewportIndex) => FrameOffset(viewportIndex, _currentFrame);

    // Texture references - persistent bindless textures
    private static SimpleVkTexture? _brdfTexture = null;
    /// <summary>
    /// These are filled from ModLibrary in Initialize and only read there to build image infos;
    /// Destroy does not dispose them.
    /// </summary>
    private static SimpleVkTexture? _starsPreFilteredTexture = null;
    private static SimpleVkTexture? _thinFilmInterferenceTexture = null;
    private static SimpleVkTexture? _temperatureLutTexture = null;

    // Frost texture indices buffer (3 ints read by shader)
    private static BufferEx _frostTextureIndicesBuffer;
    /// <summary>
    /// Written once in Initialize with three ints (12 bytes) and never rewritten afterwards.
    /// </summary>
    private static MappedMemory _frostTextureIndicesMemory;

    // Dummy cloud shadow volume (1x1x2, R16F, storage) — bound when clouds are
    // disabled so the shader's cloud-shadow bindings can be satisfied
    private static RenderImage _dummyCloudShadowVolume;

    // Stuff used by rendering code
    private static int _frameCount;
    /// <summary>
    /// The sum of the four per-frame struct sizes, rounded up to the uniform offset alignment, so
    /// every slot start is a valid dynamic offset.
    /// </summary>
    private static ByteSize _frameStride;
    /// <summary>
    /// Ring index in [0, _frameCount), starting at 0 and advanced only by NextFrame.
    /// </summary>
    private static int _currentFrame;
    /// <summary>
    /// Byte offsets of each struct inside one slot, set in Initialize from the struct sizes.
    /// </summary>
    private static ByteSize _cameraOffset;
    private static ByteSize _lightingOffset;
    private static ByteSize _celestialOffset;
    private static ByteSize _vesselOffset;
    private static Device _device;
    private static Renderer _renderer;

    // Descriptor set layout
    //
    //   Binding | Count | Type          | Stage              | Used by
    //   --------|-------|---------------|--------------------|------------------------------------------
    //   0       | 1     | ubo           | VERT|TESS|FRAG|COMP| Planet shader (frame uniforms, dynamic offset)
    //   1       | 1     | sampler2D     | FRAG               | Planet shader (BRDF LUT)
    //   2       | 1     | sampler2D     | FRAG               | Planet shader (stars pre-filtered)
    //   4       | 1     | sampler2D     | FRAG               | Planet shader (sky color RGB + transmittance R)
    //   5       | 1     | sampler2D     | FRAG               | Planet shader (sky transmittance G/B)
    //   6       | 1     | sampler2D     | FRAG               | Planet shader (thin-film interference)
    //   7       | 1     | sampler2D     | FRAG               | Planet shader (sky transmittance)
    //   8       | 1     | sampler2D     | FRAG               | Planet shader (sky ambient)
    //   9       | 1     | sampler2D     | FRAG               | Planet shader (blackbody temperature LUT)
    //   11      | 1     | ubo           | FRAG               | Planet shader (frost texture index buffer)
    //   12      | 2     | sampler2D[2]  | FRAG               | Planet shader (cloud shadow volumes, flip/flop)
    public static unsafe void Initialize(Renderer renderer, int frameCount)
    {
        _renderer = renderer;
        _device = _renderer.Device;
        // frameCount must be at least 1, because NextFrame takes the index modulo this value and 0
        // would throw DivideByZeroException.
        _frameCount = frameCount;

        // A slot for every shader slot the viewport registry hands out, so viewports made after
        // this (the part thumbnail viewport) have theirs.
        var viewports = ViewportRegistry.MAX_VIEWPORTS;

        // Create descriptor pool
        _descriptorPool = _device.CreateDescriptorPool(new()
        {
            MaxSets = 1,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 10 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 1 }
            ]
        });

        // Create global descriptor set layout
        var fullStageMask = VkShaderStageFlags.Vertex |
                            VkShaderStageFlags.TessellationControl |
                            VkShaderStageFlags.TessellationEvaluation |
                            VkShaderStageFlags.Fragment |
                            VkShaderStageFlags.Compute;

        // Bindings 3 and 10 are left unused. The pool sizes match this list: one dynamic uniform
        // buffer, one plain uniform buffer, and 10 combined image samplers (bindings 1, 2, 4, 5,
        // 6, 7, 8 and 9, plus two at binding 12).
        DescriptorSetLayout = _device.CreateDescriptorSetLayout(new()
        {
            Bindings =
            [
                new VkDescriptorSetLayoutBinding
                {
                    // A dynamic uniform buffer takes its final offset from
                    // vkCmdBindDescriptorSets, which is how one descriptor serves every viewport
                    // and frame slot.
                    Binding = 0, // Dynamic frame uniform buffer
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.UniformBufferDynamic,
                    StageFlags = fullStageMask
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 1, // BRDF LUT
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 2, // Stars pre-filtered texture
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 4, // Sky color RGB + transmittance R
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 5, // Sky transmittance TX
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 6, // Thin-film interference
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 7, // skyTransmittance
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 8, // skyAmbient
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 9, // Blackbody temperature LUT
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 11, // Frost texture index buffer (3 ints: albedo, ORM, normal)
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.UniformBuffer,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 12, // Cloud shadow volumes (flip/flop), 2 combined image samplers
                    DescriptorCount = 2,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                }
            ]
        });

        // Per-slot stride, rounded up to the GPU required alignment (as a safety precaution)
        var uboAlignment = Utils.MinUniformBufferOffsetAlignment;
        // The four structs are packed back to back with no padding between them. For example, with
        // sizes of 256, 128, 160 and 96 bytes, the offsets are 0, 256, 384 and 544, and the
        // unpadded stride is 640.
        _cameraOffset = ByteSize.Zero;
        _lightingOffset = _cameraOffset + ByteSize.Of<UboCameraData>();
        _celestialOffset = _lightingOffset + ByteSize.Of<UboLightingData>();
        _vesselOffset = _celestialOffset + ByteSize.Of<UboCelestialData>();
        _frameStride = _vesselOffset + ByteSize.Of<UboVesselData>();

        // Resize total stride to align for safety
        var misalignment = (ulong)_frameStride % (ulong)uboAlignment;
        // Padding continues that example: with an alignment of 256, 640 % 256 = 128, so 128 bytes
        // are added for a stride of 768. An exact multiple gets no padding.
        _frameStride += ByteSize.Of(misalignment == 0 ? 0 : (ulong)uboAlignment - misalignment);

        // Slot starts are multiples of the stride, so an aligned stride makes every FrameOffset
        // value a legal dynamic offset.
        if (((ulong)_frameStride % (ulong)uboAlignment) != 0UL)
            throw new Exception("Buffer stride is not aligned to the minimum offset");

        // Create uniform buffer (frameCount × viewports slots)
        _uniformBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "GlobalShaderBindings.UniformBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = _frameStride * frameCount * viewports,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        // The buffer holds stride × frameCount × MAX_VIEWPORTS bytes. For example, 768 × 3 × 4
        // viewports would be 9216 bytes, and the last slot ends exactly at the buffer end.
        _uniformMemory = _uniformBuffer.Map();

        // Reference existing engine textures via ModLibrary

        // One-time staging pool for initial texture upload to GPU memory
        using var staging = _renderer.Allocator.CreateStagingPool(_renderer.Graphics, 1, VkCommandBufferLevel.Primary);

        // Textures are looked up in ModLibrary by these names, and their image views are read
        // below without a null check.
        _brdfTexture = ModLibrary.Get<TextureReference>("Brdf").Texture;
        _starsPreFilteredTexture = ModLibrary.Get<TextureReference>("StarsPreFiltered").Texture;
        _thinFilmInterferenceTexture = ModLibrary.Get<TextureReference>("ThinFilmInterferenceLut").Texture;
        _temperatureLutTexture = ModLibrary.Get<TextureReference>("TemperatureLut").Texture;

        // Frost texture index buffer
        _frostTextureIndicesBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "GlobalShaderBindings.FrostIndicesBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = ByteSize.Of<int>(3),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        // Kept mapped alongside the frame buffer and unmapped in Destroy.
        _frostTextureIndicesMemory = _frostTextureIndicesBuffer.Map();

        // The order here (albedo, ORM, normal) is the order the shader reads the three ints from
        // binding 11.
        int[] frostBindlessIndices =
        [
            ModLibrary.Get<TextureReference>("FrostAlbedo").BindlessHandle,
            ModLibrary.Get<TextureReference>("FrostORM").BindlessHandle,
            ModLibrary.Get<TextureReference>("FrostNormal").BindlessHandle,
        ];
        // The array is viewed as a span so AsBytes can reinterpret the three ints as 12 raw bytes
        // for the copy into mapped memory.
        Span<int> frostIndicesSpan = frostBindlessIndices;
        frostIndicesSpan.AsBytes().CopyTo(_frostTextureIndicesMemory.AsSpan());

        // Dummy cloud shadow volume: a 1x1x2 R16F storage volume, bound in place of the real
        // volumes from CloudRenderer.
        _dummyCloudShadowVolume = RenderImage.CreateVolumeStorage(_renderer, "GlobalShaderBindings.DummyCloudShadowVolume", new VkExtent3D(1, 1, 2), VkFormat.R16Sfloat, 1);

        // Prime the dummy volume at startup so the shader never samples an image still in UNDEFINED
        // layout, which Vulkan treats as undefined contents.
        Utils.PrimeRenderImageAndWait(_renderer, _dummyCloudShadowVolume, ImageBarrierInfo.Presets.StorageReadF);

        // Allocate and populate descriptor set
        DescriptorSet = _device.AllocateDescriptorSet(_descriptorPool, DescriptorSetLayout);

        // Whole-buffer info: the buffer info never changes, only the dynamic offset at bind time does.
        Span<VkDescriptorBufferInfo> uniformBufferInfo =
        [
            new()
            {
                // Range is one stride, so the shader sees exactly one slot, chosen by the dynamic
                // offset. Vulkan requires the dynamic offset plus this range to fit in the buffer,
                // which holds for every in-range viewport and frame.
                Buffer = _uniformBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = _frameStride
            }
        ];

        // Each image info declares ShaderReadOnlyOptimal, so these textures must already be in
        // that layout whenever the set is used.
        Span<VkDescriptorImageInfo> brdfImageInfo =
        [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = _brdfTexture.ImageViewEx.VkImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorImageInfo> starsImageInfo =
        [
            new()
            {
                // The stars texture uses the repeat sampler, so out-of-range coordinates wrap
                // instead of clamping as they do for the other lookups.
                Sampler = Program.LinearRepeatSampler,
                ImageView = _starsPreFilteredTexture.ImageViewEx.VkImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorImageInfo> thinFilmImageInfo =
        [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = _thinFilmInterferenceTexture.ImageViewEx.VkImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorImageInfo> temperatureImageInfo =
        [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = _temperatureLutTexture.ImageViewEx.VkImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorBufferInfo> frostIndicesBufferInfo =
        [
            new()
            {
                Buffer = _frostTextureIndicesBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = ByteSize.Of<int>(3)
            }
        ];

        // A single call writes bindings 0, 1, 2, 6, 9 and 11. The info spans live on this method's
        // stack, so the pointers stay valid for the duration of the call. Bindings 4, 5, 7 and 8
        // stay unwritten until AddAtmosphereBindings runs.
        _device.UpdateDescriptorSets(stackalloc VkWriteDescriptorSet[]
        {
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                BufferInfo = uniformBufferInfo.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 1,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = brdfImageInfo.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 2,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = starsImageInfo.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 6,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = thinFilmImageInfo.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 9,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = temperatureImageInfo.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 11,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.UniformBuffer,
                BufferInfo = frostIndicesBufferInfo.AsPointer()
            },
        });

        // Bind dummy cloud shadow volumes at init; later updated by AddCloudShadowVolumeBindings
        AddCloudShadowVolumeBindings(inCloudRenderer: null);
    }


    /// <summary>
    /// Writes both elements of binding 12. A null renderer points both slots at the dummy volume;
    /// otherwise the flip and flop volumes are used. Initialize calls it with null, so the binding
    /// is always valid. Vulkan requires that the set is not in use by a pending command buffer
    /// while it is rewritten.
    /// </summary>
    public static unsafe void AddCloudShadowVolumeBindings(CloudRenderer? inCloudRenderer)
    {
        // The same dummy view fills both array elements, so the shader can read either index
        // without a real cloud renderer.
        var flipView = _dummyCloudShadowVolume.ImageView;
        var flopView = _dummyCloudShadowVolume.ImageView;
        // Once a renderer is supplied, its two views replace the dummy until the method is called
        // again with null.
        if (inCloudRenderer != null)
        {
            flipView = inCloudRenderer.GetShadowVolumeFlipImageView();
            flopView = inCloudRenderer.GetShadowVolumeFlopImageView();
        }

        Span<VkDescriptorImageInfo> cloudShadowVolImageInfo =
        [
            new()
            {
                // The General layout matches storage use; the dummy volume was primed with a
                // storage-read preset, so it already sits in a layout this descriptor can sample.
                Sampler = Program.LinearClampedSampler,
                ImageView = flipView,
                ImageLayout = VkImageLayout.General,
            },
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = flopView,
                ImageLayout = VkImageLayout.General,
            }
        ];

        // A single write with DescriptorCount 2 fills array elements 0 and 1 of binding 12 in
        // order.
        _device.UpdateDescriptorSets(stackalloc VkWriteDescriptorSet[]
        {
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 12,
                DescriptorCount = 2,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = cloudShadowVolImageInfo.AsPointer(),
            }
        });
    }
    /// <summary>
    /// Points bindings 4, 5, 7 and 8 at the atmosphere renderer's output images. Until this runs,
    /// those bindings hold no valid descriptors, so planet shading must not bind the set earlier.
    /// Calling it again replaces the views, for example after the targets are recreated.
    /// </summary>
    public static unsafe void AddAtmosphereBindings(AtmosphereRenderer inAtmosRenderer)
    {
        // Each span holds one image info, matching the DescriptorCount of 1 in its write below.
        Span<VkDescriptorImageInfo> skyColRgbTransR = [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = inAtmosRenderer.SkyColorRgbTransmittanceR.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorImageInfo> skyTransGb = [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = inAtmosRenderer.SkyTransmittanceGb.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorImageInfo> skyTransmittance = [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = inAtmosRenderer.TransmittanceTarget.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        Span<VkDescriptorImageInfo> skyAmbient = [
            new()
            {
                Sampler = Program.LinearClampedSampler,
                ImageView = inAtmosRenderer.AmbientTarget.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            }
        ];

        // All four writes go in one call; the spans above remain on the stack until it returns.
        _device.UpdateDescriptorSets(stackalloc VkWriteDescriptorSet[]
        {
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 4,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = skyColRgbTransR.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 5,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = skyTransGb.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 7,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = skyTransmittance.AsPointer()
            },
            new()
            {
                DstSet = DescriptorSet,
                DstBinding = 8,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = skyAmbient.AsPointer()
            }
        });
    }

    /// <summary>
    /// Call once per frame before writing that frame's data. With 3 frames the index cycles 0, 1,
    /// 2, 0, so data for a frame still being read by the GPU is not overwritten until the index
    /// comes back around.
    /// </summary>
    public static void NextFrame()
    {
        // The modulo keeps the index below _frameCount, which FrameOffset relies on to stay inside
        // the buffer.
        _currentFrame = (_currentFrame + 1) % _frameCount;
    }

    /// <summary>
    /// Each accessor returns a ref straight into mapped memory at slot start plus member offset, so
    /// assignments land in the buffer the GPU reads. For example, with the sizes above, viewport 1,
    /// frame 2, lighting gives 3840 + 256 = 4096.
    /// </summary>
    public static ref UboCameraData CameraData(int viewportIndex) => ref _uniformMemory.Offset(FrameOffset(viewportIndex, _currentFrame) + _cameraOffset).As<UboCameraData>();
    public static ref UboLightingData LightingData(int viewportIndex) => ref _uniformMemory.Offset(FrameOffset(viewportIndex, _currentFrame) + _lightingOffset).As<UboLightingData>();
    public static ref UboCelestialData CelestialData(int viewportIndex) => ref _uniformMemory.Offset(FrameOffset(viewportIndex, _currentFrame) + _celestialOffset).As<UboCelestialData>();
    public static ref UboVesselData VesselData(int viewportIndex) => ref _uniformMemory.Offset(FrameOffset(viewportIndex, _currentFrame) + _vesselOffset).As<UboVesselData>();

    /// <summary>
    /// Both mappings are undone before their buffers are disposed. Destroying the pool also frees
    /// the descriptor set allocated from it. The GPU must have finished with these resources before
    /// this runs.
    /// </summary>
    public static void Destroy(Device inDevice)
    {
        // The ref accessors must not be used after this point, since their memory is no longer
        // mapped.
        _uniformMemory.Unmap();
        _uniformBuffer.Dispose();
        _frostTextureIndicesMemory.Unmap();
        _frostTextureIndicesBuffer.Dispose();
        // This is the only image created here; the lookup textures belong to ModLibrary and the
        // cloud volumes belong to CloudRenderer.
        _dummyCloudShadowVolume.Dispose();
        inDevice.DestroyDescriptorSetLayout(DescriptorSetLayout);
        // Destroying the pool also frees DescriptorSet, so it is never freed on its own.
        inDevice.DestroyDescriptorPool(_descriptorPool);
    }
}
