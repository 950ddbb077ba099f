using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi.Abstractions;
using static Ellatix.VulkanApi.Abstractions.Presets;
using VertexInput = Ellatix.VulkanApi.Abstractions.VertexInput;
using RenderCore;
using RenderCore.Systems;
using CommunityToolkit.HighPerformance;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Packs per-light square tiles into one depth atlas each frame, writes their matrices into a
/// per-frame uniform buffer, and has the registered providers draw casters into each tile.
/// </summary>
public class LightSystemShadowMap : IDisposable
{
    /// <summary>
    /// Used for the atlas target and, through it, the depth pass pipeline.
    /// </summary>
    public const VkFormat DEPTH_FORMAT = VkFormat.D16Unorm;

    private readonly IGlobalRenderSystem _renderSystem;
    private readonly GpuTextureSystem    _textureLibrary;
    private readonly int                 _framesInFlight;

    public readonly  uint                AtlasSize;
    private readonly ShadowRenderTarget _shadowAtlasTexture;
    public readonly  int                TextureHandle;

    private readonly TextureRectPacker        _rectPacker;
    private readonly uint                     _defaultTileSize;
    private          uint                     _maxShadowCasters;

    private readonly List<TextureRectPacker.PackRect> _tileRects;
    private readonly List<ByteSize>                   _tileOffsets;

    // Transient storage buffer that holds one world->shadow-clip matrix slot per shadow face per frame.
    private TransientVkBuffer _transientBuffer;
    private ByteSize          _frameOffset;
    /// <summary>
    /// Advances past each registered light's matrix slots. _frameOffset stays at the start of the
    /// frame's region.
    /// </summary>
    private ByteSize          _currentFrameOffset;
    /// <summary>
    /// float4x4 aligned to MinUniformBufferOffsetAlignment, because dynamic uniform offsets must be
    /// multiples of it.
    /// </summary>
    private readonly ByteSize _instanceStride;

    // Shadow Pass
    public readonly DescriptorSetLayoutEx DepthPassSetLayout;
    public          VkDescriptorSet       DepthPassSet;
    public          VkPipelineLayout      DepthPassPipelineLayout;
    public          VkPipeline            DepthPassPipeline;

    public ByteSize       AtlasByteSize      => Utils.GetImageByteSize(_shadowAtlasTexture.Depth);
    public IRenderPassInfo ShadowAtlasRenderPassInfo => _shadowAtlasTexture;
    /// <summary>
    /// Counts lights, not faces.
    /// </summary>
    public int            RegisteredShadowCount => _tileRects.Count;
    public float          LastFrameAtlasOccupancy => _rectPacker.Occupancy();
    public uint           DefaultTileSize    => _defaultTileSize;

    // Registered shadow-caster backends. Each backend owns one category of shadow casters.
    // The atlas is shared; the providers iterate their own storage and synthesise draws.
    private readonly List<IShadowCasterProvider> _shadowCasterProviders = new();
    public           IReadOnlyList<IShadowCasterProvider> ShadowCasterProviders => _shadowCasterProviders;

    // Per-light draw scratch. Sized for the worst case (a positional light writes 4 faces).
    private readonly ShadowFaceDrawInfo[] _faceDrawInfoScratch = new ShadowFaceDrawInfo[4];

    /// <summary>
    /// The invalid ID marks the debug texture as not yet created.
    /// </summary>
    protected ImTextureRef ImGuiTexShadowAtlas = new() { _TexID = ImTextureID.Invalid };

    //--- Public API ---

