using System.Diagnostics.CodeAnalysis;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;

namespace DORDEREN;

public class GaugeBundle : RenderTechnique, ILibraryData, IListable
{
    public int InstanceCount { get; protected set; }

    /// <summary>The components drawn by this bundle.</summary>
    public IReadOnlyList<GaugeComponent> Components => _components;
    private readonly List<GaugeComponent> _components = [];

    /// <summary>ImGui texture handle.</summary>
    public nint ImguiTextureID;

    /// <summary>Last GPU duration in microseconds, or NaN if not yet measured.</summary>
    public float LastGpuMicros = float.NaN;

    /// <summary>Average GPU duration in microseconds over the last 30 samples, or NaN if not yet measured.</summary>
    public float AvgGpuMicros = float.NaN;

    /// <summary>Max GPU duration in microseconds over the last 30 samples, or NaN if not yet measured.</summary>
    public float MaxGpuMicros = float.NaN;

    private readonly MovingAverage _gpuMicrosAvg = new(30);

    public void RecordGpuMicros(float micros)
    {
        LastGpuMicros = micros;
        // The average and max cover only the last 30 samples.
        AvgGpuMicros = (float)_gpuMicrosAvg.Update(micros);
        MaxGpuMicros = (float)_gpuMicrosAvg.Max;
    }

    public void ResetGpuMicros()
    {
        LastGpuMicros = float.NaN;
        AvgGpuMicros = float.NaN;
        MaxGpuMicros = float.NaN;
        // NaN marks the figures as not yet measured again.
        _gpuMicrosAvg.Reset();
    }

    /// <summary>Computes the 4-edge UV bounding box of a component: (uMin, vMin, uMax, vMax)</summary>
    internal static float4 ComputeComponentBounds(GaugeComponent component, float2 canvasSize)
    {
        // Example: with a canvas of 800x600, origin (200,150) and size (400,300), the result is
        // (0.25, 0.25, 0.75, 0.75).
        var origin = component.GetPixelsMin(canvasSize);
        var size = canvasSize * component.Size.ToUv(canvasSize);
        var uMin = origin.X / canvasSize.X;
        var vMin = origin.Y / canvasSize.Y;
        var uMax = (origin.X + size.X) / canvasSize.X;
        var vMax = (origin.Y + size.Y) / canvasSize.Y;
        return new float4(uMin, vMin, uMax, vMax);
    }

    /// <summary>
    /// Computes the flat buffer index for a rect within a component, or -1 if the component is not part of this bundle.
    /// </summary>
    private int ComputeBufferIndex(GaugeComponent component, int rectIndex)
    {
        var offset = 0;
        foreach (var c in _components)
        {
            // Reference identity is used, so an equal but different component instance is treated
            // as not part of this bundle.
            if (ReferenceEquals(c, component)) return offset + rectIndex;
            offset += c.Rects.Count;
        }

        return -1;
    }

    /// <summary>
    /// Hook for subclasses to refresh the instance data before drawing. The default implementation rebuilds
    /// the instance buffer from the components.
    /// </summary>
    public virtual void UpdateInstanceBuffer(int inFrameIndex)
    {
        FillInstanceBuffer();
    }

    /// <summary>
    /// Rebuilds the instance data from <see cref="_components"/>, grows the buffer if more rects are needed,
    /// then writes directly to the mapped memory.
    /// </summary>
    private void FillInstanceBuffer()
    {
        var canvasSize = _canvas.GetPixelsSize();

        // Rebuild instance structs from current component data.
        var totalRectCount = 0;
        foreach (var component in _components)
            totalRectCount += component.Rects.Count;

        // Growth at least doubles capacity. For example, 40 rects with capacity 32 gives max(40 +
        // 16, 64) = 64.
        if (totalRectCount > _maxInstances)
            GrowInstanceBuffer(Math.Max(totalRectCount + INSTANCE_GROWTH_SLACK, _maxInstances * 2));

        var span = _instanceMemory.AsSpan<GaugeInstance>();
        var flatIndex = 0;
        foreach (var component in _components)
        {
            var bounds = ComputeComponentBounds(component, canvasSize);
            for (var r = 0; r < component.Rects.Count; r++)
            {
                var rect = component.Rects[r];
                span[flatIndex].Uv = rect.ToFloat4();
                span[flatIndex].Data0 = rect.PackData0();
                span[flatIndex].Data1 = rect.PackData1();
                span[flatIndex].ComponentBounds = bounds;
                flatIndex++;
            }
        }

        // Equals the total rect count. Slots past it may hold stale data but are never drawn.
        InstanceCount = flatIndex;
    }

