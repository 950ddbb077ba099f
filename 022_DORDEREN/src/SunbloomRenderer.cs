/*
 * Sets up and feeds a per-viewport sun bloom and lens flare pass. Build maps one host-visible
 * uniform buffer with a SunFlareData slot per frame per viewport, creates two 16-bit float targets
 * per viewport, writes descriptor sets binding depth, that buffer and scene color, and builds a
 * pipeline with two color outputs; the targets and buffer then go to SunbloomMergeRenderer.
 * RebuildFrameResources tears everything down and runs Build again at the viewports' current
 * sizes. OnDrawUi edits the tuning fields in a debug window, and UpdateShaderPass copies them into
 * a SunFlareData written to the slot for one viewport and frame.
 */
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using System.Collections.Generic;

namespace DORDEREN;

public class SunbloomRenderer
{
    VkPipeline _sunBloomMainPipeline;
    VkPipelineLayout _sunBloomMainPipelineLayout;
    DescriptorSetLayoutEx _sunBloomMainDescriptorSetLayout;
    DescriptorPoolEx _sunBloomMainDescriptorPool;

    /// <summary>
    /// One set per viewport, indexed by viewport.Index, each bound to the same uniform buffer
    /// through a dynamic binding.
    /// </summary>
    VkDescriptorSet[] _sunBloomMainDescriptorSets;
    /// <summary>
    /// Single buffer holding frameCount × ViewportCount SunFlareData slots, laid out viewport-major
    /// (all frames of viewport 0, then viewport 1, and so on).
    /// </summary>
    BufferEx _sunflareBuffers;
    /// <summary>
    /// Stays mapped from Build until Dispose, so UpdateShaderPass writes straight into it.
    /// </summary>
    MappedMemory _sunflareMemory;

    /// <summary>
    /// Entries shown in the "Lens Orb Flags" combo; each pairs a label with the integer that
    /// GetIndex later sends to the shader.
    /// </summary>
    private static List<FlareFlags> _lensOrbFlagNames =
    [
        new FlareFlags("All Orbs", 0),
        new FlareFlags("Ghost Orbs", 1),
        new FlareFlags("Bent Orbs", 2),
        new FlareFlags("Ghost Orb 1", 3),
        new FlareFlags("Ghost Orb 2", 4),
        new FlareFlags("Ghost Orb 3", 5),
        new FlareFlags("Ghost Orb 4", 6),
        new FlareFlags("Ghost Orb 5", 7),
        new FlareFlags("Ghost Orb 6", 8),
        new FlareFlags("Bent Orb 1", 9),
        new FlareFlags("Bent Orb 2", 10),
        new FlareFlags("Bent Orb 3", 11),
        new FlareFlags("Bent Orb 4", 12),
    ];

    /// <summary>
    /// All three arrays are indexed by viewport.Index and hold ViewportCount entries.
    /// </summary>
    Rendering.RenderTarget[] _viewportRenderTargets;
    Rendering.RenderTarget[] _sunBloomMainRenderTarget;
    Rendering.RenderTarget[] _occlusionRenderTarget;

    private Core.Renderer _renderer;
    private SunbloomMergeRenderer _sunbloomMergeRenderer;

    /// <summary>
    /// Public field so ImGui.Begin can take it by ref and clear it when the debug window is closed.
    /// </summary>
    public bool DebugEnabled = false;

    private readonly VkSampler _pointSampler;
    private readonly VkSampler _linearSampler;
    private readonly int _frameCount;

    /// <summary>
    /// Tuning values copied into every SunFlareData by UpdateShaderPass; the trailing comments in
    /// OnDrawUi repeat these starting values.
    /// </summary>
    private float _sunGlowRadiusScale = 1;
    private float _sunGlowIntensityScale = 0.12376f;
    private float _sunGlowSpokeProminence = 0.1675f;
    private int _sunGlowNumberOfSpokes = 8;
    private float _sunGlowSpokeDistance = 0.76f;
    private float _sunGlowHorizontalSpokeMultiplier = 2f;
    private float _sunGlowChromaticShift = 0.37f;
    private float _sunGlowAdaptiveInnerGlowScalar = 1.2549f;
    private int _sunGlowBlurOption = 1;

