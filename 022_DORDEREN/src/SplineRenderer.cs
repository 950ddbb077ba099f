/*
 * Draws tubes along splines with Vulkan. Each tube is a run of position-and-rotation samples, and
 * it is drawn with one indirect draw that has no vertex buffer. AddTube appends the samples, a
 * packed instance record, a per-draw texture record and a draw command into per-viewport,
 * per-frame device vectors. UpdateDescriptorSets then repoints descriptor sets at any vectors that
 * have moved. Then WriteCommandsPrePass, WriteCommands and the DepthData shadow paths replay that
 * frame's draw commands with their own pipelines. Build must run before any AddTube,
 * ClearFrameData resets a frame slot for reuse, and Rebuild recreates only the pipelines.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using Core;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.PBR.PushConstants;
using RenderCore;
using static Ellatix.VulkanApi.Abstractions.Presets;
using VertexInput = Ellatix.VulkanApi.Abstractions.VertexInput;

namespace DORDEREN;

/// <summary>
/// Holds all state in static fields, so there is one spline renderer per process, shared by every
/// viewport.
/// </summary>
public static class SplineRenderer
{
    /// <summary>
    /// Copied byte for byte into the instance storage buffer that the vertex stage reads (binding 1
    /// of the instance set). The explicit offsets and the 48-byte size must therefore stay in step
    /// with that shader. Bytes 40 to 47 are padding.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct InstanceData
    {
        /// <summary>
        /// Four floats fill bytes 0 to 15, which is why UvScale starts at 16.
        /// </summary>
        [FieldOffset(0)] public float4 Color;

        [FieldOffset(16)] public float2 UvScale;

        /// <summary>
        /// Index of this tube's first sample in the frame's shared sample buffer, not a byte
        /// offset.
        /// </summary>
        [FieldOffset(24)] public int SampleOffset;
        /// <summary>
        /// Number of consecutive samples from SampleOffset that belong to this tube. It is always
        /// between 2 and MaxSplineSampleCount once AddTube accepts it.
        /// </summary>
        [FieldOffset(28)] public int SampleCount;
        [FieldOffset(32)] public float Radius;
        [FieldOffset(36)] public int RadialSegments;
    }

    /// <summary>
    /// One spline sample as stored in the sample buffer (binding 0 of the instance set). Position
    /// fills bytes 0 to 11 and bytes 12 to 15 are padding, so Rotation starts on the next 16-byte
    /// boundary and the whole struct is 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct TRSComponents
    {
        [FieldOffset(0)] public float3 Position;
        [FieldOffset(16)] public floatQuat Rotation;
    }

    /// <summary>
    /// Appended once per tube into the per-draw storage buffer that the fragment stage reads. Its
    /// entry index matches the tube's instance and draw command index, because AddTube grows all
    /// three vectors by one together.
    /// </summary>
    public struct PerDrawData
    {
        public int AlbedoTextureIndex;
        public int NormalTextureIndex;
        public int PbrTextureIndex;
    }

    /// <summary>
    /// Created on demand by GetViewportData the first time a tube is added for a viewport. Entries
    /// are only removed in Dispose, so a viewport's buffers stay allocated once it has drawn a
    /// tube.
    /// </summary>
    private static readonly Dictionary<Viewport, ViewportData> ViewportDataLookup = new();

    /// <summary>
    /// Upper bound on samples per tube, checked in AddTube.
    /// </summary>
    public const int MaxSplineSampleCount = 256;

    /// <summary>
    /// Created in Build and written into binding 1 of every per-draw descriptor set when a
    /// ViewportData is built, so it must exist before the first AddTube.
    /// </summary>
    public static VkSampler Sampler;

    private static DescriptorSetLayoutEx _perDrawDataDescriptorSetLayout;
    private static DescriptorSetLayoutEx _instanceDataDescriptorSetLayout;
    private static VkPipelineLayout _pipelineLayout;
    private static VkPipeline _pipeline;
    private static VkPipelineLayout _prePassPipelineLayout;
    private static VkPipeline _prePassPipeline;

    /// <summary>
    /// Creates the sampler, the two descriptor set layouts, both pipeline layouts, both pipelines
    /// and the shadow pipelines, in that order. Each step uses objects from the step before it.
    /// </summary>
    public static void Build()
    {
        Renderer renderer = Program.GetRenderer();
        DeviceEx device = renderer.Device;

        Sampler = device.CreateSampler(new VkSamplerCreateInfo()
        {
            MagFilter = VkFilter.Linear,
            MinFilter = VkFilter.Linear,
            MipmapMode = VkSamplerMipmapMode.Linear,
            AddressModeU = VkSamplerAddressMode.Repeat,
            AddressModeV = VkSamplerAddressMode.Repeat,
            AddressModeW = VkSamplerAddressMode.Repeat,
            MipLodBias = 0.0f,
            AnisotropyEnable = true,
            MaxAnisotropy = 8.0f,
            MinLod = 0.0f,
            MaxLod = 16.0f,
            BorderColor = VkBorderColor.FloatOpaqueBlack
        });

        // Set used by the vertex stage: binding 0 holds all samples for the frame and binding 1
        // holds the InstanceData array indexed by instance.
        _instanceDataDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
        {
            Bindings =
            [
                // samples
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Vertex
                },
                // instance data
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 1,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Vertex
                }
            ]
        });

        // Set used by the fragment stage: binding 0 is the PerDrawData array and binding 1 is the
        // shared sampler.
        _perDrawDataDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
        {
            Bindings =
            [
                // perDrawData
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 0,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Fragment
                },
                // sampler
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 1,
                    DescriptorType = VkDescriptorType.Sampler,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Fragment
                }
            ]
        });

        // The fragment push constant range is exactly the size of the PBR push-constant block that
        // WriteCommands pushes at offset zero.
        VkPushConstantRange pushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<PBRPushConstants.Data>()
        };

        // Set numbers follow list order. Global is 0, textures 1, per-draw 2, instances 3,
        // cascaded shadows 4 and lights 5, and WriteCommands binds sets 4 and 5 by those numbers.
        _pipelineLayout = device.CreatePipelineLayout([
                GlobalShaderBindings.DescriptorSetLayout,
                Program.Instance.TextureSystem.Layout,
                _perDrawDataDescriptorSetLayout,
                _instanceDataDescriptorSetLayout,
                Program.GetCSMSystem().DescriptorSetLayout,
                ((IDescriptorSetLayoutWrapper)Program.LightSystem).DescriptorSetLayout
            ],
            [
                pushConstantRange
            ]);

        // Keeps sets 0 to 3 in the same order as the main layout, so the shared SplineVert shader
        // finds its bindings at the same set numbers. It has no shadow or light sets and no push
        // constants.
        _prePassPipelineLayout = device.CreatePipelineLayout([
            GlobalShaderBindings.DescriptorSetLayout,
            Program.Instance.TextureSystem.Layout,
            _perDrawDataDescriptorSetLayout,
            _instanceDataDescriptorSetLayout
        ], []);

        // The pipelines need the pipeline layouts above, so they are built after them.
        BuildPipeline();
        BuildPrePassPipeline();
        // Runs last because the shadow layouts include the instance set layout created above.
        DepthData.Build();
    }

    /// <summary>
    /// Builds the main colour pipeline for the offscreen target. It uses the SplineVert and
    /// SplineFrag shader references and the full pipeline layout.
    /// </summary>
    private static unsafe void BuildPipeline()
    {
        Renderer renderer = Program.GetRenderer();

        ShaderReference vertShaderRef = ModLibrary.Get<ShaderReference>("SplineVert");
        ShaderReference fragShaderRef = ModLibrary.Get<ShaderReference>("SplineFrag");

        // Create PipelineShaderStageCreateInfos for vertex and fragment shaders
        Span<VkPipelineShaderStageCreateInfo> stages =
            [
                new VkPipelineShaderStageCreateInfo
                {
                    // Both stages use the same entry point constant; the shader modules come from
                    // the mod library references looked up above.
                    Name = Entrypoint.Main,
                    Module = vertShaderRef.Shader.Value,
                    Stage = vertShaderRef.Stage
                },
                new VkPipelineShaderStageCreateInfo
                {
                    Name = Entrypoint.Main,
                    Module = fragShaderRef.Shader.Value,
                    Stage = fragShaderRef.Stage
                }
            ];

        // The other state pointers below point at these locals, so they must stay in scope until
        // CreateGraphicsPipeline returns.
        VkPipelineInputAssemblyStateCreateInfo inputAssemblyStateCreateInfo = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleList // Vertices to be arranged as individual triangles
        };

        VkPipelineRasterizationStateCreateInfo rasterizationStateCreateInfo = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise, // Direction considered to be "front" 
            PolygonMode = VkPolygonMode.Fill, // Fill in the triangles (alternative would be to shade just the edges)
            LineWidth = 1.0f
        };

        // No vertex bindings or attributes are declared and the draw commands bind no vertex
        // buffer. The vertex shader must build each vertex from its vertex and instance index and
        // the storage buffers. Depth uses the reverse-Z test-and-write preset, and blending is
        // off.
        VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _pipelineLayout,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = new VertexInput(0, 0),
            InputAssemblyState = &inputAssemblyStateCreateInfo,
            RasterizationState = &rasterizationStateCreateInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = BlendState.BlendNone
        };

        // Lets the offscreen target fill in its target-specific fields before the pipeline is
        // created. The pipeline is therefore tied to that target's setup at build time.
        Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCreateInfo);

        _pipeline = renderer.Device.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
    }

    /// <summary>
    /// Builds the depth prepass pipeline. It has the same vertex shader and raster state as the
    /// main pipeline but pairs them with the generic mesh prepass fragment shader and the shorter
    /// prepass layout.
    /// </summary>
    private static unsafe void BuildPrePassPipeline()
    {
        Renderer renderer = Program.GetRenderer();

        ShaderReference vertShaderRef = ModLibrary.Get<ShaderReference>("SplineVert");
        ShaderReference fragShaderRef = ModLibrary.Get<ShaderReference>("GenericMeshPrePassFrag");

        // Create PipelineShaderStageCreateInfos for vertex and fragment shaders
        Span<VkPipelineShaderStageCreateInfo> stages =
            [
                new VkPipelineShaderStageCreateInfo
                {
                    Name = Entrypoint.Main,
                    Module = vertShaderRef.Shader.Value,
                    Stage = vertShaderRef.Stage
                },
                new VkPipelineShaderStageCreateInfo
                {
                    Name = Entrypoint.Main,
                    Module = fragShaderRef.Shader.Value,
                    Stage = fragShaderRef.Stage
                }
            ];

        VkPipelineInputAssemblyStateCreateInfo inputAssemblyStateCreateInfo = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleList // Vertices to be arranged as individual triangles
        };

        VkPipelineRasterizationStateCreateInfo rasterizationStateCreateInfo = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise, // Direction considered to be "front" 
            PolygonMode = VkPolygonMode.Fill, // Fill in the triangles (alternative would be to shade just the edges)
            LineWidth = 1.0f
        };

        VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _prePassPipelineLayout,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = new VertexInput(0, 0),
            InputAssemblyState = &inputAssemblyStateCreateInfo,
            RasterizationState = &rasterizationStateCreateInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = BlendState.BlendNone
        };

        // Set up for the opaque prepass target rather than the offscreen target, because this
        // pipeline records into the prepass.
        Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipelineCreateInfo);
        _prePassPipeline = renderer.Device.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
    }

    /// <summary>
    /// Destroys and recreates only the pipelines, including the shadow ones. Layouts, descriptor
    /// set layouts, the sampler and all viewport buffers are kept, so existing descriptor sets stay
    /// valid.
    /// </summary>
    public static void Rebuild()
    {
        Renderer renderer = Program.GetRenderer();

        renderer.Device.DestroyPipeline(_pipeline);
        renderer.Device.DestroyPipeline(_prePassPipeline);
        BuildPipeline();
        BuildPrePassPipeline();
        DepthData.Rebuild();
    }

    /// <summary>
    /// Adds one tube to the spline renderer.
    /// </summary>
    /// <param name="samples">
    /// The tube centerline and frame set, between 2 and <see cref="MaxSplineSampleCount" /> samples. Each sample's
    /// position and orientation travel with that sample.
    /// </param>
    public static void AddTube(
        ReadOnlySpan<TRSComponents> samples,
        in float4 color,
        in float2 uvScale,
        float radius,
        int radialSegments,
        in PerDrawData perDrawData,
        Viewport viewport,
        int frameIndex)
    {
        // Fewer than two samples would give (1 - 1) segments and a zero vertex count.
        if (samples.Length < 2)
            throw new ArgumentException(
                $"A tube needs at least 2 samples, got {samples.Length}.", nameof(samples));
        // A tube with 256 samples passes this check and one with 257 is rejected.
        if (samples.Length > MaxSplineSampleCount)
            throw new ArgumentException(
                $"A tube may carry at most {MaxSplineSampleCount} samples, got {samples.Length}.", nameof(samples));
        // Fewer than three radial segments cannot enclose a cross-section.
        if (radialSegments < 3)
            throw new ArgumentException(
                $"A tube needs at least 3 radial segments, got {radialSegments}.", nameof(radialSegments));

        // Creates the viewport's buffers on the first call for that viewport, which reads Sampler
        // and the set layouts from Build.
        ViewportData viewportData = GetViewportData(viewport);

        // Read before appending, so the counts equal the indices this tube's instance and first
        // sample will occupy. With two tubes already added, the instance index is 2.
        ElementCount firstInstance = viewportData.InstanceVector[frameIndex].ElementCount;
        ElementCount sampleOffset = viewportData.SampleVector[frameIndex].ElementCount;
        // Samples are appended as raw bytes, so their layout must be TRSComponents exactly.
        viewportData.SampleVector[frameIndex].Add(samples.AsBytes());

        InstanceData instanceData = new InstanceData
        {
            Color = color,
            UvScale = uvScale,
            SampleOffset = (int)sampleOffset,
            SampleCount = samples.Length,
            Radius = radius,
            RadialSegments = radialSegments,
        };
        // The single struct is wrapped in a one-element span so it can be appended through the
        // same byte-span interface as the samples.
        Span<InstanceData> instanceDataSpan = [instanceData];
        viewportData.InstanceVector[frameIndex].Add(instanceDataSpan.AsBytes());

        Span<PerDrawData> perDrawDataSpan = [perDrawData];
        viewportData.PerDrawDataVector[frameIndex].Add(perDrawDataSpan.AsBytes());

        // Each of the samples.Length - 1 spans between neighbouring samples has radialSegments
        // quads of two triangles, or six vertices. For example, 3 samples and 8 segments give 2 ×
        // 8 × 6 = 96 vertices.
        VkDrawIndirectCommand drawCommand = new VkDrawIndirectCommand
        {
            VertexCount = (samples.Length - 1) * radialSegments * 6,
            InstanceCount = 1,
            FirstVertex = 0,
            FirstInstance = (int)firstInstance
        };
        Span<VkDrawIndirectCommand> commandSpan = [drawCommand];
        viewportData.DrawCommandVector[frameIndex].Add(commandSpan.AsBytes());
    }

    /// <summary>
    /// Adds several tubes whose samples lie back to back in one span: tube i takes the next
    /// <paramref name="sampleCounts"/>[i] samples and has radius <paramref name="radii"/>[i]; colour,
    /// UV scale, segments and per-draw data are shared.
    /// </summary>
    public static void AddTubes(
        ReadOnlySpan<TRSComponents> samples,
        ReadOnlySpan<int> sampleCounts,
        ReadOnlySpan<float> radii,
        in float4 color,
        in float2 uvScale,
        int radialSegments,
        in PerDrawData perDrawData,
        Viewport viewport,
        int frameIndex)
    {
        // Extra radii beyond the number of tubes are ignored. Samples past the sum of sampleCounts
        // are ignored too.
        if (radii.Length < sampleCounts.Length)
            throw new ArgumentException(
                $"Every tube needs a radius: {sampleCounts.Length} tubes, {radii.Length} radii.", nameof(radii));

        // Running start of the next tube's samples. For counts [3, 4], tube 0 takes samples 0 to 2
        // and tube 1 takes samples 3 to 6.
        int offset = 0;
        for (int i = 0; i < sampleCounts.Length; i++)
        {
            int count = sampleCounts[i];
            // Slice throws if the counts add up to more samples than the span holds.
            AddTube(samples.Slice(offset, count), in color, in uvScale, radii[i], radialSegments, in perDrawData, viewport, frameIndex);
            offset += count;
        }
    }

    /// <summary>
    /// Does nothing for a viewport that has never had a tube. Any AddTube for this frame should
    /// come first, since a vector that moves after this check leaves its set pointing at the older
    /// buffer.
    /// </summary>
    public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
    {
        ViewportData? viewportData = TryGetViewportData(viewport);

        viewportData?.UpdateDescriptorSets(frameIndex);
    }

    /// <summary>
    /// Records the depth prepass draw for this viewport and frame slot. It returns with nothing
    /// recorded when no tube was added.
    /// </summary>
    public static void WriteCommandsPrePass(
        CommandBuffer commandBuffer,
        Viewport viewport,
        int frameIndex)
    {
        ViewportData? viewportData = TryGetViewportData(viewport);
        if (viewportData is null)
            return;

        if ((int)viewportData.DrawCommandVector[frameIndex].ElementCount <= 0)
            return;

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _prePassPipeline);
        Program.SetViewport(commandBuffer);
        // Binds sets 0 to 3 in one call. The single dynamic offset belongs to the global set and
        // selects that viewport's slice of the global bindings.
        commandBuffer.BindDescriptorSets(
            pipelineBindPoint: VkPipelineBindPoint.Graphics,
            layout: _prePassPipelineLayout,
            firstSet: 0,
            [
                GlobalShaderBindings.DescriptorSet,
                Program.Instance.TextureSystem.DescriptorSet,
                viewportData.PerDrawDescriptorSets[frameIndex],
                viewportData.InstanceDescriptorSets[frameIndex]
            ],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);

        // One indirect call covers every tube. It reads ElementCount commands spaced by the size
        // of one VkDrawIndirectCommand from the start of the frame's command vector.
        commandBuffer.DrawIndirect(
            viewportData.DrawCommandVector[frameIndex].VkBuffer,
            viewportData.DrawCommandVector[frameIndex].Offset,
            (int)viewportData.DrawCommandVector[frameIndex].ElementCount,
            (ByteSize32)ByteSize.Of<VkDrawIndirectCommand>());
    }

    /// <summary>
    /// Records the main shaded spline draw. It pushes the PBR flags, binds all six sets and issues
    /// one indirect draw for every tube added this frame.
    /// </summary>
    public static void WriteCommands(
        CommandBuffer commandBuffer,
        Viewport viewport,
        int frameIndex)
    {
        // The GPU profiling region closes when the method returns, including on the early returns
        // below.
        using var gpuRegion = commandBuffer.TagRegion(Profiler.GpuTag.Spline);
        ViewportData? viewportData = TryGetViewportData(viewport);
        if (viewportData is null)
            return;

        if ((int)viewportData.DrawCommandVector[frameIndex].ElementCount <= 0)
            return;

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
        Program.SetViewport(commandBuffer);

        CascadedShadowSystem cascadedShadowSystem = Program.GetCSMSystem();
        ILightSystem lightSystem = Program.LightSystem;

        bool reflections = GameSettings.ShowReflections();
        // Reflection and atmosphere are only enabled when reflections are. Atmosphere lighting is
        // always off for splines, and the sun is off while an editor exists.
        var pushConstants = new PBRPushConstants.Data(
            stars: reflections && GameSettings.ShowStars(),
            atmos: reflections && GameSettings.ShowAtmosphere(),
            thinFilmInterference: GameSettings.ShowThinFilmInterference(),
            sun: Program.Editor == null,
            atmosphereLighting: false);

        // Pushed with the same layout and fragment stage as the range declared in Build. The
        // offset is zero and the push covers the whole block.
        commandBuffer.PushConstants(
            _pipelineLayout,
            VkShaderStageFlags.Fragment,
            ByteSize.Zero,
            pushConstants);

        commandBuffer.BindDescriptorSets(
            pipelineBindPoint: VkPipelineBindPoint.Graphics,
            layout: _pipelineLayout,
            firstSet: 0,
            [
                GlobalShaderBindings.DescriptorSet,
                Program.Instance.TextureSystem.DescriptorSet,
                viewportData.PerDrawDescriptorSets[frameIndex],
                viewportData.InstanceDescriptorSets[frameIndex]
            ],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);

        // The main viewport uses the shadowed cascade set and the primary light set. Other
        // viewports get the unshadowed cascade set and the secondary light set at the same set
        // numbers, 4 and 5.
        if (viewport == Program.MainViewport)
        {
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 4,
                [cascadedShadowSystem.DescriptorSet],
                [(ByteSize32)cascadedShadowSystem.DescriptorDynamicOffset.Value]);

            lightSystem.BindDescriptorSet(commandBuffer, _pipelineLayout, inBinding: 5);
        }
        else
        {
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 4,
                [cascadedShadowSystem.UnShadowedDescriptorSet],
                [(ByteSize32)cascadedShadowSystem.UnShadowedDescriptorDynamicOffset.Value]);

            lightSystem.BindSecondaryDescriptorSet(commandBuffer, _pipelineLayout, inBinding: 5);
        }

        commandBuffer.DrawIndirect(
            viewportData.DrawCommandVector[frameIndex].VkBuffer,
            viewportData.DrawCommandVector[frameIndex].Offset,
            (int)viewportData.DrawCommandVector[frameIndex].ElementCount,
            (ByteSize32)ByteSize.Of<VkDrawIndirectCommand>());
    }

    /// <summary>
    /// Resets one frame slot in every viewport, so later AddTube calls for that slot start again at
    /// index zero. Descriptor sets and vectors stay allocated.
    /// </summary>
    public static void ClearFrameData(int frameIndex)
    {
        foreach ((Viewport viewport, ViewportData viewportData) in ViewportDataLookup)
        {
            viewportData.ClearFrameData(frameIndex);
        }
    }

    /// <summary>
    /// Frees the viewport buffers and descriptor pools first and then the pipelines. After that
    /// come DepthData, whose layouts include the instance set layout, then the set layouts and
    /// finally the sampler. Build must run again before any further use.
    /// </summary>
    public static void Dispose()
    {
        Renderer renderer = Program.GetRenderer();

        foreach ((Viewport viewport, ViewportData viewportData) in ViewportDataLookup)
        {
            viewportData.Dispose();
        }

        ViewportDataLookup.Clear();

        renderer.Device.DestroyPipeline(_pipeline);
        renderer.Device.DestroyPipeline(_prePassPipeline);
        renderer.Device.DestroyPipelineLayout(_pipelineLayout);
        renderer.Device.DestroyPipelineLayout(_prePassPipelineLayout);
        DepthData.Dispose();

        renderer.Device.DestroyDescriptorSetLayout(_instanceDataDescriptorSetLayout);
        renderer.Device.DestroyDescriptorSetLayout(_perDrawDataDescriptorSetLayout);

        renderer.Device.DestroySampler(Sampler);
    }

    /// <summary>
    /// Creates and registers a ViewportData on first use. Only AddTube calls this path, so only
    /// adding a tube allocates GPU memory for a viewport.
    /// </summary>
    private static ViewportData GetViewportData(Viewport viewport)
    {
        if (ViewportDataLookup.TryGetValue(viewport, out ViewportData viewportData))
            return viewportData;

        viewportData = new ViewportData(_instanceDataDescriptorSetLayout, _perDrawDataDescriptorSetLayout);
        ViewportDataLookup.Add(viewport, viewportData);

        return viewportData;
    }

    /// <summary>
    /// Read-only lookup used by all the recording paths, so a viewport with no tubes costs nothing
    /// there.
    /// </summary>
    private static ViewportData? TryGetViewportData(Viewport viewport)
    {
        ViewportDataLookup.TryGetValue(viewport, out ViewportData? viewportData);
        return viewportData;
    }

    /// <summary>
    /// Shadow-map pipelines for splines: one for cascaded sun shadows and one created by the light
    /// system. Both read the same instance set as the main passes, at set 1.
    /// </summary>
    public static class DepthData
    {
        public static VkPipelineLayout CsmPipelineLayout;
        public static VkPipeline CsmPipeline;

        public static VkPipelineLayout LightSystemPipelineLayout;
        public static VkPipeline LightSystemPipeline;

        /// <summary>
        /// Both layouts put the instance set at index 1 after the shadow system's own set 0. Only
        /// the cascade layout gets a vertex push constant, which holds the cascade index.
        /// </summary>
        public static void Build()
        {
            DeviceEx device = Program.GetRenderer().Device;

            VkPushConstantRange pushConstantRange = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Vertex,
                Offset = ByteSize.Zero,
                Size = (ByteSize32)ByteSize.Of<int>()
            };

            CsmPipelineLayout = device.CreatePipelineLayout([
                Program.GetCSMSystem().DescriptorSetLayout,
                _instanceDataDescriptorSetLayout
            ], [pushConstantRange]);

            CreateCsmPipeline(device);

            LightSystemPipelineLayout = device.CreatePipelineLayout([
                Program.LightSystem.GetShadowDescriptorSetLayout(),
                _instanceDataDescriptorSetLayout
            ], []);

            CreateLightSystemPipeline(device);
        }

        /// <summary>
        /// Builds a pipeline with a vertex stage only, so it writes depth alone. Depth bias is left
        /// dynamic so AddCommandsCSM can set it from the current shadow settings at record time.
        /// </summary>
        private static unsafe void CreateCsmPipeline(DeviceEx inDevice)
        {
            CascadedShadowSystem cascadedShadowSystem = Program.GetCSMSystem();

            ShaderReference vertShaderRef = ModLibrary.Get<ShaderReference>("SplineShadowCSMVert");

            // Create PipelineShaderStageCreateInfos for vertex and fragment shaders
            Span<VkPipelineShaderStageCreateInfo> stages =
                [
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = Entrypoint.Main,
                        Module = vertShaderRef.Shader.Value,
                        Stage = vertShaderRef.Stage
                    }
                ];

            // Reuses the part-model shadow raster state so spline and part shadows are rasterised
            // the same way.
            VkPipelineRasterizationStateCreateInfo rasterizationStateCreateInfo = PartModelRenderer.DepthData.CreateRasterizationStateCreateInfo();
            Span<VkDynamicState> dynamicStates = stackalloc VkDynamicState[] { VkDynamicState.DepthBias };
            VkPipelineDynamicStateCreateInfo dynamicState = new VkPipelineDynamicStateCreateInfo
            {
                DynamicStateCount = dynamicStates.Length,
                DynamicStates = dynamicStates.AsPointer()
            };

            // Uses the plain depth test-and-write preset rather than the reverse-Z one used by the
            // main and prepass pipelines.
            VkGraphicsPipelineCreateInfo pipelineCreateInfo = new VkGraphicsPipelineCreateInfo
            {
                Layout = CsmPipelineLayout,
                StageCount = stages.Length,
                Stages = stages.AsPointer(),
                DynamicState = &dynamicState,
                VertexInputState = new VertexInput(0, 0),
                InputAssemblyState = Presets.InputAssembly.TriangleList,
                RasterizationState = &rasterizationStateCreateInfo,
                DepthStencilState = Presets.DepthStencil.DepthTestWrite,
                ColorBlendState = Presets.BlendState.BlendNone
            };

            // The cascade system fills in its target-specific fields before creation.
            cascadedShadowSystem.SetupGraphicsPipeline(ref pipelineCreateInfo);

            CsmPipeline = inDevice.CreateGraphicsPipeline(default(VkPipelineCache), pipelineCreateInfo);
        }

        /// <summary>
        /// The light system creates the pipeline from this vertex stage and its own fixed state and
        /// writes it into LightSystemPipeline.
        /// </summary>
        private static void CreateLightSystemPipeline(DeviceEx inDevice)
        {
            ShaderReference vertShaderRef = ModLibrary.Get<ShaderReference>("SplineShadowVert");

            // Create PipelineShaderStageCreateInfos for vertex and fragment shaders
            Span<VkPipelineShaderStageCreateInfo> stages =
                [
                    new VkPipelineShaderStageCreateInfo
                    {
                        Name = Entrypoint.Main,
                        Module = vertShaderRef.Shader.Value,
                        Stage = vertShaderRef.Stage
                    }
                ];

            Program.LightSystem.CreateShadowPipeline(out LightSystemPipeline, LightSystemPipelineLayout, stages, new VertexInput(0, 0));
        }

        /// <summary>
        /// Recreates the two pipelines but keeps both layouts, matching the outer Rebuild.
        /// </summary>
        public static void Rebuild()
        {
            DeviceEx device = Program.GetRenderer().Device;

            device.DestroyPipeline(CsmPipeline);
            CreateCsmPipeline(device);

            device.DestroyPipeline(LightSystemPipeline);
            CreateLightSystemPipeline(device);
        }

        /// <summary>
        /// Destroys each pipeline before its layout.
        /// </summary>
        public static void Dispose()
        {
            DeviceEx device = Program.GetRenderer().Device;

            device.DestroyPipeline(CsmPipeline);
            device.DestroyPipelineLayout(CsmPipelineLayout);

            device.DestroyPipeline(LightSystemPipeline);
            device.DestroyPipelineLayout(LightSystemPipelineLayout);
        }

        /// <summary>
        /// Records spline shadows for one cascade. The cascade set is bound with its dynamic
        /// offset, the cascade index goes out as the vertex push constant, and then the instance
        /// set and the indirect draw follow.
        /// </summary>
        public static void AddCommandsCSM(CommandBuffer inCmdBuffer, Viewport viewport, int inFrameIndex, int inCascade)
        {
            ViewportData? viewportData = TryGetViewportData(viewport);
            if (viewportData is null)
                return;

            if ((int)viewportData.DrawCommandVector[inFrameIndex].ElementCount <= 0)
                return;

            CascadedShadowSystem cascadedShadowSystem = Program.GetCSMSystem();

            inCmdBuffer.BindPipeline(VkPipelineBindPoint.Graphics, CsmPipeline);
            // Sets the dynamic depth-bias state the pipeline left open. The middle argument, the
            // bias clamp, is zero.
            inCmdBuffer.SetDepthBias(cascadedShadowSystem.CurrentSettings.VkDepthBias, 0, cascadedShadowSystem.CurrentSettings.VkSlopeBias);

            inCmdBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout: CsmPipelineLayout, firstSet: 0,
                [cascadedShadowSystem.DescriptorSet], [(ByteSize32)cascadedShadowSystem.DescriptorDynamicOffset.Value]);
            inCmdBuffer.PushConstants(CsmPipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, inCascade);
            inCmdBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout: CsmPipelineLayout, firstSet: 1, [viewportData.InstanceDescriptorSets[inFrameIndex]], []);

            inCmdBuffer.DrawIndirect(
                viewportData.DrawCommandVector[inFrameIndex].VkBuffer,
                viewportData.DrawCommandVector[inFrameIndex].Offset,
                (int)viewportData.DrawCommandVector[inFrameIndex].ElementCount,
                (ByteSize32)ByteSize.Of<VkDrawIndirectCommand>());
        }

        /// <summary>
        /// Returns zero both for a viewport with no data and for an empty frame slot.
        /// </summary>
        public static int GetDrawCount(Viewport viewport, int inFrameIndex) =>
            (int)(TryGetViewportData(viewport)?.DrawCommandVector[inFrameIndex].ElementCount ?? 0);

        /// <summary>
        /// Binds only set 1 and draws. The caller must already have bound LightSystemPipeline and
        /// its set 0 on this command buffer.
        /// </summary>
        public static void AddSetAndDrawCommands(CommandBuffer inCmdBuffer, Viewport viewport, int inFrameIndex)
        {
            ViewportData? viewportData = TryGetViewportData(viewport);
            if (viewportData is null)
                return;

            if ((int)viewportData.DrawCommandVector[inFrameIndex].ElementCount <= 0)
                return;

            inCmdBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, layout: LightSystemPipelineLayout, firstSet: 1, [viewportData.InstanceDescriptorSets[inFrameIndex]], []);

            inCmdBuffer.DrawIndirect(
                viewportData.DrawCommandVector[inFrameIndex].VkBuffer,
                viewportData.DrawCommandVector[inFrameIndex].Offset,
                (int)viewportData.DrawCommandVector[inFrameIndex].ElementCount,
                (ByteSize32)ByteSize.Of<VkDrawIndirectCommand>());
        }
    }

    /// <summary>
    /// Holds one viewport's per-frame-slot buffers and descriptor sets. Every array is indexed by
    /// frame slot, from 0 to MaxFramesInFlight - 1, so one slot can be refilled while other slots
    /// are still in use.
    /// </summary>
    private class ViewportData : IDisposable
    {
        /// <summary>
        /// The four vectors grow in step through AddTube: one draw command, instance and per-draw
        /// entry per tube, and a variable number of samples.
        /// </summary>
        public DeviceVector[] SampleVector;
        public DeviceVector[] InstanceVector;
        public DeviceVector[] PerDrawDataVector;
        public DeviceVector[] DrawCommandVector;

        public DescriptorPoolEx DescriptorPool;

        /// <summary>
        /// Frame count at which each slot's instance set was last rewritten, compared against the
        /// vectors' move frames in UpdateDescriptorSets.
        /// </summary>
        public ulong[] InstanceLastFrameUpdated;
        public VkDescriptorSet[] InstanceDescriptorSets;

        public ulong[] PerDrawLastFrameUpdated;
        public VkDescriptorSet[] PerDrawDescriptorSets;

        /// <summary>
        /// Allocates the vectors, a pool and two descriptor sets per frame slot, and writes the
        /// descriptors right away. The sets are valid before any UpdateDescriptorSets call.
        /// </summary>
        public unsafe ViewportData(DescriptorSetLayoutEx instanceDataDSL, DescriptorSetLayoutEx perDrawDataDSL)
        {
            Renderer renderer = Program.GetRenderer();
            int framesInFlight = renderer.MaxFramesInFlight;

            SampleVector = new DeviceVector[framesInFlight];
            InstanceVector = new DeviceVector[framesInFlight];
            PerDrawDataVector = new DeviceVector[framesInFlight];
            DrawCommandVector = new DeviceVector[framesInFlight];

            InstanceLastFrameUpdated = new ulong[framesInFlight];
            PerDrawLastFrameUpdated = new ulong[framesInFlight];

            for (int _ = 0; _ < framesInFlight; _++)
            {
                // Each vector is given its element size, so ElementCount counts whole structs
                // rather than bytes.
                SampleVector[_] = new(ByteSize.Of<TRSComponents>(), 1024);
                InstanceVector[_] = new(ByteSize.Of<InstanceData>(), 4);
                PerDrawDataVector[_] = new(ByteSize.Of<PerDrawData>(), 4);
                DrawCommandVector[_] = new(ByteSize.Of<VkDrawIndirectCommand>(), 4);
            }

            // Each slot needs two sets with three storage-buffer bindings and one sampler between
            // them. With two frames in flight, that makes 4 sets, 6 storage-buffer descriptors and
            // 2 sampler descriptors.
            this.DescriptorPool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = framesInFlight * 2,
                PoolSizes =
                [
                    new VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.StorageBuffer,
                        DescriptorCount = framesInFlight * 3
                    },

                    new VkDescriptorPoolSize
                    {
                        Type = VkDescriptorType.Sampler,
                        DescriptorCount = framesInFlight
                    }
                ]
            });


            this.InstanceDescriptorSets = new VkDescriptorSet[framesInFlight];
            this.PerDrawDescriptorSets = new VkDescriptorSet[framesInFlight];

            for (int frameIndex = 0; frameIndex < framesInFlight; frameIndex++)
            {
                InstanceDescriptorSets[frameIndex] = renderer.Device.AllocateDescriptorSet(DescriptorPool, instanceDataDSL);

                // Copied into locals because the write structs below take their addresses.
                VkDescriptorBufferInfo sampleDBI = SampleVector[frameIndex].VkDescriptorBufferInfo;
                VkDescriptorBufferInfo instanceDBI = InstanceVector[frameIndex].VkDescriptorBufferInfo;

                renderer.Device.UpdateDescriptorSets([
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = InstanceDescriptorSets[frameIndex],
                        BufferInfo = &sampleDBI
                    },
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 1,
                        DescriptorCount = 1,
                        DstSet = InstanceDescriptorSets[frameIndex],
                        BufferInfo = &instanceDBI,
                    }
                ], []);

                PerDrawDescriptorSets[frameIndex] = renderer.Device.AllocateDescriptorSet(DescriptorPool, perDrawDataDSL);
                VkDescriptorBufferInfo perDrawDBI = PerDrawDataVector[frameIndex].VkDescriptorBufferInfo;
                // Only the sampler is filled in, because binding 1 is a plain sampler with no
                // image view.
                VkDescriptorImageInfo sampler = new()
                {
                    Sampler = Sampler
                };

                renderer.Device.UpdateDescriptorSets([
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = PerDrawDescriptorSets[frameIndex],
                        BufferInfo = &perDrawDBI,
                    },
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.Sampler,
                        DstBinding = 1,
                        DescriptorCount = 1,
                        DstSet = PerDrawDescriptorSets[frameIndex],
                        ImageInfo = &sampler,
                    }
                ], []);
            }
        }

        /// <summary>
        /// Rewrites a slot's descriptors only when one of its vectors has moved since the last
        /// rewrite. For example, if samples moved at frame 120 and instances at frame 95, with the
        /// last rewrite at frame 100, then 120 &gt; 100 and the instance set is rewritten.
        /// </summary>
        public unsafe void UpdateDescriptorSets(int frameIndex)
        {
            // Samples and instances share one set, so the later of their two move frames decides
            // whether that set is rewritten.
            ulong lastMoved = SampleVector[frameIndex].FullLastFrameMoved;
            if (InstanceVector[frameIndex].FullLastFrameMoved > lastMoved)
                lastMoved = InstanceVector[frameIndex].FullLastFrameMoved;

            if (InstanceLastFrameUpdated[frameIndex] < lastMoved)
            {
                VkDescriptorBufferInfo sampleDBI = SampleVector[frameIndex].VkDescriptorBufferInfo;
                VkDescriptorBufferInfo instanceDBI = InstanceVector[frameIndex].VkDescriptorBufferInfo;

                Program.GetRenderer().Device.UpdateDescriptorSets([
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = InstanceDescriptorSets[frameIndex],
                        BufferInfo = &sampleDBI
                    },
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 1,
                        DescriptorCount = 1,
                        DstSet = InstanceDescriptorSets[frameIndex],
                        BufferInfo = &instanceDBI,
                    }
                ], []);
                
                // Recording the current frame count stops the same move from being written again
                // on later calls.
                InstanceLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
            }

            // Only the per-draw buffer binding is rewritten; the sampler binding written in the
            // constructor never changes.
            if (PerDrawLastFrameUpdated[frameIndex] < PerDrawDataVector[frameIndex].FullLastFrameMoved)
            {
                VkDescriptorBufferInfo perDrawDataDBI = PerDrawDataVector[frameIndex].VkDescriptorBufferInfo;

                Program.GetRenderer().Device.UpdateDescriptorSets([
                    new VkWriteDescriptorSet
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = PerDrawDescriptorSets[frameIndex],
                        BufferInfo = &perDrawDataDBI,
                    },
                ], []);

                PerDrawLastFrameUpdated[frameIndex] = Program.GetRenderer().FrameCount;
            }
        }

        /// <summary>
        /// Clears all four vectors together so their counts stay aligned for the next round of
        /// AddTube calls.
        /// </summary>
        public void ClearFrameData(int frameIndex)
        {
            SampleVector[frameIndex].Clear();
            InstanceVector[frameIndex].Clear();
            PerDrawDataVector[frameIndex].Clear();
            DrawCommandVector[frameIndex].Clear();
        }

        /// <summary>
        /// Each vector for every slot is disposed. Destroying the pool also frees the descriptor
        /// sets allocated from it, so they are not freed one by one.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            for (int i = 0; i < SampleVector.Length; i++)
            {
                SampleVector[i].Dispose();
                InstanceVector[i].Dispose();
                PerDrawDataVector[i].Dispose();
                DrawCommandVector[i].Dispose();
            }

            Program.GetRenderer().Device.DestroyDescriptorPool(DescriptorPool);
        }
    }
}