    /// <summary>Creates the instance buffer as a vertex buffer and maps it for persistent access.</summary>
    protected void CreateInstanceBuffer()
    {
        _instanceBuffer = ((DORDERENDeviceContextEx)Renderer).Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "GaugeInstanceBuffer",
            BufferUsage = VkBufferUsageFlags.VertexBuffer,
            BufferSize = ByteSize.Of<GaugeInstance>((ElementCount)_maxInstances),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        // The mapping is kept for the buffer's lifetime. Host-coherent memory means writes need no
        // explicit flush.
        _instanceMemory = _instanceBuffer.Map();
    }

    /// <summary>Reallocates the instance buffer to hold at least <paramref name="newCapacity"/> instances.</summary>
    protected void GrowInstanceBuffer(int newCapacity)
    {
        ((DORDERENDeviceContextEx)Renderer).Device.WaitIdle();
        // The device is idled first so no frame still in flight reads the old buffer once it is
        // unmapped and freed. Old contents are not copied; the caller rewrites every slot
        // afterwards.
        _instanceMemory.Unmap();
        _instanceBuffer.Dispose();
        _maxInstances = newCapacity;

        CreateInstanceBuffer();
    }

    protected virtual GaugePushConstant GetPushConstant(Viewport inViewport)
        => _components[0].GetPushConstant(inViewport);

    /// <summary>Debug span: same persistent backing memory as <see cref="FillInstanceBuffer"/>.</summary>
    protected Span<GaugeInstance> InstanceSpan => _instanceMemory.AsSpan<GaugeInstance>();

    /// <summary>Minimum instance buffer capacity.</summary>
    public const int INITIAL_INSTANCE_CAPACITY = 32;

    /// <summary>Extra instances reserved when sizing the buffer to avoid immediate reallocation.</summary>
    public const int INSTANCE_GROWTH_SLACK = 16;

    /// <summary>Current GPU instance buffer capacity. Grows on demand if more rects are needed.</summary>
    protected int _maxInstances;

    private VkSampler _sampler;
    private VkDescriptorSet _fontAtlasSet;
    private DescriptorSetLayoutEx _fontAtlasLayout;

    private BufferEx _instanceBuffer;
    private MappedMemory _instanceMemory;

    private GaugeCanvas _canvas;

    protected readonly int _frameCount;

    private VkPipeline _viewportsPipeline;
    private VkRenderPass _viewportsRenderPass;

    /// <summary>
    /// This is shared by all bundles and is set once by MakeFontAtlas.
    /// </summary>
    private static VkDescriptorImageInfo _gaugeFontAtlasInfo;

    /// <summary>The gauge font atlas MakeFontAtlas made (GaugeFontAtlas).</summary>
    public static SimpleVkTexture? FontAtlas { get; private set; }