    public unsafe LightSystemShadowMap(IGlobalRenderSystem inRenderSystem, GpuTextureSystem inTextureSystem, uint inMaxShadowCasters, uint inAtlasSize)
    {
        _renderSystem = inRenderSystem;
        _textureLibrary = inTextureSystem;
        _maxShadowCasters = inMaxShadowCasters;
        AtlasSize = inAtlasSize;

        var frameCtx = _renderSystem.DeviceContext;
        _framesInFlight =  frameCtx.RenderContext.FramesInFlight;

        var maxCount = (int)_maxShadowCasters;
        _rectPacker = new TextureRectPacker(AtlasSize);
        _tileRects = new List<TextureRectPacker.PackRect>(maxCount);
        _tileOffsets = new List<ByteSize>(maxCount);

        // Compute a uniform tile size so the atlas holds up to _maxShadowCasters at once.
        // ceil(sqrt(max)) lanes per row/column ensures N tiles always fit in the available grid.
        // If used tile count for the frame exceeds slot count, register returns uint.MaxValue
        var lanes = (uint)Math.Ceiling(Math.Sqrt(Math.Max(_maxShadowCasters, 1)));
        // Worked example: max 10 with a 4096 atlas gives lanes = ceil(sqrt(10)) = 4 and rawTile =
        // 1024. Max 5 with a 2000 atlas gives lanes 3, rawTile 666, aligned down to 656. A max of
        // 0 is treated as 1 lane.
        var rawTile = AtlasSize / lanes;
        // Aligned down to 16 but never below 16, the smallest tile the register methods accept.
        _defaultTileSize = Math.Max(rawTile / 16 * 16, 16); // align down to 16px for GPU efficiency but avoid zero

        var shadowConfig = new DepthCompareShadowConfig() { DepthFormat = DEPTH_FORMAT };

        // Create atlas depth texture + attachment
        _shadowAtlasTexture = new ShadowRenderTarget(
            inRenderSystem,
            "ShadowMapSystem.AtlasTexture",
            (int)AtlasSize,
            1, // redundant since we only need a 2D texture for the atlas, not a cube/array
            ShadowRenderTarget.TextureMode.SingleLayer,
            shadowConfig,
            false);

        // Bind the atlas depth texture for sampling
        TextureHandle = _textureLibrary.BindTexture(_shadowAtlasTexture.Depth.Texture);

        // Must come before CreateDescriptors, which binds _transientBuffer.Buffer into the
        // descriptor set.
        CreateStorageBuffer(out _instanceStride, out _transientBuffer);

        // Create image texture bindings and pipelines for each pass
        CreateDescriptors(inRenderSystem.Globals.DescriptorPool, out DepthPassSetLayout, out DepthPassSet);
        CreatePipelineLayout(DepthPassSetLayout, out DepthPassPipelineLayout);

        // One float3 position per vertex is the only input the depth pass reads.
        var depthPassVertexInput = new VertexInput(bindingCapacity: 1, attributeCapacity: 1)
            .AddAttributeBinding<float3>(location: 0, binding: 0, vertexInputRate: VkVertexInputRate.Vertex);

        var shaderRef = ModLibrary.Get<ShaderReference>("ShadowPass");
        var shaderStages = new VkPipelineShaderStageCreateInfo
        {
            Name   = Entrypoint.Main,
            Module = shaderRef.Shader.Value,
            Stage  = shaderRef.Stage
        };
        // A single-stage span over a local. It is only valid until CreatePipeline returns.
        var stages = new Span<VkPipelineShaderStageCreateInfo>(ref shaderStages);

        CreatePipeline(out DepthPassPipeline, DepthPassPipelineLayout, stages, depthPassVertexInput);
    }

    /// <summary>
    /// Allocates per-frame GPU memory to support all possible shadow maps and register them with the transient system
    /// </summary>
    private void CreateStorageBuffer(out ByteSize outInstanceStride, out TransientVkBuffer outBuffer)
    {
        var srcAlign = Utils.MinUniformBufferOffsetAlignment;

        // One float4x4 slot per shadow face.
        outInstanceStride = ByteSize.Of<float4x4>().AlignTo(srcAlign);

        // Sized as if every caster were a point light (4 slots each), for every frame in flight.
        // For example, a 256-byte stride with 16 casters and 3 frames gives 256 * 16 * 4 * 3 =
        // 49152 bytes.
        outBuffer = new TransientVkBuffer(_renderSystem.DeviceContext, outInstanceStride * (ulong)_maxShadowCasters * 4 * _framesInFlight, srcAlign, _renderSystem.Globals.Allocator, VkBufferUsageFlags.UniformBuffer);
    }