    private float _sunGlowGhostOrbMultiplier = 0.29f;
    private float _sunGlowBentOrbMultiplier = 0.046f;

    private float _sunScaleSizeModifier = 5.888f;
    private float _sunScaleColorModifier = 1.0f;
    private float _sunScaleDistanceFallOffExponent = 2.0f;
    private float _sunGlowInnerRadiusMultiplier = 2f;
    private float _innerSunColorScalar = 4.0f;
    private float _outerSunColorScalar = 0.05f;
    private float _allFlareColorScalar = 0.96f;
    private float _sunPowerDistanceFallOffExponent = 1.0f;

    private FlareFlags _lensOrbFlags = 0;

    private AtmosphereRenderer _atmosphereRenderer;

    public SunbloomRenderer(Core.Renderer renderer, VkSampler pointSampler, VkSampler linearSampler, int frameCount, AtmosphereRenderer atmosphereRenderer)
    {
        _renderer = renderer;
        _pointSampler = pointSampler;
        _linearSampler = linearSampler;
        _frameCount = frameCount;
        _atmosphereRenderer = atmosphereRenderer;

        // Sized by ViewportCount and filled by viewport.Index, so every index must be below
        // ViewportCount.
        _viewportRenderTargets = new Rendering.RenderTarget[Program.ViewportCount];

        // Build fills _viewportRenderTargets again itself, so the constructor only needs the array
        // allocated first.
        Build();
    }