    /// <summary>
    /// Makes the gauge font atlas (GaugeFontAtlas, its cells as wide as the "Gauges Sharpness"
    /// setting asks), uploads it and stores its image view used for descriptor setup.
    /// Call once before any <see cref="GaugeBundle"/> instances are constructed.
    /// </summary>
    public static void MakeFontAtlas(Renderer renderer, VkSampler sampler)
    {
        var cellSize = GameSettings.GetSdfResolution();
        var pixels = GaugeFontAtlas.Rasterize(GaugeFontAtlas.FontPath, cellSize);
        var size = GaugeFontAtlas.CELLS * cellSize;
        FontAtlas = new SimpleVkTexture("GaugeFontAtlas", renderer.Allocator, size, size, 1, VkFormat.R8Unorm, 1);
        using (var stagingPool = renderer.Allocator.CreateStagingPool(renderer.Graphics, 1))
        {
            var commandBuffer = stagingPool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            FontAtlas.UploadData(stagingPool, commandBuffer, pixels, [pixels.Length]);
            commandBuffer.End();
        }
        _gaugeFontAtlasInfo = new VkDescriptorImageInfo
        {
            ImageView = FontAtlas.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Sampler = sampler
        };
    }

    /// <summary>
    /// Constructs a gauge bundle from an initial component list.
    ///
    /// <paramref name="initialComponents"/> must be non-empty; construction with an empty list throws.
    /// </summary>
    public GaugeBundle(
        GaugeCanvas canvas,
        IReadOnlyList<GaugeComponent> initialComponents,
        RendererContext context,
        Span<ShaderReference> inShaderPaths)
        : base("GaugeBundle", context, context.RenderPassInfo, inShaderPaths)
    {
        if (initialComponents.Count == 0)
            throw new ArgumentException("GaugeBundle requires at least one component", nameof(initialComponents));

        _canvas = canvas;
        var totalRectCount = 0;
        foreach (var c in initialComponents) totalRectCount += c.Rects.Count;
        // Headroom above the initial rect count. For example, 20 rects gives max(36, 32) = 36, and
        // components with no rects still get 32.
        _maxInstances = Math.Max(totalRectCount + INSTANCE_GROWTH_SLACK, INITIAL_INSTANCE_CAPACITY);
        _frameCount = context.FrameCount;

        CreateInstanceBuffer();

        // Components are added only after the buffer exists, and the fill below needs both the
        // mapped buffer and the canvas set above.
        foreach (var c in initialComponents) _components.Add(c);
        
        InitializeDescriptorsAndPipeline(context);
        
        // Fill the buffer from the initial components
        FillInstanceBuffer();

        _gaugeBundles.Add(this);
    }

    /// <summary>
    /// Constructor for derived classes that manage their own component lists and populate the instance
    /// buffer themselves.
    /// </summary>
    protected GaugeBundle(
        GaugeCanvas canvas,
        RendererContext context,
        Span<ShaderReference> inShaderPaths,
        int initialMaxInstances)
        : base("GaugeBundle", context, context.RenderPassInfo, inShaderPaths)
    {
        _canvas = canvas;
        _maxInstances = Math.Max(initialMaxInstances, INITIAL_INSTANCE_CAPACITY);
        _frameCount = context.FrameCount;

        CreateInstanceBuffer();

        InitializeDescriptorsAndPipeline(context);

        _gaugeBundles.Add(this);
    }

    [MemberNotNull(nameof(_fontAtlasLayout))]
    private unsafe void InitializeDescriptorsAndPipeline(RendererContext context)
    {
        var samplerInfo = Presets.Sampler.SamplerLinearClamped;
        _sampler = ((DORDERENDeviceContextEx)context.Renderer).Device.CreateSampler(ref samplerInfo);

        // The pool holds exactly one set with one combined image sampler, enough for the font
        // atlas set only.
        DescriptorPool = ((DORDERENDeviceContextEx)context.Renderer).Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo()
        {
            MaxSets = 1,
            PoolSizes = [new VkDescriptorPoolSize()
            {
                Type = VkDescriptorType.CombinedImageSampler,
                DescriptorCount = 1
            }]
        });

