
/*
 * Renders planetary atmospheric scattering with Vulkan compute passes and provides an ImGui editor
 * for each planet's atmosphere settings. Planets with atmospheres get dense slots, and each
 * (viewport, frame in flight, slot) combination has an aligned uniform block in one persistently
 * mapped buffer, chosen at each bind by a dynamic offset. For each planet, RenderWithCompute
 * writes that planet's block and regenerates the slot-layered transmittance, multiple-scattering
 * and ambient LUTs only while the slot is marked invalid. It then rewrites the single-layer sky
 * and aerial-perspective LUTs, optionally renders godrays, and composites into the target over the
 * planet's screen rectangle. Slot assignment sets the layer and buffer sizes, images must exist
 * before the pipelines that capture them, and rebuilding frame resources invalidates every slot's
 * LUTs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using System.Runtime.InteropServices;
using Ellatix.Logging;
using System.Xml.Linq;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Numerics;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering.Lighting;
using RenderCore;
using System.Runtime.Versioning;
using System.Xml.Serialization;
using CommunityToolkit.HighPerformance;
using Microsoft.Extensions.Logging;
using System.Linq;
using ShaderStructs = DORDEREN.Atmosphere.Rendering.ShaderStructs;

namespace DORDEREN;

public partial class AtmosphereRenderer : RenderTechnique
{
    /// <summary>
    /// Edge length of a compute thread group. The composite pass divides the covered pixel span by
    /// it and rounds up, e.g. 960 pixels gives 120 groups, and the godray group count is derived
    /// from it too.
    /// </summary>
    public const int SCATTERING_COMPUTE_THREAD_GROUP_SIZE = 8;

    /// <summary>
    /// Extents of the lookup images. The transmittance, multiple-scattering and ambient images get
    /// one array layer per planet slot, while the sky and aerial-perspective images are single
    /// images rewritten for each planet drawn.
    /// </summary>
    public const int TRANSMITTANCE_LUT_WIDTH = 256;
    public const int TRANSMITTANCE_LUT_HEIGHT = 64;
    public const int SKY_LUT_WIDTH = 192;
    public const int SKY_LUT_HEIGHT = 256;
    public const int AERIAL_PERSPECTIVE_LUT_WIDTH = 96;
    public const int AERIAL_PERSPECTIVE_LUT_HEIGHT = 96;
    public const int AERIAL_PERSPECTIVE_LUT_DEPTH = 96;
    public const int MULTIPLE_SCATTERING_LUT_WIDTH = 32;
    public const int MULTIPLE_SCATTERING_LUT_HEIGHT = 32;
    /// <summary>
    /// Floor for the slot count and the layered LUT layer count: with zero or one atmospheric
    /// planet there are still two layers and two data blocks per viewport and frame.
    /// </summary>
    public const int MIN_ATMOSPHERE_LUT_LAYERS = 2;
    /// <summary>
    /// Godray fade band on camera altitude: full opacity below the start, a linear fade to zero at
    /// the end, and no godray pass at or above the end (see PrepareAtmosphereData).
    /// </summary>
    public const int GODRAYS_FADEOUT_START_ALTITUDE_M = 500_000; // 500 km 
    public const int GODRAYS_FADEOUT_END_ALTITUDE_M = 1_000_000; // 1,000 km

    /// <summary>
    /// Divisors of the renderer extent for the godray images, e.g. 1920x1080 becomes 480x540.
    /// </summary>
    public const int GODRAYS_UPSCALING_WIDTH = 4;
    public const int GODRAYS_UPSCALING_HEIGHT = 2;

    /// <summary>
    /// Dispatch group counts for the LUT and godray passes, read by the Render*Lut methods; the
    /// godray count is computed in BuildRenderTargets from the reduced godray size.
    /// </summary>
    private int2 _transmittanceLutThreadGroups;
    private int2 _skyLutThreadGroups;
    private int2 _multipleScatteringLutThreadGroups;
    private int2 _godraysThreadGroups;
    private int3 _apLutThreadGroups;

    /// <summary>
    /// The stride is the struct size rounded up to the device's minimum uniform-buffer offset
    /// alignment, because Vulkan requires dynamic uniform offsets to be multiples of it; e.g. a
    /// 200-byte struct with 256-byte alignment gives a 256-byte stride.
    /// </summary>
    public static readonly ByteSize AtmosphereDataStride = ByteSize.Of<ShaderStructs.AtmosphereData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);
    public static readonly ByteSize GodrayReprojectionDataStride = ByteSize.Of<ShaderStructs.GodrayReprojectionData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);

    public const int DISTANCE_PRECISION_THRESHOLD_KM = 15_000;
    /// <summary>
    /// Converted once from the 15,000 km reference to a float and copied into every atmosphere data
    /// block.
    /// </summary>
    private static readonly float DistancePrecisionThreshold = (float)(double)new DistanceReference(DISTANCE_PRECISION_THRESHOLD_KM, DistanceUnit.Kilometers);

    /// <summary>
    /// Toggles the editor window; ImGui.Begin clears it through the ref when the window's close
    /// button is used.
    /// </summary>
    public static bool ShowEditor = false;

    /// <summary>
    /// Handed to every compute pipeline as its clamp and repeat samplers; the linear sampler is
    /// also bound for every view in the LUT descriptor set. Both are destroyed in Dispose.
    /// </summary>
    private readonly VkSampler _pointClampSampler;
    private readonly VkSampler _linearClampSampler;
    
    private ComputePipelineWrapper _transmittancePassWrapper;
    private ComputePipelineWrapper _skyPassWrapper;
    private ComputePipelineWrapper _aerialPerspectivePassWrapper;
    private ComputePipelineWrapper _mainPassWrapper;
    private ComputePipelineWrapper _multipleScatteringPassWrapper;
    private ComputePipelineWrapper _ambientPassWrapper;
    private ComputePipelineWrapper _depthDownscalingPassWrapper;
    private ComputePipelineWrapper _godraysPassWrapper;
    
    private readonly ShaderReference _atmosphereComputeShaderReference;
    private readonly ShaderReference _transmittanceLutComputeShaderReference;
    private readonly ShaderReference _skyLutComputeShaderReference;
    private readonly ShaderReference _aerialPerspectiveLutComputeShaderReference;
    private readonly ShaderReference _multipleScatteringShaderReference;
    private readonly ShaderReference _ambientShaderReference;
    private readonly ShaderReference _godraysComputeShaderReference;
    private readonly ShaderReference _downscaleDepthComputeShaderReference;

    /// <summary>
    /// Let other techniques bind the shared atmosphere-data and LUT sets; the data set is bound
    /// together with a dynamic offset from the offset methods below.
    /// </summary>
    public DescriptorSetLayoutEx GetAtmosphereDataSetLayout() => _atmosphereDataDescriptorSetLayout;
    public VkDescriptorSet GetAtmosphereDataSet() => _atmosphereDataDescriptorSet;
    public DescriptorSetLayoutEx GetAtmosphereLutsDescriptorSetLayout() => _atmosphereLutsDescriptorSetLayout;
    public VkDescriptorSet GetAtmosphereLutsDescriptorSet() => _atmosphereLutsDescriptorSet;

    private DescriptorSetLayoutEx _atmosphereDataDescriptorSetLayout;
    private VkDescriptorSet _atmosphereDataDescriptorSet;
    /// <summary>
    /// One host-visible, coherent buffer holds every (viewport, frame, slot) block. It stays mapped
    /// through _atmosphereDataMemory for the renderer's lifetime and is unmapped and disposed in
    /// Dispose.
    /// </summary>
    private BufferEx _atmosphereDataBuffer;
    private MappedMemory _atmosphereDataMemory;
    /// <summary>
    /// Offset of the block written by the latest PrepareAtmosphereData. Every LUT and composite
    /// bind in RenderWithCompute uses it as the dynamic offset, so it must be set before those
    /// passes are recorded.
    /// </summary>
    private ByteSize _recordingAtmosphereDataOffset;
    
    private DescriptorSetLayoutEx _atmosphereLutsDescriptorSetLayout;
    private VkDescriptorSet _atmosphereLutsDescriptorSet;
    
    private int _screenWidth;
    private int _screenHeight;
    
    private int _godraysWidth;
    private int _godraysHeight;

    /// <summary>
    /// Transmittance, multiple scattering and ambient are layered by slot and cached across frames;
    /// the sky and aerial-perspective images are overwritten for each planet.
    /// </summary>
    public RenderImage TransmittanceTarget { get; private set; }
    public RenderImage SkyColorRgbTransmittanceR { get; private set; }
    public RenderImage SkyTransmittanceGb { get; private set; }
    public RenderImage AerialPerspectiveColorRgbTransmittanceR { get; private set; }
    public RenderImage AerialPerspectiveTransmittanceGb { get; private set; }
    public RenderImage AerialPerspectiveRange { get; private set; }
    public RenderImage AmbientTarget { get; private set; }
    
    private RenderImage _downscaledDepth;
    private RenderImage _multipleScatteringTarget;
    
    /// <summary>
    /// Two godray images, chosen in alternation by _godraysUseFlip; both are bound as outputs and
    /// as inputs of the godray pass, and as inputs of the composite pass.
    /// </summary>
    private RenderImage _lowResolutionGodraysFlip;
    private RenderImage _lowResolutionGodraysFlop;
    /// <summary>
    /// Records that the godray images exist, so DestroyFrameResources disposes them and their
    /// pipelines only when they were built.
    /// </summary>
    private bool _godraysTargetCreated;

    /// <summary>
    /// Flipped each time a planet with godrays is prepared, and sent to the shaders as
    /// VolumetricShadowsUseFlip.
    /// </summary>
    private bool _godraysUseFlip;
    /// <summary>
    /// Cleared whenever the godray resources are destroyed, together with the images it refers to.
    /// </summary>
    private bool _godraysFirstFrameRendered;

    /// <summary>
    /// Mapped godray data buffer; Dispose unmaps the memory before disposing the buffer.
    /// </summary>
    private BufferEx _dynamicGodrayDataBuffer;
    private MappedMemory _dynamicGodrayDataMemory;

    private VkDescriptorSet _godraysDataDescriptorSet;
    private DescriptorSetLayoutEx _godraysDataDescriptorSetLayout;

    private float4x4 _previousFrameViewProjection;
    private double4x4 _previousWorldToPlanet;

    /// <summary>
    /// Output targets supplied through UpdateTarget. Build captures their images, so UpdateTarget
    /// must run before Build.
    /// </summary>
    private RenderTarget _target;
    /// <summary>
    /// Frames in flight; this value multiplies into the data-buffer size and the block offsets, and
    /// is handed to every pipeline wrapper.
    /// </summary>
    private int _frameCount = 0;
    private readonly GpuTextureSystem _textureSystem;
    private readonly SunShadowTechnique _sunShadow;

    private RenderTarget _transparenciesColor;
    private RenderTarget _transparenciesTransmittance;

    /// <summary>
    /// Kept from the last SetGodraysShadowVolume call, even when godrays are off.
    /// </summary>
    private CloudRenderer _cloudRenderer;

    // Planet -> atmosphere-buffer slot.
    private readonly Dictionary<AtmosphericBody, int> _planetSlots = new();
    
    // Number of slots, never fewer than MIN_ATMOSPHERE_LUT_LAYERS.
    private int _atmosphereCount;
    
    // LUT layer assigned to each viewport in PrepareAtmosphereData. Sized per-viewport in AssignPlanetSlots.
    private int[] _currentPlanetSlots;

    /// <summary>
    /// Planet shown in the editor; when it is null, OnDrawUi picks the first listed planet.
    /// </summary>
    public static AtmosphericBody SelectedPlanet;
    
    // Indexed by slot. Cleared to all-false on every AssignPlanetSlots; InvalidatePlanetLuts
    // flips one entry from the editor.
    private bool[] _planetLutsValid;

    /// <summary>
    /// Numbers each planet that has both an atmospheric body and an atmosphere reference, in list
    /// order; e.g. [A, B without reference, C] gives A→0 and C→1. The slot count is then raised to
    /// at least MIN_ATMOSPHERE_LUT_LAYERS. The per-viewport slot table and the validity flags are
    /// reallocated, so every slot's LUTs are regenerated on next use. Layered LUTs and the data
    /// buffer take their size from _atmosphereCount when built.
    /// </summary>
    private void AssignPlanetSlots(List<PlanetTransparenciesRenderer.PlanetWithTransparencyInstance> planets)
    {
        // Slots are rebuilt from scratch, so a planet's slot can change between calls.
        _planetSlots.Clear();
        foreach (var planet in planets)
        {
            if (planet.AtmosphericBody == null || planet.GetAtmosphericReference() == null) continue;
            // The count before insertion is the next free index, so slots are dense and start at
            // 0.
            _planetSlots[planet.AtmosphericBody] = _planetSlots.Count;
        }
        _atmosphereCount = Math.Max(_planetSlots.Count, MIN_ATMOSPHERE_LUT_LAYERS);
        // Entries default to slot 0 until PrepareAtmosphereData records the viewport's planet.
        _currentPlanetSlots = new int[Program.ViewportCount];
        _planetLutsValid = new bool[_atmosphereCount];
    }

    /// <summary>
    /// Unknown or null bodies map to layer 0, which is also the first registered planet's layer.
    /// </summary>
    public int GetLutLayer(AtmosphericBody body)
    {
        return body != null && _planetSlots.TryGetValue(body, out var index) ? index : 0;
    }
    
    /// <summary>
    /// Forces the given planet's LUTs to be regenerated the next time it is rendered.
    /// Called from the editor when atmosphere values change.
    /// </summary>
    public void InvalidatePlanetLuts(AtmosphericBody body)
    {
        // Bodies without a slot are ignored. Only the flag is cleared; RenderWithCompute rebuilds
        // that slot's transmittance, multiple-scattering and ambient layers the next time the body
        // is drawn.
        if (body != null && _planetSlots.TryGetValue(body, out var slot))
            _planetLutsValid[slot] = false;
    }
    
    /// <summary>
    /// Allocates Program.ViewportCount × _frameCount × _atmosphereCount strides, e.g. 2 × 3 × 2 =
    /// 12 blocks, and zero-fills them. The data descriptor points at offset zero with a range of
    /// one unaligned struct; each bind adds a dynamic offset to pick the block.
    /// </summary>
    private void CreateAtmosphereDataBuffer()
    {
        _atmosphereDataBuffer = ((Core.DORDERENDeviceContextEx)Renderer).Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "AtmosphereRenderer._atmosphereDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = AtmosphereDataStride * (Program.ViewportCount * _frameCount * _atmosphereCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        _atmosphereDataMemory = _atmosphereDataBuffer.Map();
        // Zeroing the mapping gives blocks that were never written defined contents.
        _atmosphereDataMemory.AsSpan<float>().Fill(0.0f);

        VkDescriptorBufferInfo bufferInfo = new()
        {
            Buffer = _atmosphereDataBuffer.VkBuffer,
            Offset = (ByteSize64)ByteSize.Zero,
            Range = (ByteSize64)ByteSize.Of<ShaderStructs.AtmosphereData>()
        };

        // Only the buffer-info argument is supplied, so this writes the single uniform binding of
        // the data set.
        Utils.WriteDescriptorSets(_atmosphereDataDescriptorSet, default, default, default,
            new Span<VkDescriptorBufferInfo>(ref bufferInfo), default, Renderer);
    }

    /// <summary>
    /// Writes a block for every slotted body in this viewport's frame. Each block uses the body's
    /// position relative to the camera, zero packed screen coordinates and volumetric shadows
    /// switched off. PrepareAtmosphereData later overwrites the block of the planet actually drawn,
    /// so other passes reading an undrawn body's block see these values.
    /// </summary>
    public void BeginFrame(Viewport viewport, int frameIndex)
    {
        var camera = viewport.GetCamera();

        foreach (var (body, slot) in _planetSlots)
        {
            var atmoRef = body.BodyTemplate.AtmosphereReference;
            // Bodies whose template lacks an atmosphere reference keep whatever their block last
            // held.
            if (atmoRef == null) continue;

            ShaderStructs.AtmosphereData atmosphereData = FillPlanetAtmosphereData(camera, body, atmoRef,
                camera.GetPositionEgo(body).Pack(), 0f, slot);
            atmosphereData.VolumetricShadowsOpacity = 0.0f;

            WriteAtmosphereData(viewport.Index, frameIndex, slot, in atmosphereData);
        }
    }

    /// <summary>
    /// Blocks are laid out viewport-major, then frame, then slot. Example: viewport 1, frame 1,
    /// slot 2, with 2 frames and 3 slots, gives ((1×2+1)×3+2) = 11 strides.
    /// </summary>
    private ByteSize GetAtmosphereDataOffset(int viewportIndex, int frameIndex, int planetSlot) =>
        ((viewportIndex * _frameCount + frameIndex) * _atmosphereCount + planetSlot) * AtmosphereDataStride;

    /// <summary>
    /// Dynamic byte offset into the (viewport, frame, slot) atmosphere-data block. Falls back
    /// to the viewport's current slot when the body has no slot of its own.
    /// </summary>
    public ByteSize GetAtmosphereDataDynamicOffset(int viewportIndex, int frameIndex, AtmosphericBody body)
    {
        // A null or unslotted body uses the slot last prepared for this viewport instead of slot
        // 0.
        var slot = body != null && _planetSlots.TryGetValue(body, out var index)
            ? index
            : GetCurrentPlanetSlot(viewportIndex);

        return GetAtmosphereDataOffset(viewportIndex, frameIndex, slot);
    }

    // Offset for whatever slot the viewport's currently rendering with.
    public ByteSize GetCurrentAtmosphereDataOffset(int viewportIndex, int frameIndex) =>
        GetAtmosphereDataOffset(viewportIndex, frameIndex, GetCurrentPlanetSlot(viewportIndex));

    // Falls back to slot 0 for viewports beyond the tracked range.
    private int GetCurrentPlanetSlot(int viewportIndex) =>
        viewportIndex < _currentPlanetSlots.Length ? _currentPlanetSlots[viewportIndex] : 0;

    /// <summary>
    /// Copies straight into coherent mapped memory with no flush; separate frame indices give each
    /// frame in flight its own block to write.
    /// </summary>
    private void WriteAtmosphereData(int viewportIndex, int frameIndex, int planetSlot,
        in ShaderStructs.AtmosphereData atmosphereData)
    {
        _atmosphereDataMemory.Offset(GetAtmosphereDataOffset(viewportIndex, frameIndex, planetSlot)).As<ShaderStructs.AtmosphereData>() = atmosphereData;
    }

    /// <summary>
    /// Creates every LUT and, when godrays are enabled, the reduced-size depth image and the two
    /// godray images. A one-off command buffer then clears them to zero and leaves them in
    /// storage-write layout. The call waits on a fence until the GPU finishes, so it stalls the
    /// caller until the clears complete.
    /// </summary>
    private unsafe void BuildRenderTargets()
    {
        var vkDevice = ((Core.DORDERENDeviceContextEx)Renderer).Device;
        
        CommandBuffer commandBuffer = vkDevice.AllocateCommandBuffer(new()
        {
            CommandPool = Renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary,
        });

        // Colour LUTs use 16-bit float RGBA or RG formats; the range image and the downscaled
        // depth image use one 32-bit float channel.
        const VkFormat rgbaFormat = VkFormat.R16G16B16A16Sfloat;
        const VkFormat rgFormat = VkFormat.R16G16Sfloat;
        const VkFormat rangeFormat = VkFormat.R32Sfloat;
        const VkFormat depthFormat = VkFormat.R32Sfloat;

        // Layered images use a view over all layers, so shaders choose the planet's layer through
        // AtmosphereLutLayer.
        TransmittanceTarget = RenderImage.CreateColorStorage(Renderer, "Atmosphere Transmittance LUT",
            new VkExtent2D(TRANSMITTANCE_LUT_WIDTH, TRANSMITTANCE_LUT_HEIGHT), rgbaFormat,
            inArrayLayers: _atmosphereCount, inViewMode: RenderImageViewMode.FullArrayView);

        // The sky output, like the aerial-perspective output below, is split over an RGBA image
        // and an RG image.
        SkyColorRgbTransmittanceR = RenderImage.CreateColorStorage(Renderer,
            "Atmosphere Sky Color RGB Transmittance R",
            new VkExtent2D(SKY_LUT_WIDTH, SKY_LUT_HEIGHT), rgbaFormat);
        SkyTransmittanceGb = RenderImage.CreateColorStorage(Renderer, "Atmosphere Sky Transmittance GB",
            new VkExtent2D(SKY_LUT_WIDTH, SKY_LUT_HEIGHT), rgFormat);

        // A 96×96×96 volume; the aerial-perspective range image is a 2D image with the same width
        // and height.
        var apLutExtent = new VkExtent3D(AERIAL_PERSPECTIVE_LUT_WIDTH, AERIAL_PERSPECTIVE_LUT_HEIGHT,
            AERIAL_PERSPECTIVE_LUT_DEPTH);
        AerialPerspectiveColorRgbTransmittanceR =
            RenderImage.CreateVolumeStorage(Renderer, "Atmosphere Aerial Perspective Color RGB Transmittance R",
                apLutExtent, rgbaFormat);
        AerialPerspectiveTransmittanceGb =
            RenderImage.CreateVolumeStorage(Renderer, "Atmosphere Aerial Perspective Transmittance GB", apLutExtent,
                rgFormat);
        AerialPerspectiveRange = RenderImage.CreateColorStorage(Renderer, "Atmosphere Aerial Perspective Range",
            new VkExtent2D(AERIAL_PERSPECTIVE_LUT_WIDTH, AERIAL_PERSPECTIVE_LUT_HEIGHT), rangeFormat);
        _multipleScatteringTarget = RenderImage.CreateColorStorage(Renderer, "Atmosphere Multiple Scattering",
            new VkExtent2D(MULTIPLE_SCATTERING_LUT_WIDTH, MULTIPLE_SCATTERING_LUT_HEIGHT), rgbaFormat,
            inArrayLayers: _atmosphereCount, inViewMode: RenderImageViewMode.FullArrayView);
        AmbientTarget = RenderImage.CreateColorStorage(Renderer, "Atmosphere Ambient",
            new VkExtent2D(MULTIPLE_SCATTERING_LUT_WIDTH, MULTIPLE_SCATTERING_LUT_HEIGHT), rgbaFormat,
            inArrayLayers: _atmosphereCount, inViewMode: RenderImageViewMode.FullArrayView);

        // Godray images are created only if the setting is on at this moment; Build and
        // BuildGodraysResources read the setting again on their own.
        if (GameSettings.ShowGodrays())
        {
            // Integer division truncates, e.g. a 1366-wide extent gives 341 columns.
            _godraysWidth = Renderer.Extent.Width / GODRAYS_UPSCALING_WIDTH;
            _godraysHeight = Renderer.Extent.Height / GODRAYS_UPSCALING_HEIGHT;
            _godraysThreadGroups = Utils.GetComputeThreadGroups(new int2(_godraysWidth, _godraysHeight), SCATTERING_COMPUTE_THREAD_GROUP_SIZE);
            
            _downscaledDepth = RenderImage.CreateColorStorage(Renderer, 
                "Atmosphere Godrays Downscaled Depth",
                new VkExtent2D(_godraysWidth, _godraysHeight), 
                depthFormat);
            
            _lowResolutionGodraysFlip = RenderImage.CreateColorStorage(Renderer,
                "Atmosphere Low Res Godrays Flip", new VkExtent2D(_godraysWidth, _godraysHeight), 
                rgbaFormat);
            _lowResolutionGodraysFlop = RenderImage.CreateColorStorage(Renderer,
                "Atmosphere Low Res Godrays Flop", new VkExtent2D(_godraysWidth, _godraysHeight), 
                rgbaFormat);
            
            _godraysTargetCreated = true;
        }

        // Everything below is recorded into one command buffer and sent in a single submission.
        commandBuffer.Begin();

        {
            // Eight entries fit the eight LUTs. Each SubmitAndFlush records the pending barriers
            // so the same batch can be filled again.
            BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[8]);

            barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(SkyColorRgbTransmittanceR, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(SkyTransmittanceGb, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(AerialPerspectiveColorRgbTransmittanceR, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(AerialPerspectiveTransmittanceGb, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(AerialPerspectiveRange, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.Add(AmbientTarget, ImageBarrierInfo.Presets.TransferDst);

            barrierBatch.SubmitAndFlush(commandBuffer);
            
            // Zero in every channel, used for every clear below.
            var clearColor = new VkClearColorValue { Float32 = float4.Zero };

            commandBuffer.ClearColorImage(TransmittanceTarget.Image, VkImageLayout.TransferDstOptimal,
                &clearColor, [TransmittanceTarget.GetFullRange()]);

            commandBuffer.ClearColorImage(SkyColorRgbTransmittanceR.Image, VkImageLayout.TransferDstOptimal,
                &clearColor, [SkyColorRgbTransmittanceR.GetFullRange()]);
            commandBuffer.ClearColorImage(SkyTransmittanceGb.Image, VkImageLayout.TransferDstOptimal,
                &clearColor, [SkyTransmittanceGb.GetFullRange()]);

            commandBuffer.ClearColorImage(AerialPerspectiveColorRgbTransmittanceR.Image,
                VkImageLayout.TransferDstOptimal, &clearColor,
                [AerialPerspectiveColorRgbTransmittanceR.GetFullRange()]);
            commandBuffer.ClearColorImage(AerialPerspectiveTransmittanceGb.Image,
                VkImageLayout.TransferDstOptimal, &clearColor,
                [AerialPerspectiveTransmittanceGb.GetFullRange()]);
            commandBuffer.ClearColorImage(AerialPerspectiveRange.Image, VkImageLayout.TransferDstOptimal,
                &clearColor, [AerialPerspectiveRange.GetFullRange()]);

            commandBuffer.ClearColorImage(_multipleScatteringTarget.Image, VkImageLayout.TransferDstOptimal,
                &clearColor, [_multipleScatteringTarget.GetFullRange()]);
            commandBuffer.ClearColorImage(AmbientTarget.Image, VkImageLayout.TransferDstOptimal, &clearColor,
                [AmbientTarget.GetFullRange()]);

            // After clearing, the LUTs move to the storage-write preset that the first compute
            // passes expect.
            barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(SkyColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(SkyTransmittanceGb, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(AerialPerspectiveColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(AerialPerspectiveTransmittanceGb, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(AerialPerspectiveRange, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(AmbientTarget, ImageBarrierInfo.Presets.StorageWriteC);

            barrierBatch.SubmitAndFlush(commandBuffer);

            // The downscaled depth is only transitioned, not cleared. The two godray images are
            // cleared, so the first read of the alternating pair sees zeros.
            if (GameSettings.ShowGodrays())
            {
                barrierBatch.Add(_downscaledDepth, ImageBarrierInfo.Presets.StorageWriteC);
                barrierBatch.Add(_lowResolutionGodraysFlip, ImageBarrierInfo.Presets.TransferDst);
                barrierBatch.Add(_lowResolutionGodraysFlop, ImageBarrierInfo.Presets.TransferDst);
                barrierBatch.SubmitAndFlush(commandBuffer);
                
                commandBuffer.ClearColorImage(_lowResolutionGodraysFlip.Image, 
                    VkImageLayout.TransferDstOptimal, &clearColor, [_lowResolutionGodraysFlip.GetFullRange()]);
                commandBuffer.ClearColorImage(_lowResolutionGodraysFlop.Image, 
                    VkImageLayout.TransferDstOptimal, &clearColor, [_lowResolutionGodraysFlop.GetFullRange()]);
                
                barrierBatch.Add(_lowResolutionGodraysFlip, ImageBarrierInfo.Presets.StorageWriteC);
                barrierBatch.Add(_lowResolutionGodraysFlop, ImageBarrierInfo.Presets.StorageWriteC);
                barrierBatch.SubmitAndFlush(commandBuffer);
            }
        }

        commandBuffer.End();

        VkFenceCreateInfo fenceCreateInfo = new();
        // A fresh fence is created per call. Waiting with -1 blocks until the submission
        // completes; after that the fence and the command buffer are released.
        VkFence fence = vkDevice.CreateFence(ref fenceCreateInfo);
        ((Core.DORDERENDeviceContextEx)Renderer).Graphics.Submit(default, default, [commandBuffer], default, fence);
        vkDevice.WaitForFence(fence, -1);
        vkDevice.DestroyFence(fence);
        vkDevice.FreeCommandBuffers(Renderer.GraphicsAndComputeCommandPool, [commandBuffer]);
    }

    /// <summary>
    /// Moves the sky, transmittance and ambient LUTs to the given barrier preset in one batch; the
    /// aerial-perspective and multiple-scattering images are not included.
    /// </summary>
    public void TransitionLuts(CommandBuffer commandBuffer, ImageBarrierInfo newLayout)
    {
        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[4]);

        barrierBatch.Add(SkyColorRgbTransmittanceR, newLayout);
        barrierBatch.Add(SkyTransmittanceGb, newLayout);
        barrierBatch.Add(TransmittanceTarget, newLayout);
        barrierBatch.Add(AmbientTarget, newLayout);

        barrierBatch.SubmitAndFlush(commandBuffer);
    }

    /// <summary>
    /// Creates a pipeline wrapper for each LUT pass and for the composite pass from the current
    /// images, then writes the shared LUT descriptor set. BuildRenderTargets and UpdateTarget must
    /// both have run first, because their images are captured here.
    /// </summary>
    public unsafe void Build()
    {
        // The transmittance pass has no image inputs; later passes list it as an intermediate
        // image because they read it.
        _transmittancePassWrapper = new ComputePipelineWrapper([TransmittanceTarget],
            compShader: _transmittanceLutComputeShaderReference,
            setLayouts: [_atmosphereDataDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: Renderer, debugName: "AtmosphereRenderer.TransmittanceLutPass", clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment);

        // Sky and aerial-perspective passes read transmittance and multiple scattering, matching
        // the barriers in RenderSkyLut and RenderAerialPerspectiveLut.
        _skyPassWrapper = new ComputePipelineWrapper([SkyColorRgbTransmittanceR, SkyTransmittanceGb],
            intermediateImages: [TransmittanceTarget, _multipleScatteringTarget],
            compShader: _skyLutComputeShaderReference,
            setLayouts: [_atmosphereDataDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: Renderer, debugName: "AtmosphereRenderer.SkyLutPass", clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment);

        _aerialPerspectivePassWrapper = new ComputePipelineWrapper(
            [AerialPerspectiveColorRgbTransmittanceR, AerialPerspectiveTransmittanceGb, AerialPerspectiveRange],
            intermediateImages: [TransmittanceTarget, _multipleScatteringTarget],
            compShader: _aerialPerspectiveLutComputeShaderReference,
            setLayouts: [_atmosphereDataDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: Renderer, debugName: "AtmosphereRenderer.AerialPerspectiveLutPass",
            clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment
        );

        // Multiple scattering reads only transmittance, so it has to be dispatched after the
        // transmittance pass.
        _multipleScatteringPassWrapper = new ComputePipelineWrapper([_multipleScatteringTarget],
            intermediateImages: [TransmittanceTarget],
            compShader: _multipleScatteringShaderReference,
            setLayouts: [_atmosphereDataDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: Renderer, debugName: "AtmosphereRenderer.MultipleScatteringLutPass",
            clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment
        );

        _ambientPassWrapper = new ComputePipelineWrapper([AmbientTarget], intermediateImages: [TransmittanceTarget, _multipleScatteringTarget],
            compShader: _ambientShaderReference,
            setLayouts: [_atmosphereDataDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: Renderer, debugName: "AtmosphereRenderer.AmbientLutPass", clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment);

        bool showGodrays = GameSettings.ShowGodrays();
        
        // Specialization constant 0 is 0 for single-sample rendering and 1 otherwise, and Vulkan
        // fixes it when the pipeline is created. specEntry and specData are stack locals
        // referenced by pointer, so they have to be consumed before Build returns.
        int specData = GameSettings.GetSampleCount() == VkSampleCountFlags.Count1 ? 0 : 1;
        VkSpecializationMapEntry specEntry = new() { ConstantID = 0, Offset = (ByteSize32)ByteSize.Zero, Size = (ByteSize64)ByteSize.Of<int>() };

        VkSpecializationInfo specInfo = new()
        {
            MapEntryCount = 1,
            MapEntries = &specEntry,
            DataSize = (ByteSize64)ByteSize.Of<int>(),
            Data = &specData
        };

        // Writes the colour target and both transparency targets, and reads the depth image along
        // with every LUT. When godrays are off, AerialPerspectiveRange fills the three godray
        // bindings, so the binding count stays the same.
        _mainPassWrapper = new ComputePipelineWrapper([_target.ColorImage, _transparenciesColor.ColorImage, _transparenciesTransmittance.ColorImage], [_target.DepthImage],
            [
                TransmittanceTarget, SkyColorRgbTransmittanceR, SkyTransmittanceGb, AerialPerspectiveColorRgbTransmittanceR, AerialPerspectiveTransmittanceGb, 
                AerialPerspectiveRange, _multipleScatteringTarget,
                // Fallback when godrays are disabled
                showGodrays ? _lowResolutionGodraysFlip : AerialPerspectiveRange,
                showGodrays ? _lowResolutionGodraysFlop : AerialPerspectiveRange,
                showGodrays ? _downscaledDepth : AerialPerspectiveRange
            ], compShader: _atmosphereComputeShaderReference,
            setLayouts: [_atmosphereDataDescriptorSetLayout],
            framesInFlight: _frameCount,
            renderer: Renderer, debugName: "AtmosphereRenderer.MainPass", clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
            specializationInfo: specInfo);
        
        // Fills the shared LUT set that other techniques read through
        // GetAtmosphereLutsDescriptorSet: eight views, each with the linear clamp sampler and
        // declared in General layout.
        Utils.WriteDescriptorSets(_atmosphereLutsDescriptorSet, default,
            [
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = TransmittanceTarget.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = AerialPerspectiveColorRgbTransmittanceR.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = AerialPerspectiveTransmittanceGb.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = AerialPerspectiveRange.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = _multipleScatteringTarget.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = SkyColorRgbTransmittanceR.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = SkyTransmittanceGb.ImageView,
                    Sampler = _linearClampSampler
                },
                new VkDescriptorImageInfo
                {
                    ImageLayout = VkImageLayout.General,
                    ImageView = AmbientTarget.ImageView,
                    Sampler = _linearClampSampler
                }
            ],
            default, default, default, Renderer);
    }

    /// <summary>
    /// Stores the cloud renderer. When godrays are on, it then builds the depth-downscaling
    /// pipeline and a godray pipeline whose set layouts depend on whether a cloud renderer is
    /// present. Both pipelines rely on the godray images from BuildRenderTargets.
    /// </summary>
    private void BuildGodraysResources(bool useGodrays, CloudRenderer cloudRenderer)
    {
        _cloudRenderer = cloudRenderer;

        // With godrays off the godray pipelines stay unbuilt; DestroyFrameResources destroys them
        // only when _godraysTargetCreated is set.
        if (!useGodrays) return;

        _depthDownscalingPassWrapper = new ComputePipelineWrapper(
            [_downscaledDepth], [_target.DepthImage],
            compShader: _downscaleDepthComputeShaderReference,
            setLayouts: [],
            framesInFlight: _frameCount,
            renderer: Renderer, 
            debugName: "AtmosphereRenderer.DepthDownscalingPassWrapper",
            clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute);
        
        // A temporal noise texture from the mod library is passed to the godray pass as an extra
        // view.
        var noiseTexture = ModLibrary.Get<TextureReference>("TemporalNoise");

        if (cloudRenderer != null)
        {
            // With clouds, the cloud shadow-volume layout sits at set index 3 and the atmosphere
            // data at set index 4.
            _godraysPassWrapper = new ComputePipelineWrapper(
                [_lowResolutionGodraysFlip, _lowResolutionGodraysFlop],
                default,
                [TransmittanceTarget, _lowResolutionGodraysFlip, _lowResolutionGodraysFlop],
                [_downscaledDepth],
                compShader: _godraysComputeShaderReference,
                setLayouts:
                [
                    _textureSystem.Layout,
                    _sunShadow.TerrainShadowMap.MainSetLayout,
                    _godraysDataDescriptorSetLayout,
                    cloudRenderer.GetShadowVolumeDescriptorSetLayout(), 
                    _atmosphereDataDescriptorSetLayout
                ],
                framesInFlight: _frameCount,
                renderer: Renderer,
                debugName: "AtmosphereRenderer.GodraysPassWrapper",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
                additionalViews: [noiseTexture.ImageView]);
        }
        else
        {
            // Without a cloud renderer the shadow-volume set is dropped, which moves atmosphere
            // data to set index 3, and the shader is compiled with GODRAYS_NO_CLOUD_SHADOWS
            // defined.
            var options = RenderCore.ShaderModuleUtils.CloneDefaultCompileOptions();
            options.AddMacroDefinition("GODRAYS_NO_CLOUD_SHADOWS"u8);
            
            _godraysPassWrapper = new ComputePipelineWrapper(
                [_lowResolutionGodraysFlip, _lowResolutionGodraysFlop],
                default,
                [TransmittanceTarget, _lowResolutionGodraysFlip, _lowResolutionGodraysFlop],
                [_downscaledDepth],
                compShader: _godraysComputeShaderReference,
                setLayouts:
                [
                    _textureSystem.Layout,
                    _sunShadow.TerrainShadowMap.MainSetLayout,
                    _godraysDataDescriptorSetLayout,
                    _atmosphereDataDescriptorSetLayout
                ],
                framesInFlight: _frameCount,
                renderer: Renderer,
                debugName: "AtmosphereRenderer.GodraysPassWrapper",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute | VkShaderStageFlags.Fragment,
                additionalViews: [noiseTexture.ImageView],
                compileOptions: options);
        }
    }
    
    /// <summary>
    /// Compute-only technique, so there is no vertex input.
    /// </summary>
    protected override VertexInput MakeVertexInput() => null;

    /// <summary>
    /// Releases frame resources first, then the samplers, the godray data buffer and layout, the
    /// atmosphere buffer and both remaining layouts, and finally the base technique. Mapped memory
    /// is unmapped before its buffer is disposed.
    /// </summary>
    public override void Dispose()
    {
        var vkDevice = ((Core.DORDERENDeviceContextEx)Renderer).Device;

        DestroyFrameResources();
        
        vkDevice.DestroySampler(_pointClampSampler);
        vkDevice.DestroySampler(_linearClampSampler);
        
        _dynamicGodrayDataMemory.Unmap();
        _dynamicGodrayDataBuffer.Dispose();
        
        vkDevice.DestroyDescriptorSetLayout(_godraysDataDescriptorSetLayout);
        
        _atmosphereDataMemory.Unmap();
        _atmosphereDataBuffer.Dispose();

        vkDevice.DestroyDescriptorSetLayout(_atmosphereDataDescriptorSetLayout);

        vkDevice.DestroyDescriptorSetLayout(_atmosphereLutsDescriptorSetLayout);
        
        base.Dispose();
    }

    /// <summary>
    /// Records all atmosphere work for one planet in one viewport. It prepares the planet's data
    /// block, rebuilds its layered LUTs if the slot is invalid, regenerates the sky and
    /// aerial-perspective LUTs, renders godrays when selected, then composites. The sky and
    /// aerial-perspective images are single-layer, so each planet's pass rewrites them before its
    /// own composite.
    /// </summary>
    public void RenderWithCompute(PlanetTransparenciesRenderer.PlanetWithTransparencyInstance planetInstance, CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex)
    {
        // The viewport size feeds both the packed start coordinates and the composite dispatch
        // size.
        _screenWidth = inViewport.Size.X;
        _screenHeight = inViewport.Size.Y;
        
        // Altitude is the camera's distance from the body centre minus the mean radius, e.g. 6,871
        // km from a 6,371 km body gives 500 km.
        var diffVector = inViewport.GetCamera().PositionEcl - planetInstance.AtmosphericBody.GetPositionEcl();
        var rad = diffVector.Length();
        var alt = rad - planetInstance.AtmosphericBody.MeanRadius;
        AtmosphereReference atmoRef = planetInstance.GetAtmosphericReference();
        
        float4 screenExtents = PrepareAtmosphereData(inViewport.GetCamera(), planetInstance, atmoRef, alt, inViewport.Index, frameIndex, out var renderGodrays);

        using var planetRegion = inCommandBuffer.TagRegion(Profiler.GpuTag.AtmospherePlanet, planetInstance.AtmosphericBody.Id);
        // Read after PrepareAtmosphereData has set this viewport's slot for the planet.
        var slot = _currentPlanetSlots[inViewport.Index];
        // The layered images are built once per slot and reused until the flag is cleared by
        // InvalidatePlanetLuts, AssignPlanetSlots or OnRebuildFrameResources.
        if (!_planetLutsValid[slot])
        {
            using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.AtmospherePregeneratedLuts);
            
            // The three layered images are returned to storage-write before regeneration, whatever
            // layout earlier passes left them in.
            BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[3]);
            barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.Add(AmbientTarget, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.SubmitAndFlush(inCommandBuffer);

            // Order matters: multiple scattering reads transmittance, and ambient reads both.
            RenderTransmittanceLut(inCommandBuffer, inViewport);
            RenderMultipleScatteringLut(inCommandBuffer, inViewport);
            RenderAmbientLut(inCommandBuffer, inViewport);

            _planetLutsValid[slot] = true;
        }

        {
            // Rendered for every planet drawn, because these images hold one planet at a time.
            using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.AtmosphereLuts);
            RenderSkyLut(inCommandBuffer, inViewport);
            RenderAerialPerspectiveLut(inCommandBuffer, inViewport);
        }

        if (renderGodrays)
        {
            using var _ = inCommandBuffer.TagRegion(Profiler.GpuTag.Godrays);

            // Receives the camera-to-body vector computed above.
            RenderGodrays(inCommandBuffer, frameIndex, inViewport, planetInstance, diffVector);
        }

        // Reads everything produced above and writes only the planet's screen rectangle.
        using var __ = inCommandBuffer.TagRegion(Profiler.GpuTag.AtmosphereCompose);
        RenderScatteringToMainImage(inCommandBuffer, inViewport, screenExtents);
    }

    /// <summary>
    /// Fills the (viewport, frame, slot) block for this body and pins it as the
    /// recorded offset so LUT generation and the main pass both see a consistent block.
    /// </summary>
    private float4 PrepareAtmosphereData(Camera inCamera, PlanetTransparenciesRenderer.PlanetWithTransparencyInstance planetInstance,
        AtmosphereReference atmoRef, double cameraAltitude, int viewportIndex, int frameIndex, out bool renderGodrays)
    {
        var body = planetInstance.AtmosphericBody;
        // Screen extents use the atmosphere's outer radius, the mean radius plus the visual
        // height, so the rectangle covers the whole shell.
        float radius = (float)(body.MeanRadius + (double)atmoRef.Visual.Height);

        float4 screenExtents = Utils.FindSphereScreenExtents(planetInstance.Position, radius, inCamera.MVP.viewProjection);

        // The rectangle's top-left pixel is packed into one float, e.g. extents X 0.25 and Y 0.5
        // on 1920×1080 pack 480 and 540.
        float packedStartCoordinates = Utils.PackShortsIntoFloat(
            (ushort)(screenExtents.X * _screenWidth),
            (ushort)(screenExtents.Y * _screenHeight));

        // Unslotted bodies fall back to layer 0, as in GetLutLayer.
        int lutLayer = _planetSlots.TryGetValue(body, out var slot) ? slot : 0;

        ShaderStructs.AtmosphereData atmoData = FillPlanetAtmosphereData(inCamera, body, atmoRef, planetInstance.Position, packedStartCoordinates, lutLayer);
        
        // Godrays only for the billboarded nearby body, below the fade-out altitude.
        renderGodrays = GameSettings.ShowGodrays()
                        && inCamera.NearbyCelestial?.IsBillboarded() == true
                        && inCamera.NearbyCelestial == body
                        && cameraAltitude < GODRAYS_FADEOUT_END_ALTITUDE_M;

        // Without godrays the shadow opacity is zeroed and the flip flag is left unchanged.
        if (!renderGodrays) atmoData.VolumetricShadowsOpacity = 0.0f;
        else
        {
            // Linear fade across the band: at 750 km the ratio is (750,000 − 500,000) / 500,000 =
            // 0.5, so opacity is 0.5; at 300 km the ratio clamps to 0 and opacity is 1.
            double normalisedLerp = 1.0 - Math.Clamp((cameraAltitude - GODRAYS_FADEOUT_START_ALTITUDE_M) /
                                                     (GODRAYS_FADEOUT_END_ALTITUDE_M - GODRAYS_FADEOUT_START_ALTITUDE_M), 0.0, 1.0);
                                                     
            atmoData.VolumetricShadowsOpacity = (float)normalisedLerp;
            // Toggled once per prepared planet with godrays, so consecutive godray frames
            // alternate between the two images.
            _godraysUseFlip = !_godraysUseFlip;
        }
        
        atmoData.VolumetricShadowsUseFlip = _godraysUseFlip ? 1 : 0;

        // Recording the slot, the offset and the block together keeps every pass recorded
        // afterwards for this planet on the same block.
        _currentPlanetSlots[viewportIndex] = lutLayer;
        _recordingAtmosphereDataOffset = GetAtmosphereDataOffset(viewportIndex, frameIndex, lutLayer);
        WriteAtmosphereData(viewportIndex, frameIndex, lutLayer, in atmoData);

        return screenExtents;
    }

    /// <summary>
    /// Builds a block from the atmosphere reference: scattering coefficients with scale heights,
    /// the planet position with packed coordinates, Mie phase and absorption, radii, ozone and the
    /// LUT layer. Being static, it reads no renderer state.
    /// </summary>
    private static ShaderStructs.AtmosphereData FillPlanetAtmosphereData(Camera inCamera, AtmosphericBody body,
        AtmosphereReference atmoRef, float3 planetPosition, float packedStartCoordinates, int lutLayer)
    {
        ShaderStructs.AtmosphereData atmosphereData = new();

        atmosphereData.RayleighCoefficientsAndScaleHeight = new float4(atmoRef.Visual.RayleighScattering.Coefficients.Get().Pack(), (float)(double)atmoRef.Visual.RayleighScattering.ScaleHeight);
        atmosphereData.MieCoefficientsAndScaleHeight = new float4(atmoRef.Visual.MieScattering.Coefficients.Get().Pack(), (float)(double)atmoRef.Visual.MieScattering.ScaleHeight);

        atmosphereData.PlanetPositionAndPackedScreenStartCoords = new float4(planetPosition, packedStartCoordinates);

        atmosphereData.MiePhaseFunctionAsymmetry = new((float3)atmoRef.Visual.MieScattering.PhaseFunctionAsymmetry, 0.0f);
        atmosphereData.MieAbsorptionMultiplier = (float)(double)atmoRef.Visual.MieScattering.AbsorptionMultiplier;

        // The bottom radius is the mean radius plus the start height, and the top radius is the
        // mean radius plus the visual height, e.g. 6,371,000 + 100,000 = 6,471,000 for the top.
        atmosphereData.BottomRadius = (float)(body.MeanRadius + (double)atmoRef.Visual.StartHeight);
        atmosphereData.TopRadius = (float)(body.MeanRadius + (double)atmoRef.Visual.Height);
        atmosphereData.PlanetRadius = (float)body.MeanRadius;
        // 0 marks the camera's nearby body, 1 any other body.
        atmosphereData.DistantPlanet = body == inCamera.NearbyCelestial ? 0 : 1;

        atmosphereData.ozoneCoefficientsAndAltitude = new(atmoRef.Visual.Ozone.Coefficients.Get().Pack(), (float)atmoRef.Visual.Ozone.Altitude.InMeters());
        atmosphereData.OzoneExtent = (float)atmoRef.Visual.Ozone.Extent.InMeters();

        atmosphereData.DistancePrecisionThreshold = DistancePrecisionThreshold;

        atmosphereData.AtmosphereLutLayer = lutLayer;

        return atmosphereData;
    }

    /// <summary>
    /// Dispatches the transmittance LUT with the recorded block. No barrier is needed here, because
    /// RenderWithCompute has already put the image in storage-write.
    /// </summary>
    private void RenderTransmittanceLut(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        _transmittancePassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [_atmosphereDataDescriptorSet],
            [(ByteSize32)_recordingAtmosphereDataOffset]);
        inCommandBuffer.Dispatch(_transmittanceLutThreadGroups.X, _transmittanceLutThreadGroups.Y, 1);
    }

    /// <summary>
    /// Makes transmittance readable and multiple scattering writable before dispatching with the
    /// multiple-scattering group count.
    /// </summary>
    private void RenderMultipleScatteringLut(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[2]);
        barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);
        
        _multipleScatteringPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [_atmosphereDataDescriptorSet],
            [(ByteSize32)_recordingAtmosphereDataOffset]);
        inCommandBuffer.Dispatch(_multipleScatteringLutThreadGroups.X, _multipleScatteringLutThreadGroups.Y, 1);
    }

    /// <summary>
    /// Reuses the multiple-scattering group count, since the ambient image has the same 32×32 size.
    /// </summary>
    private void RenderAmbientLut(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[3]);
        barrierBatch.Add(AmbientTarget, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);
        
        _ambientPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [_atmosphereDataDescriptorSet],
            [(ByteSize32)_recordingAtmosphereDataOffset]);
        inCommandBuffer.Dispatch(_multipleScatteringLutThreadGroups.X, _multipleScatteringLutThreadGroups.Y, 1);
    }

    /// <summary>
    /// Rewrites the single-layer sky images after switching the layered inputs to read.
    /// </summary>
    private void RenderSkyLut(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[4]);
        barrierBatch.Add(SkyColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(SkyTransmittanceGb, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);
        
        _skyPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [_atmosphereDataDescriptorSet],
            [(ByteSize32)_recordingAtmosphereDataOffset]);
        inCommandBuffer.Dispatch(_skyLutThreadGroups.X, _skyLutThreadGroups.Y, 1);
    }

    /// <summary>
    /// A 3D dispatch over the aerial-perspective volume; the range image is written in the same
    /// pass.
    /// </summary>
    private void RenderAerialPerspectiveLut(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[5]);
        barrierBatch.Add(AerialPerspectiveColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(AerialPerspectiveTransmittanceGb, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(AerialPerspectiveRange, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);
        
        _aerialPerspectivePassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [_atmosphereDataDescriptorSet],
            [(ByteSize32)_recordingAtmosphereDataOffset]);
        inCommandBuffer.Dispatch(_apLutThreadGroups.X, _apLutThreadGroups.Y, _apLutThreadGroups.Z);
    }

    /// <summary>
    /// Makes every LUT readable, binds the recorded block, and dispatches only over the planet's
    /// screen rectangle rather than the full viewport.
    /// </summary>
    private void RenderScatteringToMainImage(CommandBuffer inCommandBuffer, Viewport inViewport, float4 screenExtents)
    {
        BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[8]);
        barrierBatch.Add(SkyColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(SkyTransmittanceGb, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(AerialPerspectiveColorRgbTransmittanceR, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(AerialPerspectiveTransmittanceGb, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(AerialPerspectiveRange, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(AmbientTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(TransmittanceTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_multipleScatteringTarget, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(inCommandBuffer);

        _mainPassWrapper.BindPipeline(inCommandBuffer, inViewport.Index, [_atmosphereDataDescriptorSet],
            [(ByteSize32)_recordingAtmosphereDataOffset]);
        // The rectangle size in pixels comes from the normalized extents, e.g. (0.75 − 0.25) ×
        // 1920 = 960, giving ceil(960 / 8) = 120 groups.
        float screenWidth = _screenWidth * (screenExtents.Z - screenExtents.X);
        float screenHeight = _screenHeight * (screenExtents.W - screenExtents.Y);
        int groupX = (int)MathF.Ceiling(screenWidth / SCATTERING_COMPUTE_THREAD_GROUP_SIZE);
        int groupY = (int)MathF.Ceiling(screenHeight / SCATTERING_COMPUTE_THREAD_GROUP_SIZE);
        inCommandBuffer.Dispatch(groupX, groupY, 1);
    }

    /// <summary>
    /// Only stores the targets; the composite pipeline picks them up on the next Build.
    /// </summary>
    public void UpdateTarget(RenderTarget target, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
    {
        _target = target;
        _transparenciesColor = transparenciesColor;
        _transparenciesTransmittance = transparenciesTransmittance;
    }

    /// <summary>
    /// Order: destroy the old pipelines and images, clear validity, create the images, then build
    /// the pipelines that reference them. Godray pipelines are destroyed here but recreated by
    /// BuildGodraysResources, not by Build.
    /// </summary>
    protected override void OnRebuildFrameResources()
    {
        DestroyFrameResources();
        // Targets are recreated, so every slot's LUTs must be regenerated.
        Array.Clear(_planetLutsValid);
        BuildRenderTargets();
        Build();
    }

    /// <summary>
    /// Rebuilds the godray pipelines against the given cloud renderer, or builds the variant
    /// without cloud shadows when it is null.
    /// </summary>
    public void SetGodraysShadowVolume(CloudRenderer cloudRenderer)
    {
        BuildGodraysResources(GameSettings.ShowGodrays(), cloudRenderer);
    }

    /// <summary>
    /// Destroys the LUT pipelines and images, and destroys the godray images and pipelines only
    /// when they were created. It clears both godray flags so the next build starts fresh.
    /// </summary>
    private void DestroyFrameResources()
    {
        _transmittancePassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
        _skyPassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
        _aerialPerspectivePassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
        _mainPassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
        _multipleScatteringPassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
        _ambientPassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
        
        TransmittanceTarget.Dispose();
        SkyColorRgbTransmittanceR.Dispose();
        SkyTransmittanceGb.Dispose();
        AerialPerspectiveColorRgbTransmittanceR.Dispose();
        AerialPerspectiveTransmittanceGb.Dispose();
        AerialPerspectiveRange.Dispose();
        
        _multipleScatteringTarget.Dispose();
        AmbientTarget.Dispose();
        
        if (_godraysTargetCreated)
        {
            _downscaledDepth.Dispose();
            
            _lowResolutionGodraysFlip.Dispose();
            _lowResolutionGodraysFlop.Dispose();
            
            _depthDownscalingPassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
            _godraysPassWrapper.Destroy(((Core.DORDERENDeviceContextEx)Renderer).Device);
            
            _godraysTargetCreated = false;
            // Reset along with the godray images it refers to.
            _godraysFirstFrameRendered = false;
        }
    }

    #region UI
    
    /// <summary>
    /// Draws the atmosphere editor for one selected planet. Visual edits change the body's
    /// atmosphere reference in place, recompute its boundary height and invalidate its cached LUTs.
    /// Physical edits recompute the boundary height without invalidating LUTs. The menu bar
    /// switches planets and copies the settings as XML.
    /// </summary>
    public void OnDrawUi(Camera camera, List<PlanetTransparenciesRenderer.PlanetWithTransparencyInstance> atmosphericPlanets)
    {
        if (!ShowEditor) return;

        // init editor planet
        if (SelectedPlanet == null)
            SelectedPlanet = atmosphericPlanets.FirstOrDefault().AtmosphericBody;

        var flags = ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.MenuBar;

        // initial placement when loaded
        ImGui.SetNextWindowSize(new(700, 550), ImGuiCond.Appearing);
        
        // ImGui requires End even when Begin returns false, so End is called before returning.
        if (!ImGui.Begin("Atmosphere", ref ShowEditor, flags))
        {
            ImGui.End();
            return;
        }

        // Focus, hover or an active widget sets Program.IsWindowOpen; nothing in this method
        // clears it.
        if (ImGui.IsWindowFocused() ||
            ImGui.IsAnyItemActive() ||
            ImGui.IsAnyItemHovered() ||
            ImGui.IsWindowHovered())
            Program.IsWindowOpen = true;

        // All three may be null when no planet is selected or the planet has no atmosphere; each
        // section below checks before use.
        var scatteringProperties = SelectedPlanet?.BodyTemplate.AtmosphereReference;
        var scatteringVisualProperties = scatteringProperties?.Visual;
        var scatteringPhysicalProperties = scatteringProperties?.Physical;

        if (ImGui.BeginMenuBar())
        {
            if (ImGui.BeginMenu(SelectedPlanet?.Id ?? "Select Planet"))
            {
                foreach (var atmosphericPlanet in atmosphericPlanets)
                    if (ImGui.MenuItem(atmosphericPlanet.AtmosphericBody.Id, default, SelectedPlanet == atmosphericPlanet.AtmosphericBody, true))
                        SelectedPlanet = atmosphericPlanet.AtmosphericBody;

                ImGui.EndMenu();
            }

            // Copying is offered only when the selected planet has an atmosphere.
            if (SelectedPlanet != null && scatteringProperties != null &&
                ImGui.MenuItem("Copy To Clipboard", default, false, true))
            {
                DefaultCategory.Log.Info($"scattering data for '{SelectedPlanet.Id}' copied to clipboard");
                XmlSerializer xmlSerializer = new(typeof(AtmosphereReference));
                using var stringWriter = new StringWriter();
                // Builds a fresh reference instead of serializing the live one, with every colour
                // coefficient multiplied by 1000, e.g. 5.8e-6 becomes 5.8e-3. Scale heights,
                // phase, absorption, ozone placement and physical values are copied unchanged.
                var volumetricScatteringReference = new AtmosphereReference
                {
                    Visual = new()
                    {
                        RayleighScattering = new()
                        {
                            Coefficients = new()
                            {
                                R = scatteringVisualProperties.RayleighScattering.Coefficients.R * 1000d,
                                G = scatteringVisualProperties.RayleighScattering.Coefficients.G * 1000d,
                                B = scatteringVisualProperties.RayleighScattering.Coefficients.B * 1000d
                            },
                            ScaleHeight = scatteringVisualProperties.RayleighScattering.ScaleHeight
                        },
                        MieScattering = new()
                        {
                            Coefficients = new()
                            {
                                R = scatteringVisualProperties.MieScattering.Coefficients.R * 1000d,
                                G = scatteringVisualProperties.MieScattering.Coefficients.G * 1000d,
                                B = scatteringVisualProperties.MieScattering.Coefficients.B * 1000d
                            },
                            ScaleHeight = scatteringVisualProperties.MieScattering.ScaleHeight,
                            PhaseFunctionAsymmetry = scatteringVisualProperties.MieScattering.PhaseFunctionAsymmetry,
                            AbsorptionMultiplier = scatteringVisualProperties.MieScattering.AbsorptionMultiplier
                        },
                        Ozone = new()
                        {
                            Coefficients = new()
                            {
                                R = scatteringVisualProperties.Ozone.Coefficients.R * 1000d,
                                G = scatteringVisualProperties.Ozone.Coefficients.G * 1000d,
                                B = scatteringVisualProperties.Ozone.Coefficients.B * 1000d
                            },
                            Altitude = scatteringVisualProperties.Ozone.Altitude,
                            Extent = scatteringVisualProperties.Ozone.Extent
                        }
                    },
                    Physical = new()
                    {
                        SeaLevelPressure = scatteringPhysicalProperties.SeaLevelPressure,
                        SeaLevelDensity = scatteringPhysicalProperties.SeaLevelDensity,
                        ScaleHeight = scatteringPhysicalProperties.ScaleHeight
                    }
                };

                xmlSerializer.Serialize(stringWriter, volumetricScatteringReference);
                string xml = stringWriter.ToString();
                ImGui.SetClipboardText(xml);

            }

            ImGui.EndMenuBar();
        }

        if (scatteringVisualProperties != null)
        {
            var regionFlags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;
            // Set by any visual edit and checked once, after all sections are drawn.
            bool changed = false;

            // Whole Volume Visual Properties
            if (ImGui.CollapsingHeader("Visual settings", regionFlags))
            {
                ImGui.Text($"Visual atmosphere height {scatteringVisualProperties.Height.InKilometers():F2} (km)");
                    
                ImGui.Indent(20f);

                // Rayleigh Visual Properties
                if (ImGui.CollapsingHeader("Rayleigh", regionFlags))
                {
                    ImGuiHelper.BeginColumns(2, false);

                    RayleighScatteringReference rayleigh = scatteringVisualProperties.RayleighScattering;

                    // Tint is the coefficients divided by their intensity; a zero intensity shows
                    // black instead of dividing by zero.
                    double3 rayleighTint = rayleigh.Coefficients.Intensity > 0
                        ? (double3)rayleigh.Coefficients / rayleigh.Coefficients.Intensity
                        : double3.Zero;

                    float3 rayleighTintOut = rayleighTint.Pack();
                    if (ImGuiHelper.DrawColor3("Tint", ref rayleighTintOut))
                    {
                        rayleigh.SetTint(rayleighTintOut.Unpack());
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    // Shown as intensity divided by 0.001, e.g. 0.0058 displays as 5.8. Edits are
                    // clamped to at least 1e-10, then multiplied back by 0.001.
                    float rayleighIntensityDisplay = (float)(rayleigh.Coefficients.Intensity / 0.001);
                    if (ImGuiHelper.DrawFloat("Intensity (km^-1)", ref rayleighIntensityDisplay))
                    {
                        rayleighIntensityDisplay = MathF.Max(1e-10f, rayleighIntensityDisplay);
                        rayleigh.SetMagnitude(rayleighIntensityDisplay * 0.001);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    // Scale height is edited in kilometres between 0.001 and 10,000 and stored
                    // through SetScaleHeight.
                    float rayleighHeightKm = (float)rayleigh.ScaleHeight.InKilometers();
                    if (ImGuiHelper.DrawFloat("Scale Height (km)", ref rayleighHeightKm, min: 0.001f, max: 10000f))
                    {
                        rayleigh.SetScaleHeight(rayleighHeightKm, DistanceUnit.Kilometers);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    ImGuiHelper.EndColumns();
                }

                // Mie Visual Properties
                if (ImGui.CollapsingHeader("Mie", regionFlags))
                {
                    ImGuiHelper.BeginColumns(2, false);

                    MieScatteringReference mie = scatteringVisualProperties.MieScattering;

                    double3 mieTint = mie.Coefficients.Intensity > 0
                        ? (double3)mie.Coefficients / mie.Coefficients.Intensity
                        : double3.Zero;

                    float3 mieTintOut = mieTint.Pack();
                    if (ImGuiHelper.DrawColor3("Tint", ref mieTintOut))
                    {
                        mie.SetTint(mieTintOut.Unpack());
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    float mieIntensityDisplay = (float)(mie.Coefficients.Intensity / 0.001);
                    if (ImGuiHelper.DrawFloat("Intensity (km^-1)", ref mieIntensityDisplay))
                    {
                        mieIntensityDisplay = MathF.Max(1e-10f, mieIntensityDisplay);
                        mie.SetMagnitude(mieIntensityDisplay * 0.001);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    float mieHeightKm = (float)mie.ScaleHeight.InKilometers();
                    if (ImGuiHelper.DrawFloat("Scale Height (km)", ref mieHeightKm, min: 0.001f, max: 10000f))
                    {
                        mie.SetScaleHeight(mieHeightKm, DistanceUnit.Kilometers);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    // Phase asymmetry and absorption edits do not recompute the boundary height,
                    // but they still invalidate the LUTs.
                    float3 asymmetry = mie.PhaseFunctionAsymmetry.ToDouble3().Pack();
                    if (ImGuiHelper.DrawFloat("Phase asymmetry", ref asymmetry))
                    {
                        mie.SetPhaseFunctionAsymmetry(asymmetry);
                        changed = true;
                    }

                    float absorption = (float)mie.AbsorptionMultiplier;
                    if (ImGuiHelper.DrawFloat("Absorption ratio", ref absorption, min: 0.0f, max: 10000f))
                    {
                        mie.SetAbsorptionMultiplier(absorption);
                        changed = true;
                    }

                    ImGuiHelper.EndColumns();
                }

                // Ozone Visual Properties
                if (ImGui.CollapsingHeader("Ozone", regionFlags))
                {
                    ImGuiHelper.BeginColumns(2, false);

                    OzoneReference ozone = scatteringVisualProperties.Ozone;

                    double3 ozoneTint = ozone.Coefficients.Intensity > 0
                        ? (double3)ozone.Coefficients / ozone.Coefficients.Intensity
                        : double3.Zero;

                    float3 ozoneTintOut = ozoneTint.Pack();
                    if (ImGuiHelper.DrawColor3("Tint", ref ozoneTintOut))
                    {
                        ozone.SetTint(ozoneTintOut.Unpack());
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    float ozoneIntensityDisplay = (float)(ozone.Coefficients.Intensity / 0.001);
                    if (ImGuiHelper.DrawFloat("Intensity (km^-1)", ref ozoneIntensityDisplay))
                    {
                        ozoneIntensityDisplay = MathF.Max(1e-10f, ozoneIntensityDisplay);
                        ozone.SetMagnitude(ozoneIntensityDisplay * 0.001);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    float ozoneAltitudeKm = (float)ozone.Altitude.InKilometers();
                    if (ImGuiHelper.DrawFloat("Altitude (km)", ref ozoneAltitudeKm, min: 0.001f, max: 10000f))
                    {
                        ozone.SetAltitude(ozoneAltitudeKm, DistanceUnit.Kilometers);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    float ozoneExtentKm = (float)ozone.Extent.InKilometers();
                    if (ImGuiHelper.DrawFloat("Extent (km)", ref ozoneExtentKm, min: 0.001f, max: 10000f))
                    {
                        ozone.SetExtent(ozoneExtentKm, DistanceUnit.Kilometers);
                        scatteringVisualProperties.CalculateBoundaryHeight();
                        changed = true;
                    }

                    ImGuiHelper.EndColumns();
                }

                ImGui.Unindent(20f);
            }

            // One invalidation covers every visual edit made this frame.
            if (changed) InvalidatePlanetLuts(SelectedPlanet);
        }

        ImGui.NewLine();

        // Physical edits never set changed, so the cached LUTs are left as they are.
        if (scatteringPhysicalProperties != null)
        {
            var regionFlags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;

            if (ImGui.CollapsingHeader("Physical settings", regionFlags))
            {
                ImGui.Text($"Physical atmosphere height {scatteringPhysicalProperties.Height.InKilometers():F2} (km)");

                ImGuiHelper.BeginColumns(2, false);

                // Sea level pressure
                float seaLevelPressureAtm = (float)scatteringPhysicalProperties.SeaLevelPressure.Atm;
                // Edited in atmospheres and stored in pascals, e.g. 1 atm becomes
                // STANDARD_ATMOSPHERE_TO_PASCAL pascals.
                if (ImGuiHelper.DrawFloat("Sea-level pressure (atm)", ref seaLevelPressureAtm, min: 0.001f, max: 100f))
                {
                    scatteringPhysicalProperties.SeaLevelPressure =
                        new(seaLevelPressureAtm * Constants.STANDARD_ATMOSPHERE_TO_PASCAL);
                    scatteringPhysicalProperties.CalculateBoundaryHeight();
                }

                // Sea level density
                float seaLevelDensity = (float)scatteringPhysicalProperties.SeaLevelDensity;
                if (ImGuiHelper.DrawFloat("Sea-level density (kg/m³)", ref seaLevelDensity, min: 0.001f, max: 1000f))
                {
                    scatteringPhysicalProperties.SeaLevelDensity = new DensityReference(seaLevelDensity);
                    scatteringPhysicalProperties.CalculateBoundaryHeight();
                }

                // Scale height
                float scaleHeightKm = (float)scatteringPhysicalProperties.ScaleHeight.InKilometers();
                if (ImGuiHelper.DrawFloat("Scale Height (km)", ref scaleHeightKm, min: 0.001f, max: 10000f))
                {
                    scatteringPhysicalProperties.SetScaleHeight(scaleHeightKm, DistanceUnit.Kilometers);
                    scatteringPhysicalProperties.CalculateBoundaryHeight();
                }

                ImGuiHelper.EndColumns();
            }
        }

        ImGui.End();
    }

    #endregion
}
