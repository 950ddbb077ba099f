/*
 * Queues coloured line vertices per viewport and per frame-in-flight slot into host-written device
 * vectors. Run then makes those writes visible to vertex input, draws them in one pass over the
 * viewport's offscreen colour and depth targets, and empties the slot. Build must run before any
 * other member, because every method dereferences the vector arrays with the null-forgiving
 * operator. Positions (float3) and colours (byte4) live in parallel vectors, and the draw takes
 * its vertex count from the colour vector, so every add path appends to both in step.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public static partial class OrbitLinePass
{
    public static VkPipelineLayout PipelineLayout;
    public static VkPipeline Pipeline;
    /// <summary>
    /// Indexed as [viewport index][frame-in-flight slot]; the Add methods fill a slot and Run
    /// consumes the same slot.
    /// </summary>
    public static Rendering.DeviceVector[][]? PositionDataVector;
    public static Rendering.DeviceVector[][]? ColorDataVector;

    public static void Build()
    {
        var renderer = Program.GetRenderer();

        PositionDataVector = new Rendering.DeviceVector[Program.ViewportCount][];
        for (var i = 0; i < Program.ViewportCount; i++)
        {
            PositionDataVector[i] = new Rendering.DeviceVector[renderer.MaxFramesInFlight];
            for (var j = 0; j < renderer.MaxFramesInFlight; j++)
            {
                // Each vector is created with an ElementCount argument of 2; the colour vectors
                // below are built the same way with byte4 elements.
                PositionDataVector[i][j] = new Rendering.DeviceVector(ByteSize.Of<float3>(), (ElementCount)2);
            }
        }

        ColorDataVector = new Rendering.DeviceVector[Program.ViewportCount][];
        for (var i = 0; i < Program.ViewportCount; i++)
        {
            ColorDataVector[i] = new Rendering.DeviceVector[renderer.MaxFramesInFlight];
            for (var j = 0; j < renderer.MaxFramesInFlight; j++)
            {
                ColorDataVector[i][j] = new Rendering.DeviceVector(ByteSize.Of<byte4>(), (ElementCount)2);
            }
        }

        var device = renderer.Device;

        VkDescriptorSetLayout layout = GlobalShaderBindings.DescriptorSetLayout;
        // Single set layout, the shared global bindings, which Run binds at set 0 with a
        // per-viewport dynamic offset.
        PipelineLayout = device.CreatePipelineLayout([layout], default);

        // Runs last, after PipelineLayout has been assigned.
        BuildPipeline();
    }

    public static void Rebuild(Viewport viewport)
    {
        var renderer = Program.GetRenderer();

        // Only the shared Pipeline is recreated, for every viewport; PipelineLayout and the
        // vectors are kept.
        renderer.Device.DestroyPipeline(Pipeline);
        BuildPipeline();

        // Empties every frame slot of this viewport, so vertices queued before the rebuild are
        // never drawn.
        for (var i = 0; i < renderer.MaxFramesInFlight; i++)
        {
            PositionDataVector![viewport.Index][i].Clear();
            ColorDataVector![viewport.Index][i].Clear();
        }
    }

    /// <summary>
    /// Releases the pipeline, the layout and every vector for all viewports and slots; without a
    /// prior Build the null-forgiving accesses throw.
    /// </summary>
    public static void Dispose()
    {
        var renderer = Program.GetRenderer();

        renderer.Device.DestroyPipeline(Pipeline);

        renderer.Device.DestroyPipelineLayout(PipelineLayout);

        for (var i = 0; i < Program.ViewportCount; i++)
        {
            for (var j = 0; j < renderer.MaxFramesInFlight; j++)
            {
                PositionDataVector![i][j].Dispose();
                ColorDataVector![i][j].Dispose();
            }
        }
    }

    [SkipLocalsInit]
    public static unsafe void Run(CommandBuffer commandBuffer, Viewport viewport, Int32 frameIndex)
    {
        using var gpuRegion = commandBuffer.TagRegion(Profiler.GpuTag.OrbitLines);
        var renderTarget = viewport.OffscreenTarget;

        // Host writes from the Add methods must be visible to vertex attribute fetch; each barrier
        // covers only its vector's Offset and Range within the buffer.
        Span<VkBufferMemoryBarrier2> bufferBarriers = [
            new VkBufferMemoryBarrier2
            {
                Buffer = PositionDataVector![viewport.Index][frameIndex].VkBuffer,
                Offset = PositionDataVector[viewport.Index][frameIndex].Offset,
                Size = PositionDataVector[viewport.Index][frameIndex].Range,
                SrcStageMask = VkPipelineStageFlags2.Host,
                DstStageMask = VkPipelineStageFlags2.VertexInput,
                SrcAccessMask = VkAccessFlags2.HostWrite,
                DstAccessMask = VkAccessFlags2.VertexAttributeRead,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            },
            new VkBufferMemoryBarrier2
            {
                Buffer = ColorDataVector![viewport.Index][frameIndex].VkBuffer,
                Offset = ColorDataVector[viewport.Index][frameIndex].Offset,
                Size = ColorDataVector[viewport.Index][frameIndex].Range,
                SrcStageMask = VkPipelineStageFlags2.Host,
                DstStageMask = VkPipelineStageFlags2.VertexInput,
                SrcAccessMask = VkAccessFlags2.HostWrite,
                DstAccessMask = VkAccessFlags2.VertexAttributeRead,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            },
        ];

        // Room for exactly the one image barrier added below, while bufferBarriers doubles as the
        // batch's buffer storage.
        Span<VkImageMemoryBarrier2> renderBarriers = stackalloc VkImageMemoryBarrier2[1];
        var batch = new Rendering.BarrierBatch(bufferBarriers, renderBarriers);

        batch.Add(in bufferBarriers[0]);
        batch.Add(in bufferBarriers[1]);

        batch.Add(
            renderTarget.ColorAttachment,
            Rendering.ImageBarrierInfo.Presets.ColorAttachmentRead);

        // Barriers are recorded even when the early return below skips drawing.
        batch.SubmitAndFlush(commandBuffer);

        // Only issue render commands if there is anything to draw
        if (ColorDataVector![viewport.Index][frameIndex].ElementCount <= 0) return;

        VkRenderingInfo renderingInfo = new()
        {
            Flags = VkRenderingFlags.None,
            RenderArea = new VkRect2D
            {
                Extent = new VkExtent2D(viewport.Size.X, viewport.Size.Y)
            },
            LayerCount = 1,
            ViewMask = 0,
            ColorAttachmentCount = 1,
            ColorAttachments = stackalloc VkRenderingAttachmentInfo[]
            {
                new VkRenderingAttachmentInfo()
                {
                    // Load and Store keep what earlier passes drew, so the lines are drawn over
                    // that image; depth is loaded and kept the same way.
                    ImageLayout = VkImageLayout.ColorAttachmentOptimal,
                    ImageView = renderTarget.ColorAttachment.ImageView,
                    ResolveMode = VkResolveModeFlags.None,
                    LoadOp = VkAttachmentLoadOp.Load,
                    StoreOp = VkAttachmentStoreOp.Store,
                }
            }.AsPointer(),
            DepthAttachment = stackalloc VkRenderingAttachmentInfo[]
            {
                new VkRenderingAttachmentInfo()
                {
                    ImageLayout = VkImageLayout.DepthStencilAttachmentOptimal,
                    ImageView = renderTarget.DepthAttachment.ImageView,
                    ResolveMode = VkResolveModeFlags.None,
                    LoadOp = VkAttachmentLoadOp.Load,
                    StoreOp = VkAttachmentStoreOp.Store,
                }
            }.AsPointer(),
        };

        commandBuffer.BeginRendering(ref renderingInfo);

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
        // The dynamic offset selects this viewport's region of the shared global bindings.
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            PipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);

        Program.SetViewport(commandBuffer);

        // Binding 0 receives positions and binding 1 colours, each starting at its vector's
        // Offset.
        commandBuffer.BindVertexBuffers(
            0,
            [
                PositionDataVector[viewport.Index][frameIndex].VkBuffer,
                ColorDataVector[viewport.Index][frameIndex].VkBuffer
            ],
            [
                PositionDataVector[viewport.Index][frameIndex].Offset,
                ColorDataVector[viewport.Index][frameIndex].Offset
            ]);

        // For example, two AddLineVertex calls and one AddLineEnd call give 3 colour elements, so
        // 3 vertices are drawn.
        commandBuffer.Draw(
            vertexCount: (Int32)ColorDataVector[viewport.Index][frameIndex].ElementCount,
            instanceCount: 1,
            firstVertex: 0,
            firstInstance: 0);

        commandBuffer.EndRendering();

        // Emptied after recording, so the next fill of this frame slot starts from zero elements.
        PositionDataVector[viewport.Index][frameIndex].Clear();
        ColorDataVector[viewport.Index][frameIndex].Clear();
    }

    public static void AddLineEnd(Viewport viewport)
    {
        // While UI drawing is off, nothing is queued and Run skips drawing for the empty slot.
        if (!Program.DrawUI) return;

        // Sentinel vertex: every position component is Single.MaxValue, and the colour is magenta;
        // both streams grow by one element.
        PositionDataVector![viewport.Index][Program.Instance.ResourceFrameIndex].Add(new float3(Single.MaxValue).AsSpan().AsBytes());
        ColorDataVector![viewport.Index][Program.Instance.ResourceFrameIndex].Add(Color.Magenta.AsByte4.AsSpan());
    }

    public static void AddLineVertex(Viewport viewport, float3 inPosition, byte4 inColor)
    {
        if (!Program.DrawUI) return;

        // Writes into the Program.Instance.ResourceFrameIndex slot; Run must later receive that
        // same index as frameIndex to draw it.
        PositionDataVector![viewport.Index][Program.Instance.ResourceFrameIndex].Add(inPosition.AsSpan().AsBytes());
        ColorDataVector![viewport.Index][Program.Instance.ResourceFrameIndex].Add(inColor.AsSpan());
    }

    public static void AddLineVertices(Viewport viewport, Span<float3> inPositions, Span<byte4> inColors)
    {
        if (!Program.DrawUI) return;

        // inPositions and inColors need equal lengths, or the parallel streams drift and later
        // vertices pick up the wrong colours.
        PositionDataVector![viewport.Index][Program.Instance.ResourceFrameIndex].Add(inPositions.AsBytes());
        ColorDataVector![viewport.Index][Program.Instance.ResourceFrameIndex].Add(inColors.AsBytes());
    }
}