        _fontAtlasLayout = ((DORDERENDeviceContextEx)context.Renderer).Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = [new VkDescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Fragment
            }]
        });
        
        _fontAtlasSet = ((DORDERENDeviceContextEx)context.Renderer).Device.AllocateDescriptorSet(DescriptorPool, _fontAtlasLayout);

        // The shared static info is copied so this bundle's own sampler replaces the one given to
        // MakeFontAtlas without changing the static. If MakeFontAtlas has not run, the image view
        // is left default.
        var localFontAtlasInfo = _gaugeFontAtlasInfo;
        localFontAtlasInfo.Sampler = _sampler;

        ((DORDERENDeviceContextEx)context.Renderer).Device.UpdateDescriptorSets([new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = _fontAtlasSet,
            ImageInfo = &localFontAtlasInfo
        }]);

        var pushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<GaugePushConstant>()
        };

        // Set 0 is the global bindings and set 1 is the font atlas. RenderInPass binds them in
        // this same order.
        PipelineLayout = ((DORDERENDeviceContextEx)context.Renderer).Device.CreatePipelineLayout(
            [(VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout, (VkDescriptorSetLayout)_fontAtlasLayout], [pushConstantRange]);

        // This runs last because building the pipeline needs PipelineLayout, which is set just
        // above.
        RebuildFrameResources();
    }

    /// <inheritdoc />
    protected override VertexInput MakeVertexInput()
    {
        // The single binding advances once per instance, so each GaugeInstance feeds one rect.
        return new VertexInput(1, 5)
            .AddBindingWithAttributes<GaugeInstance>(0, 0, VkVertexInputRate.Instance);
    }

    /// <inheritdoc />
    protected override void OnRebuildFrameResources()
    {
        // Main render pass pipeline.
        CreatePipeline(VkPrimitiveTopology.TriangleStrip,
            VkCullModeFlags.Back, VkFrontFace.CounterClockwise, VkPolygonMode.Fill,
            RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            RenderingPresets.BlendState.BlendColorAlphaOver,
            out Pipeline);

        // Destroy the viewports pipeline so RenderInPass rebuilds it against the new main render pass.
        DestroyViewportsPipeline();
    }

    /// <summary>
    /// Returns the cached main-pass pipeline when <paramref name="renderPass"/> is the main render pass, otherwise
    /// rebuilds a viewports pipeline if the target render pass changed since last call.
    /// </summary>
    private VkPipeline GetPipelineForRenderPass(VkRenderPass renderPass)
    {
        // The main render pass always uses Pipeline, which OnRebuildFrameResources recreates.
        if (renderPass.VkHandle == Renderer.MainRenderPass.VkHandle)
            return Pipeline;

        // There is a single cache slot. Drawing into two different non-main render passes in turn
        // rebuilds the pipeline on every switch.
        if (_viewportsPipeline.IsNull() || renderPass.VkHandle != _viewportsRenderPass.VkHandle)
        {
            DestroyViewportsPipeline();
            CreatePipeline(renderPass,
                VkPrimitiveTopology.TriangleStrip,
                VkCullModeFlags.Back, VkFrontFace.CounterClockwise, VkPolygonMode.Fill,
                RenderingPresets.ReverseZDepthStencil.NoDepthTest,
                RenderingPresets.BlendState.BlendColorAlphaOver,
                out _viewportsPipeline);
            _viewportsRenderPass = renderPass;
        }

        return _viewportsPipeline;
    }

    /// <summary>Destroys the viewports pipeline (if any), clearing the cache key.</summary>
    private void DestroyViewportsPipeline()
    {
        if (_viewportsPipeline.IsNull())
            return;

        ((DORDERENDeviceContextEx)Renderer).Device.DestroyPipeline(_viewportsPipeline);
        // Clearing both fields makes the next GetPipelineForRenderPass call rebuild the pipeline.
        _viewportsPipeline = default;
        _viewportsRenderPass = default;
    }

    public void RenderInPass(CommandBuffer inCommandBuffer, VkRenderPass inRenderPass, Viewport inViewport,
        float2 ndcScale, float2 ndcOffset, float4 tint)
    {
        // With nothing to draw, no state is bound and no draw is recorded.
        if (InstanceCount <= 0) return;

        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, GetPipelineForRenderPass(inRenderPass));
        // The dynamic offset selects this viewport's slice of the global bindings.
        inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
            [GlobalShaderBindings.DescriptorSet, _fontAtlasSet], [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index)]);

        inCommandBuffer.BindVertexBuffer(0, _instanceBuffer.VkBuffer);

        // The base push constant comes from the first component, then NDC placement and tint are
        // set per call. With an empty component list, as the protected constructor leaves it,
        // indexing throws, so derived classes using that constructor need to override
        // GetPushConstant.
        var localPushConstant = GetPushConstant(inViewport);
        localPushConstant.NdcScale = ndcScale;
        localPushConstant.NdcOffset = ndcOffset;
        localPushConstant.Tint = tint;

        inCommandBuffer.PushConstants(PipelineLayout, VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            ByteSize.Zero, localPushConstant);

        // Each rect is a four-vertex triangle strip. All per-rect data comes from the
        // instance-rate buffer, so no vertex buffer is bound.
        inCommandBuffer.Draw(4, InstanceCount, 0, 0);
    }

    /// <summary>
    /// Listing and identity members all come from the first component.
    /// </summary>
    public void ToConsole()
        => _components[0].ToConsole();

    public TableString.Row ToRow()
        => _components[0].ToRow();

    public string Id => _components[0].Id;

    public bool IsReference() => false;
    public KeyHash Hash => _components[0].Hash;

    public void OnDataLoad(Mod mod)
    {
        throw new NotSupportedException();
    }

    /// <summary>Releases the pipelines, instance buffer, sampler and descriptor layout, and unregisters the bundle.</summary>
    public override void Dispose()
    {
        base.Dispose();

        // The viewports pipeline is tracked in this class and released here.
        DestroyViewportsPipeline();
        _instanceMemory.Unmap();
        _instanceBuffer.Dispose();
        ((DORDERENDeviceContextEx)Renderer).Device.DestroySampler(_sampler);
        ((DORDERENDeviceContextEx)Renderer).Device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_fontAtlasLayout);
        // Unregistering keeps DisposeAll and RebuildAllFrameResources from touching a disposed
        // bundle.
        _gaugeBundles.Remove(this);
    }

    public static void DisposeAll()
    {
        // Dispose removes the bundle from the list, so iteration runs over a copy.
        foreach (var bundle in _gaugeBundles.ToArray()) bundle.Dispose();
    }

    public static void RebuildAllFrameResources()
    {
        // The list is iterated directly, so RebuildFrameResources must not create or dispose
        // bundles.
        foreach (var bundle in _gaugeBundles) bundle.RebuildFrameResources();
    }

    /// <summary>
    /// Updates the UV sub-rect and component bounds of a single rect entry in place, without reallocating
    /// the bundle or rebuilding its pipeline.
    /// </summary>
    /// <param name="component">The component the rect belongs to. Must be one of <see cref="_components"/>.</param>
    /// <param name="rect">The new rect data.</param>
    /// <param name="rectIndex">Position of <paramref name="rect"/> in <paramref name="component"/>.<see cref="GaugeComponent.Rects"/>.</param>
    public void Update(GaugeComponent component, GaugeRectReference rect, int rectIndex)
    {
        // FillInstanceBuffer materializes instances in component-major order, so the natural flat index
        // is the running sum of preceding components' rect counts plus this rect's index within its component.
        var flatIndex = ComputeBufferIndex(component, rectIndex);
        // Unknown components and indices at or past capacity are ignored. Only Uv and
        // ComponentBounds are written; Data0 and Data1 keep their previous values.
        if (flatIndex < 0 || flatIndex >= _maxInstances) return;

        var canvasSize = _canvas.GetPixelsSize();
        var span = _instanceMemory.AsSpan<GaugeInstance>();
        span[flatIndex].Uv = rect.ToFloat4();
        span[flatIndex].ComponentBounds = ComputeComponentBounds(component, canvasSize);
    }

    private static List<GaugeBundle> _gaugeBundles = [];
}