    unsafe void Build()
    {
        foreach (var viewport in Program.Viewports)
        {
            _viewportRenderTargets[viewport.Index] = viewport.OffscreenTarget;
        }

        // Size covers every frame of every viewport, e.g. frameCount 3 and 2 viewports give 6
        // slots. HostVisible with HostCoherent lets CPU writes through the mapping reach the GPU
        // without an explicit flush.
        _sunflareBuffers = ((Core.DORDERENDeviceContextEx)_renderer).Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "SunflareDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = ByteSize.Of<SunFlareData>() * _frameCount * Program.ViewportCount,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible
        });
        _sunflareMemory = _sunflareBuffers.Map();

        // Recreated on every Build, so after a rebuild these arrays are new objects, which is why
        // RebuildFrameResources passes them to the merge renderer again.
        _sunBloomMainRenderTarget = new Rendering.RenderTarget[Program.ViewportCount];
        _occlusionRenderTarget = new Rendering.RenderTarget[Program.ViewportCount];

        foreach (var viewport in Program.Viewports)
        {
            // Both targets match the viewport's extent and use R16G16B16A16Sfloat with no depth
            // format; they are the two color attachments whose formats the pipeline declares
            // further down.
            _sunBloomMainRenderTarget[viewport.Index] = new Rendering.RenderTarget(Program.GetRenderer(), $"Sunbloom Main Viewport {viewport.Index}", new VkExtent2D(viewport.Width, viewport.Height),
VkFormat.R16G16B16A16Sfloat, VkFormat.Undefined, 1, VkSampleCountFlags.Count1, true);
            _occlusionRenderTarget[viewport.Index] = new Rendering.RenderTarget(Program.GetRenderer(), $"Sunbloom Occlusion Viewport {viewport.Index}", new VkExtent2D(viewport.Width, viewport.Height),
VkFormat.R16G16B16A16Sfloat, VkFormat.Undefined, 1, VkSampleCountFlags.Count1, true);
        }

        // Binding 0 is the depth image, 1 the per-frame SunFlareData, 2 the scene color; all are
        // read only in the fragment stage.
        Span<VkDescriptorSetLayoutBinding> bindings =
        [
            new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment },
            new VkDescriptorSetLayoutBinding { Binding = 1, DescriptorType = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment },
            new VkDescriptorSetLayoutBinding { Binding = 2, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment }
        ];
        var createInfo = new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = bindings
        };

        // One set per viewport; each set needs two combined image samplers (bindings 0 and 2) and
        // one dynamic uniform buffer, hence the 2× and 1× pool sizes.
        _sunBloomMainDescriptorPool = ((Core.DORDERENDeviceContextEx)_renderer).Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = Program.ViewportCount,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 2 * Program.ViewportCount },
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1 * Program.ViewportCount}
            ]
        });

        _sunBloomMainDescriptorSetLayout = ((Core.DORDERENDeviceContextEx)_renderer).Device.CreateDescriptorSetLayout(createInfo);
        _sunBloomMainDescriptorSets = new VkDescriptorSet[Program.ViewportCount];
        ((Core.DORDERENDeviceContextEx)_renderer).Device.AllocateDescriptorSets(_sunBloomMainDescriptorPool, _sunBloomMainDescriptorSetLayout, (Span<VkDescriptorSet>)_sunBloomMainDescriptorSets);

        // Offset zero and a range of one SunFlareData: because binding 1 is dynamic, the offset
        // supplied when the set is bound picks the actual slot, matching the offset formula in
        // UpdateShaderPass.
        var bufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = _sunflareBuffers.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<SunFlareData>()
        };
        foreach (var viewport in Program.Viewports)
        {
            // Depth is read with the point sampler in the read-only depth layout, so it must
            // already be in that layout when the pass samples it.
            VkDescriptorImageInfo boundDepth = new()
            {
                ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
                ImageView = viewport.OffscreenTarget.DepthImage.ImageView,
                Sampler = _pointSampler
            };
            var boundImageView = viewport.OffscreenTarget.ColorImage.ImageView;
            // For the main viewport with MSAA on, the transparencies MSAA color target is bound
            // instead; if that call returns null the offscreen color view is kept.
            if (viewport.Index == Program.MainViewport.Index && GameSettings.GetSampleCount() != VkSampleCountFlags.Count1)
            {
                boundImageView = Program.Instance.GetTransparenciesMsaaColorTarget()?.ColorImage.ImageView ?? boundImageView;
            }
            // Color is sampled through the linear sampler and expected in the General layout.
            VkDescriptorImageInfo boundColor = new()
            {
                ImageLayout = VkImageLayout.General,
                ImageView = boundImageView,
                Sampler = _linearSampler
            };
            // These writes hold pointers to the locals boundDepth, boundColor and bufferInfo,
            // which only stay valid for this iteration, so the update has to happen inside the
            // loop.
            Span<VkWriteDescriptorSet> writes =
            [
                new VkWriteDescriptorSet
                {
                    DstSet = _sunBloomMainDescriptorSets[viewport.Index],
                    DstBinding = 0,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &boundDepth
                },
                new VkWriteDescriptorSet
                {
                    DstSet = _sunBloomMainDescriptorSets[viewport.Index],
                    DstBinding = 1,
                    DstArrayElement = 0,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.UniformBufferDynamic,
                    BufferInfo = &bufferInfo
                },
                new VkWriteDescriptorSet
                {
                    DstSet = _sunBloomMainDescriptorSets[viewport.Index],
                    DstBinding = 2,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &boundColor
                },
            ];
            ((Core.DORDERENDeviceContextEx)_renderer).Device.UpdateDescriptorSets(writes);
        }

        // Shaders are looked up by name from ModLibrary; both stages below use the "main" entry
        // point.
        ShaderReference vertShader = ModLibrary.Get<ShaderReference>("ScreenSpaceVert");
        ShaderReference fragShader = ModLibrary.Get<ShaderReference>("SunbloomFrag");

        Span<VkPipelineShaderStageCreateInfo> shaderStages =
        [
            new VkPipelineShaderStageCreateInfo
            {
                // UTF-8 literals end with a null byte in memory, so the pointer forms the C string
                // Vulkan expects.
                Name = (byte*)"main"u8.AsPointer(),
                Module = vertShader.Shader.Value,
                Stage = vertShader.Stage
            },
            new VkPipelineShaderStageCreateInfo
            {
                Name = (byte*)"main"u8.AsPointer(),
                Module = fragShader.Shader.Value,
                Stage = fragShader.Stage
            }
        ];

        // Set 0 is the global shader bindings and set 1 this pass's layout; the shaders' set
        // numbers depend on this order.
        _sunBloomMainPipelineLayout = ((Core.DORDERENDeviceContextEx)_renderer).Device.CreatePipelineLayout(
        [
            GlobalShaderBindings.DescriptorSetLayout,
            _sunBloomMainDescriptorSetLayout
        ]);

        // Vertices come from a single float3 attribute at binding 0, location 0, declared in the
        // vertex input below.
        VkPipelineInputAssemblyStateCreateInfo inputAssemblyState = new()
        {
            Topology = VkPrimitiveTopology.TriangleStrip
        };

        VkPipelineRasterizationStateCreateInfo rasterState = new()
        {
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            LineWidth = 1
        };

        VkPipelineMultisampleStateCreateInfo msaaState = new()
        {
            RasterizationSamples = VkSampleCountFlags.Count1
        };

        // One blend state per color attachment, both with blending off; the count has to equal
        // ColorAttachmentCount and the number of formats.
        var attachments = stackalloc VkPipelineColorBlendAttachmentState[2];
        attachments[0] = Presets.BlendAttachment.BlendNone.Value;
        attachments[1] = Presets.BlendAttachment.BlendNone.Value;

        var colorBlendState = stackalloc VkPipelineColorBlendStateCreateInfo[1];
        colorBlendState[0] = new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 2,
            Attachments = attachments
        };

        // Must match the formats of the two render targets created above.
        var formats =
        stackalloc[]
        {
            VkFormat.R16G16B16A16Sfloat,
            VkFormat.R16G16B16A16Sfloat,
        };

        // Chained through Next for dynamic rendering; no depth or stencil attachment is declared,
        // matching the NoDepthTest depth state.
        VkPipelineRenderingCreateInfo mainRenderingInfo = new()
        {
            ColorAttachmentCount = 2,
            ColorAttachmentFormats = formats,
            DepthAttachmentFormat = VkFormat.Undefined,
            StencilAttachmentFormat = VkFormat.Undefined,
            ViewMask = 0
        };

        VkGraphicsPipelineCreateInfo pipelineInfo = new()
        {
            Layout = _sunBloomMainPipelineLayout,
            Next = &mainRenderingInfo,
            StageCount = shaderStages.Length,
            Stages = shaderStages.AsPointer(),
            DynamicState = Program.GetRenderer().DynamicStateInfo,
            ViewportState = Program.GetRenderer().ViewportState,
            VertexInputState = new VertexInput(1, 1).AddAttributeBinding<float3>(0, 0),
            InputAssemblyState = &inputAssemblyState,
            RasterizationState = &rasterState,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            ColorBlendState = colorBlendState,
            MultisampleState = &msaaState
        };

        _sunBloomMainPipeline = ((Core.DORDERENDeviceContextEx)Program.GetRenderer()).Device.CreateGraphicsPipeline(default(VkPipelineCache), pipelineInfo);
        // sun rendering setup ends here.

        _sunbloomMergeRenderer = new SunbloomMergeRenderer(_renderer, _viewportRenderTargets, _sunBloomMainRenderTarget, _occlusionRenderTarget, _pointSampler, _linearSampler, _frameCount, _sunflareBuffers.VkBuffer, _atmosphereRenderer);
    }

    /// <summary>
    /// Refreshes the stored viewport targets, releases all pass resources, rebuilds them at the new
    /// viewport sizes, then gives the new target arrays to the merge renderer.
    /// </summary>
    public void RebuildFrameResources()
    {
        foreach (var viewport in Program.Viewports)
        {
            _viewportRenderTargets[viewport.Index] = viewport.OffscreenTarget;
        }
        // Dispose also disposes the merge renderer and buffer; Build then creates a fresh merge
        // renderer and a newly mapped buffer.
        Dispose();
        Build();
        _sunbloomMergeRenderer.RebuildFrameResources(_viewportRenderTargets, _sunBloomMainRenderTarget, _occlusionRenderTarget);
    }

    /// <summary>
    /// Releases the merge renderer first, since it was handed this class's targets and buffer, then
    /// the targets, Vulkan objects and buffer.
    /// </summary>
    public void Dispose()
    {
        _sunbloomMergeRenderer.Dispose();

        _sunBloomMainRenderTarget.Dispose();
        _occlusionRenderTarget.Dispose();

        ((Core.DORDERENDeviceContextEx)_renderer).Device.DestroyDescriptorPool(_sunBloomMainDescriptorPool);
        ((Core.DORDERENDeviceContextEx)_renderer).Device.DestroyDescriptorSetLayout(_sunBloomMainDescriptorSetLayout);
        ((Core.DORDERENDeviceContextEx)_renderer).Device.DestroyPipelineLayout(_sunBloomMainPipelineLayout);
        ((Core.DORDERENDeviceContextEx)_renderer).Device.DestroyPipeline(_sunBloomMainPipeline);
        // Unmapped before the buffer is disposed, so no write goes through a mapping of freed
        // memory.
        _sunflareMemory.Unmap();
        _sunflareBuffers.Dispose();
    }

    /// <summary>
    /// Draws nothing unless DebugEnabled; closing the window through its close button clears the
    /// flag, so the window stays hidden until something sets it again.
    /// </summary>
    public void OnDrawUi(Camera c)
    {
        if (!DebugEnabled)
        { return; }

        // ImGui.End below runs whether or not Begin returns true, as ImGui requires.
        if (ImGui.Begin("Sunbloom and Lens Flare Debug"u8, ref DebugEnabled))
        {
            if (ImGui.CollapsingHeader("Final Scalars"u8, ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DefaultOpen))
            {
                ImGui.Indent();

                ImGuiHelper.BeginColumns(2);
                // The last two arguments are the slider limits; values edited here take effect on
                // the next UpdateShaderPass.
                ImGuiHelper.DrawFloat("Inner Sun Color Scalar"u8, ref _innerSunColorScalar, false, 0, 100);//4
                ImGuiHelper.DrawFloat("Outer Sun Color Scalar"u8, ref _outerSunColorScalar, false, 0, 100);//0.05
                ImGuiHelper.DrawFloat("All Flare Color Scalar"u8, ref _allFlareColorScalar, false, 0, 100);//0.96
                ImGuiHelper.DrawFloat("Sun Power Distance Fall Off Exponent"u8, ref _sunPowerDistanceFallOffExponent, false, 0.1f, 10f);//1.0
                ImGuiHelper.EndColumns();

                ImGui.Unindent();
            }
            ImGui.Separator();
            ImGui.Separator();
            if (ImGui.CollapsingHeader("Spokes"u8, ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGui.Indent();

                ImGuiHelper.BeginColumns(2);

                ImGuiHelper.DrawFloat("Spoke Prominence"u8, ref _sunGlowSpokeProminence, false, 0, 1);//0.1675f
                // Integer slider from 0 to 16 spokes; 0 is allowed.
                ImGuiHelper.DrawSliderInt("Number of Spokes"u8, ref _sunGlowNumberOfSpokes, false, 0, 16);//8
                ImGuiHelper.DrawFloat("Spoke Reach"u8, ref _sunGlowSpokeDistance, false, 0, 20);//0.76f
                ImGuiHelper.DrawFloat("Horizontal Spoke Multiplier"u8, ref _sunGlowHorizontalSpokeMultiplier, false, 0, 4);//2

                ImGuiHelper.EndColumns();

                ImGui.Unindent();
            }
            ImGui.Separator();
            ImGui.Separator();
            if (ImGui.CollapsingHeader("Sun Glow"u8, ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGui.Indent();

                ImGuiHelper.BeginColumns(2);
                ImGuiHelper.DrawFloat("Sun Inner and Outer Glow Radius Scale"u8, ref _sunGlowRadiusScale, false, 0.1f, 10f);//1
                ImGuiHelper.DrawFloat("Inner Glow Radius Multiplier"u8, ref _sunGlowInnerRadiusMultiplier, false, 0.1f, 10f);//2
                ImGuiHelper.DrawFloat("Adaptive Inner Glow Scalar"u8, ref _sunGlowAdaptiveInnerGlowScalar, false, 0, 3);//1.2549f
                ImGuiHelper.DrawFloat("Sun Glow Intensity Scale"u8, ref _sunGlowIntensityScale, false, 0.1f, 10f);//0.12376f
                ImGuiHelper.DrawFloat("Chromatic Shift"u8, ref _sunGlowChromaticShift, false, 0, 5);//0.37f
                ImGuiHelper.EndColumns();

                ImGui.Unindent();
            }
            ImGui.Separator();
            ImGui.Separator();
            if (ImGui.CollapsingHeader("Orbs and Flare"u8, ImGuiTreeNodeFlags.SpanAllColumns))
            {
                ImGui.Indent();

                ImGuiHelper.BeginColumns(2);
                // Picks one entry from _lensOrbFlagNames; its index is what reaches the shader.
                ImGuiHelper.DrawCombo("Lens Orb Flags"u8, ref _lensOrbFlags, _lensOrbFlagNames);
                // Integer from 0 to 10, sent to the shader as blurOption.
                ImGuiHelper.DrawSliderInt("Debug Render/Blur Options"u8, ref _sunGlowBlurOption, false, 0, 10);//1
                ImGuiHelper.DrawFloat("Ghost Orb Multiplier"u8, ref _sunGlowGhostOrbMultiplier, false, 0, 10);//0.29f
                ImGuiHelper.DrawFloat("Bent Orb Multiplier"u8, ref _sunGlowBentOrbMultiplier, false, 0, 10);//0.046f
                ImGuiHelper.DrawFloat("Debug Orb Size Modifier"u8, ref _sunScaleSizeModifier, false, 0, 10);//5.888
                ImGuiHelper.DrawFloat("Debug Orb Color Scalar"u8, ref _sunScaleColorModifier, false, 0, 30);//1
                ImGuiHelper.DrawFloat("Sun Scale Distance Fall Off Exponent"u8, ref _sunScaleDistanceFallOffExponent, false, 0.1f, 200f);//2
                ImGuiHelper.EndColumns();

                ImGui.Unindent();
            }
        }
        ImGui.End();
    }

    /// <summary>
    /// sfd arrives by value, so only the copy written into the mapped buffer carries these
    /// settings; the caller's instance stays unchanged.
    /// </summary>
    public void UpdateShaderPass(SunFlareData sfd, Viewport viewport, int frameIndex)
    {
        sfd.blurOption = _sunGlowBlurOption;
        sfd.SunGlowRadiusScalar = _sunGlowRadiusScale;
        sfd.GhostOrbMultiplier = _sunGlowGhostOrbMultiplier;
        sfd.BentOrbMultiplier = _sunGlowBentOrbMultiplier;
        sfd.InnerGlowRadiusScalar = _sunGlowInnerRadiusMultiplier;
        sfd.AdaptiveInnerGlowScalar = _sunGlowAdaptiveInnerGlowScalar;
        sfd.SunGlowIntensityScalar = _sunGlowIntensityScale;
        sfd.SpokeCount = _sunGlowNumberOfSpokes;
        sfd.SpokeProminence = _sunGlowSpokeProminence;
        sfd.SpokeLength = _sunGlowSpokeDistance;
        sfd.HorizontalSpokeMultiplier = _sunGlowHorizontalSpokeMultiplier;
        sfd.ChromaticShift = _sunGlowChromaticShift;
        sfd.OrbSizeModifier = _sunScaleSizeModifier;
        sfd.OrbColorModifier = _sunScaleColorModifier;
        // Only the combo selection's index is sent to the shader.
        sfd.lensOrbFlags = _lensOrbFlags.GetIndex();
        sfd.distanceFallOffExponent = _sunScaleDistanceFallOffExponent;
        sfd.InnerGlowColorScalar = _innerSunColorScalar;
        sfd.OuterGlowColorScalar = _outerSunColorScalar;
        sfd.AllFlareColorScalar = _allFlareColorScalar;
        sfd.SunPowerDistanceFallOffExponent = _sunPowerDistanceFallOffExponent;

        var sunFlareSize = ByteSize.Of<SunFlareData>();
        // Slot index is viewport.Index × frameCount + frameIndex, e.g. viewport 1, frame 2,
        // frameCount 3 gives slot 5, five SunFlareData sizes in. frameIndex must stay below
        // frameCount and viewport.Index below ViewportCount to land inside the buffer.
        ByteSize offset = viewport.Index * sunFlareSize * _frameCount + frameIndex * sunFlareSize;
        // The memory is host-coherent, so this store needs no flush before the GPU reads it.
        _sunflareMemory.Offset(offset).As<SunFlareData>() = sfd;
    }
}