    /// <summary>
    /// Create a descriptor (set layout) which works with our instance buffers
    /// </summary>
    unsafe void CreateDescriptors(DescriptorPoolEx inPool, out DescriptorSetLayoutEx outDepthPassSetLayout,
                                  out VkDescriptorSet outDepthPassSet)
    {
        var device = _renderSystem.DeviceContext.Device;

        // Depth pass layout/sets
        {
            var depthBinding = new VkDescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                DescriptorCount = 1, // only one globals buffer
                StageFlags = VkShaderStageFlags.Vertex,
            };
            var depthCreateInfo = new DescriptorSetLayoutEx.CreateInfo { Bindings = new Span<VkDescriptorSetLayoutBinding>(ref depthBinding) };
            outDepthPassSetLayout = device.CreateDescriptorSetLayout(depthCreateInfo);

            outDepthPassSet = device.AllocateDescriptorSet(inPool, outDepthPassSetLayout);
            var depthBufferInfo = new VkDescriptorBufferInfo()
            {
                Buffer = _transientBuffer.Buffer,
                Offset = default,
                Range = ByteSize.Of<float4x4>()
            };
            var write = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = DepthPassSet,
                BufferInfo = &depthBufferInfo,
            };
            device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write));
        }
    }

    private void CreatePipelineLayout(DescriptorSetLayoutEx inLayout, out VkPipelineLayout outLayout)
    {
        var device = _renderSystem.DeviceContext.Device;
        var pushRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = default,
            Size = (ByteSize32)  ByteSize.Of<float4x4>()
        };
        outLayout = device.CreatePipelineLayout([inLayout], new  ReadOnlySpan<VkPushConstantRange>(in pushRange));
    }

    public unsafe void CreatePipeline(out VkPipeline outPipeline,  VkPipelineLayout inLayout, Span<VkPipelineShaderStageCreateInfo> inShaderStages, VertexInput inVertexInput)
    {
        // Viewport and scissor change per face and per tile, so a single pipeline serves every
        // rect.
        Span<VkDynamicState> dynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];

        var dynamicState = new VkPipelineDynamicStateCreateInfo
        {
            DynamicStateCount = dynamicStates.Length,
            DynamicStates = dynamicStates.AsPointer()
        };

        var pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = inLayout,
            StageCount = inShaderStages.Length,
            Stages = inShaderStages.AsPointer(),
            VertexInputState = inVertexInput,
            InputAssemblyState = InputAssembly.TriangleList,
            RasterizationState = Rasterization.Fill.CullBack,
            DepthStencilState = DepthStencil.DepthTestWrite,
            ColorBlendState = BlendState.BlendNone,
            DynamicState = &dynamicState // allow viewport + scissor to be set per render pass
        };

        // The atlas render target supplies its attachment setup to the pipeline.
        _shadowAtlasTexture.SetupGraphicsPipeline(ref pipelineCreateInfo);

        var device = _renderSystem.DeviceContext.Device;
        outPipeline = device.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
    }

    public void Dispose()
    {
        // Removed first because the ImGui texture references the atlas image view disposed below.
        DestroyImGuiTextures();

        var device = _renderSystem.DeviceContext.Device;
        device.DestroyPipeline(DepthPassPipeline);
        device.DestroyPipelineLayout(DepthPassPipelineLayout);
        device.DestroyDescriptorSetLayout(DepthPassSetLayout);

        _textureLibrary.Free(TextureHandle);
        _shadowAtlasTexture.Dispose();
        _transientBuffer.Dispose();
    }

    /// <summary>
    /// Resets the slot allocator and rect packer for a fresh frame.
    /// </summary>
    public void ResetForSwapChain(int inFrameIndex)
    {
        _tileRects.Clear();
        _tileOffsets.Clear();
        _rectPacker.Reset();
        // Moves to this frame's region of the buffer. Registrations from the previous frame are
        // dropped here.
        _transientBuffer.ResetForSwapchain(inFrameIndex, _framesInFlight);
        _frameOffset = _transientBuffer.CurrentOffset;
        _currentFrameOffset = _frameOffset;
    }

    /// <summary>
    /// Recreates the per-frame matrix buffer for a new shadow caster cap and rebinds it to the
    /// depth pass descriptor set.
    /// </summary>
    public unsafe void RebuildSlots(uint inMaxShadowCasters)
    {
        // An unchanged cap keeps the buffer and current registrations as they are.
        if (inMaxShadowCasters == _maxShadowCasters)
        {
            return;
        }

        _maxShadowCasters = inMaxShadowCasters;
        _transientBuffer.Dispose();
        // The stride is discarded because it depends only on float4x4 and the alignment, which do
        // not change.
        CreateStorageBuffer(out _, out _transientBuffer);

        var device = _renderSystem.DeviceContext.Device;
        var depthBufferInfo = new VkDescriptorBufferInfo()
        {
            Buffer = _transientBuffer.Buffer,
            Offset = default,
            Range = ByteSize.Of<float4x4>()
        };
        var write = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBufferDynamic,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = DepthPassSet,
            BufferInfo = &depthBufferInfo,
        };
        // The old buffer is disposed, so the descriptor must point at the new one before any draw
        // uses it.
        device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write));
        // Clears every registration and restarts offsets in the new buffer. Tile indices from
        // before this call are no longer valid.
        ResetForSwapChain(0);
    }

    private uint ShrinkTileToFit(uint inTileSize)
    {
        // Shrink for lights whose tile doesn't fit while the atlas can hold smaller ones
        var tileSize = inTileSize;
        // Halves until the packer accepts the tile. The result can drop below 16 (for example 656
        // -> 328 -> 164 -> 82 -> 41 -> 20 -> 10), and callers reject that.
        while (tileSize >= 16 && !_rectPacker.CanFit(tileSize, tileSize))
        {
            tileSize >>= 1;
        }
        return tileSize;
    }

    public uint Register(Light inLight, out DORDEREN.Rendering.Lighting.ShaderStructs.LightShadowData outShadowData) => Register(inLight, _defaultTileSize, out outShadowData);

    public uint Register(Light inLight, uint inTileSize, out DORDEREN.Rendering.Lighting.ShaderStructs.LightShadowData outShadowData)
    {
        // tetrahedral for point lights and cones for others (eventually we might allow supported shapes)
        return inLight.Type == ELightType.Point
            ? RegisterPointLight(inLight, inTileSize, out outShadowData)
            : RegisterSpotLight(inLight, inTileSize, out outShadowData);
    }
    
    public uint RegisterPointLight(Light inLight, uint inTileSize, out DORDEREN.Rendering.Lighting.ShaderStructs.LightShadowData outShadowData)
    {
        outShadowData = default;
        // The cap counts lights, not faces, so a point light uses one of _maxShadowCasters but
        // four buffer slots.
        if ((inLight.Flags & ELightFlags.CastsShadows) == 0 || _tileRects.Count >= _maxShadowCasters)
        {
            return Light.INVALID_SHADOW_INDEX;
        }

        // Use allocated tile region (which must accomodate 4 corner viewport sub-tiles)
        var tileSize = ShrinkTileToFit(inTileSize);

        // On failure the light gets uint.MaxValue and default shadow data, and nothing is written
        // to the buffer.
        if (tileSize < 16 || !_rectPacker.TryPack(tileSize, tileSize, out var packRect))
        {
            return Light.INVALID_SHADOW_INDEX;
        }

        // One uniquely made projection, but 4 view projection matrices for each corner
        float4x4 proj = float4x4.CreatePerspectiveFieldOfView(
            2.5130248f, // expanded FOV to ensure panels blend correctly.
            1.0f,
            inLight.NearPlane,
            inLight.Range);

        var shadowData = new DORDEREN.Rendering.Lighting.ShaderStructs.LightShadowData
        {
            Scissor = packRect.ToScissor(AtlasSize),
            ShadowMatrix0 = LightUtils.GetTetrahedralViewMatrix(inLight, 0) * proj,
            ShadowMatrix1 = LightUtils.GetTetrahedralViewMatrix(inLight, 1) * proj,
            ShadowMatrix2 = LightUtils.GetTetrahedralViewMatrix(inLight, 2) * proj,
            ShadowMatrix3 = LightUtils.GetTetrahedralViewMatrix(inLight, 3) * proj,
        };
        
        outShadowData = shadowData;
        // The four faces are written back to back, one stride each. Render relies on this by
        // addressing face N at offset + stride * N.
        _transientBuffer.Write(in shadowData.ShadowMatrix0, out _);
        _transientBuffer.Write(in shadowData.ShadowMatrix1, out _);
        _transientBuffer.Write(in shadowData.ShadowMatrix2, out _);
        _transientBuffer.Write(in shadowData.ShadowMatrix3, out _);

        _tileRects.Add(packRect);
        _tileOffsets.Add(_currentFrameOffset); // GPU UBO offset for the first of the 4 sub-tile matrices
        // Must match the four slots written above, or the next light's offset lands inside this
        // light's matrices.
        _currentFrameOffset += _instanceStride * 4;

        // The index is valid only until the next reset. Render uses light.ShadowIndex to look up
        // _tileRects and _tileOffsets, so it must hold this value for the current frame.
        return (uint)(_tileRects.Count - 1);
    }
    
    public uint RegisterSpotLight(Light inLight, uint inTileSize, out DORDEREN.Rendering.Lighting.ShaderStructs.LightShadowData outShadowData)
    {
        outShadowData = default;
        if ((inLight.Flags & ELightFlags.CastsShadows) == 0 ||
            _tileRects.Count >= _maxShadowCasters)
        {
            return Light.INVALID_SHADOW_INDEX;
        }

        var tileSize = ShrinkTileToFit(inTileSize);

        if (tileSize < 16 || !_rectPacker.TryPack(tileSize, tileSize, out var packRect))
        {
            return Light.INVALID_SHADOW_INDEX;
        }

        float3 pos = float3.Pack(ref inLight.Position);
        float3 dir = float3.Pack(ref inLight.Direction);
        float3 up = LightUtils.GetSafeUp(dir, float3.UnitY);

        // Keeps near below far and above zero. Range 10 with NearPlane 8 gives 5, and NearPlane 0
        // gives 1e-6.
        float nearPlane = Math.Min(inLight.NearPlane, inLight.Range * 0.5f);
        nearPlane = Math.Max(nearPlane, 1e-6f);

        // The projection spans the full cone (twice the outer angle), falling back to a
        // default angle when the light has none set.
         float4x4 proj = float4x4.CreatePerspectiveFieldOfView(
            degrees: (inLight.OuterAngle > 0.0f ? inLight.OuterAngle : 1.0f) * 2.0f,
            aspectRatio: 1.0f,
            nearPlane,
            inLight.Range);

        var shadowData = new DORDEREN.Rendering.Lighting.ShaderStructs.LightShadowData
        {
            Scissor = packRect.ToScissor(AtlasSize),
            ShadowMatrix0 =  float4x4.CreateLookTo(pos, dir, up) * proj,
        };
        
        outShadowData = shadowData;
        _transientBuffer.Write(in shadowData.ShadowMatrix0, out _);
        
        _tileRects.Add(packRect);
        _tileOffsets.Add(_currentFrameOffset);
        _currentFrameOffset += _instanceStride;
        
        return (uint)(_tileRects.Count - 1);
    }

    /// <summary>
    /// Transitions the atlas depth image into the layout used for sampling, so the shading
    /// pass can read it even when nothing was rendered into the atlas.
    /// </summary>
    public void EnsureReadyForSampling(CommandBuffer inCmdBuffer)
    {
        _shadowAtlasTexture.TransitionDepthTo(inCmdBuffer, ImageBarrierInfo.Presets.DepthSampledReadVfc);
    }

    //--- provider registry ---

    /// <summary>
    /// Adds a shadow-caster backend. The atlas is shared across all registered providers.
    /// </summary>
    public void RegisterShadowCasterProvider(IShadowCasterProvider inProvider)
    {
        // Duplicates are ignored, so each provider prepares and draws once per frame.
        if (!_shadowCasterProviders.Contains(inProvider))
        {
            _shadowCasterProviders.Add(inProvider);
        }
    }

    /// <summary>
    /// Removes a previously registered provider. Safe to call when the provider isn't
    /// registered; no-op otherwise.
    /// </summary>
    public void UnregisterShadowCasterProvider(IShadowCasterProvider inProvider)
    {
        _shadowCasterProviders.Remove(inProvider);
    }

    /// <summary>
    /// Tells every registered provider that prepares in the update phase to refresh its
    /// per-frame draw batches.
    /// </summary>
    private bool _preparedThisFrame;
    private bool _earlyPreparedAnyDraws;

    public void PrepareFrame(ReadOnlySpan<Light> inCastingLights, int inFrameIndex)
    {
        // Reset each call so that only this frame's update-phase results are carried into Render.
        _earlyPreparedAnyDraws = false;

        foreach (var provider in _shadowCasterProviders)
        {
            if (!provider.PreparesInUpdatePhase)
            {
                continue;
            }

            _earlyPreparedAnyDraws |= provider.PrepareShadowCasters(inCastingLights, inFrameIndex);
        }

        // Tells Render to skip the providers already prepared here.
        _preparedThisFrame = true;
    }

    /// <summary>
    /// Renders every shadow caster provider's draws into the shared atlas.
    /// </summary>
    public void Render(CommandBuffer inCmdBuffer, ReadOnlySpan<Light> inCastingLights, int inFrameIndex)
    {
        // Early results count only when PrepareFrame ran this frame. Otherwise every provider is
        // prepared below.
        var renderedAnyDrawThisFrame = _preparedThisFrame && _earlyPreparedAnyDraws;
        
        // deferred prepare, if OnUpdate wasn't called or some providers only prep in render phase
        foreach (var provider in _shadowCasterProviders)
        {
            if (_preparedThisFrame && provider.PreparesInUpdatePhase)
            {
                continue;
            }

            renderedAnyDrawThisFrame |= provider.PrepareShadowCasters(inCastingLights, inFrameIndex);
        }
        // Cleared so that a frame without PrepareFrame falls back to preparing every provider
        // here.
        _preparedThisFrame = false;
        
        // The atlas is rendered whenever lights cast shadows, even if no provider produced draws.
        if (renderedAnyDrawThisFrame || !inCastingLights.IsEmpty)
        {
            _shadowAtlasTexture.BeginRendering(inCmdBuffer, 0, true);

            foreach (var provider in _shadowCasterProviders)
            {
                if (!provider.HasDraws) continue;

                using var tag = inCmdBuffer.TagRegion(provider.ShadowTag);
                for (var lightIdx = 0; lightIdx < inCastingLights.Length; lightIdx++)
                {
                    var light = inCastingLights[lightIdx];
                    // Every light passed in must carry an index returned by Register since the
                    // last reset. uint.MaxValue becomes -1 here and is not a valid list index.
                    var shadowIndex = (int)light.ShadowIndex;
                    var rect   = _tileRects[shadowIndex];
                    var offset = _tileOffsets[shadowIndex];

                    var faceCount = 0;
                    switch (light.Type)
                    {
                        case ELightType.Point:
                        {
                            
                            // Avoid overdrawing quadrants which will be incorrect for the tetrahedron map
                            var subW = rect.W / 2;
                            var subH = rect.H / 2;
                            for (uint face = 0; face < 4; face++)
                            {
                                var subX = rect.X + ((face & 0x1) * subW); // first bit is x offset
                                var subY = rect.Y + ((face >> 1) * subH); // second bit is y offset

                                _faceDrawInfoScratch[(int)face] = new ShadowFaceDrawInfo
                                {
                                    VpDynamicOffset = offset + (_instanceStride * face),
                                    Viewport = new VkViewport
                                    {
                                        X = subX, Y = subY, Width = subW, Height = subH, MinDepth = 0, MaxDepth = 1
                                    },
                                    Scissor = new VkRect2D
                                    {
                                        Offset = new VkOffset2D((int)subX, (int)subY),
                                        Extent = new VkExtent2D((int)subW, (int)subH),
                                    }
                                };
                            }
                            faceCount = 4;
                            break;
                        }
                        default:
                        {
                            // Cone lights use the whole tile with a single matrix slot.
                            _faceDrawInfoScratch[0] = new ShadowFaceDrawInfo
                            {
                                VpDynamicOffset = offset,
                                Viewport = new VkViewport
                                {
                                    X = rect.X, Y = rect.Y, Width = rect.W, Height = rect.H, MinDepth = 0, MaxDepth = 1
                                },
                                Scissor = new VkRect2D
                                {
                                    Offset = new VkOffset2D((int)rect.X, (int)rect.Y),
                                    Extent = new VkExtent2D((int)rect.W, (int)rect.H),
                                }
                            };
                            faceCount = 1;
                            break;
                        }
                    }

                    // light index as parameter for caster culling in the provider
                    provider.DrawShadowCastersForLight(
                        inCmdBuffer,
                        DepthPassSet,
                        _faceDrawInfoScratch.AsSpan(0, length: faceCount),
                        lightIdx,
                        inFrameIndex);
                }
            }
            // Only ends a pass that was begun above; the else branch only transitions the layout.
            _shadowAtlasTexture.EndRendering(inCmdBuffer);
        }
        else
        {
            // Atlas isn't being rasterized this frame. The shading pass still samples the
            // image, so it has to be transitioned into the sampling layout.
            EnsureReadyForSampling(inCmdBuffer);
        }

        // Scrub every provider's per-frame buffer once after all lights draw.
        foreach (var provider in _shadowCasterProviders)
            provider.FinishShadowCasters();
    }

    private void CreateImGuiTextures()
    {
        // Created lazily on first debug draw and registered with the read-only depth layout the
        // atlas is sampled in.
        if (ImGuiTexShadowAtlas._TexID == ImTextureID.Invalid)
            ImGuiTexShadowAtlas = ImGuiBackend.Vulkan.AddTexture(Program.LinearClampedSampler, _shadowAtlasTexture.DepthImageView.Value.VkImageView, VkImageLayout.DepthStencilReadOnlyOptimal);
    }

    private void DestroyImGuiTextures()
    {
        if (ImGuiTexShadowAtlas._TexID != ImTextureID.Invalid)
        {
            ImGuiBackend.Vulkan.RemoveTexture(ImGuiTexShadowAtlas);
            ImGuiTexShadowAtlas._TexID = ImTextureID.Invalid;
        }
    }

    public void DrawDebugImGuiData()
    {
        if (ImGuiTexShadowAtlas._TexID == ImTextureID.Invalid)
            CreateImGuiTextures();

        ImGui.Value("Shadow Atlas Size"u8, (int)AtlasSize);
        ImGui.Value("Default Tile Size"u8, (int)_defaultTileSize);
        ImGui.Value("Registered Shadow Maps"u8, _tileRects.Count);
        ImGui.SameLine();
        ImGui.Value("/ Max"u8, (int)_maxShadowCasters);
        ImGui.Value("Atlas Occupancy %"u8, LastFrameAtlasOccupancy * 100f);
        ImGui.Separator();

        var avail = ImGui.GetContentRegionAvail();
        // Scales the square atlas to the panel width. A 2048 atlas in a 512-wide region draws at
        // 512x512.
        float scale = avail.X / (float)AtlasSize;
        float2 displaySize = new float2((float)AtlasSize) * scale;
        ImGui.ImageWithBg(ImGuiTexShadowAtlas, displaySize);
    }
}
