/*
 * Draws stars as instanced sprites. Each star becomes a SpriteInstance holding a position along
 * its direction and a packed colour and scale, added through the base per-viewport arrays.
 * UpdateInstanceBuffer copies an array into one host-visible, host-coherent vertex buffer that
 * stays mapped for the object's lifetime. Render draws 10-vertex triangle fans per instance with
 * additive blending and depth testing without depth writes. The texture bound in set 1 is the
 * image view passed as emptyImageView.
 */
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;
using RenderCore;

using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public class InstancedStarTechnique : InstancedRenderTechnique<SpriteInstance>
{
    private BufferEx _instanceBuffer;
    private MappedMemory _instanceMemory;

    public InstancedStarTechnique(Renderer inRenderer, IRenderPassInfo inRenderPassInfo, Span<ShaderReference> inShaderRefs, VkSampler inSampler,
        int inMaxInstances, int inFrameCount, VkImageView emptyImageView) : base("InstancedStarTechnique", inRenderer, inRenderPassInfo, inShaderRefs, 
        emptyImageView, inSampler, inMaxInstances, inFrameCount)
    {
    }

    /// <summary>
    /// A single binding 0 advances per instance, with its attributes taken from the SpriteInstance
    /// layout.
    /// </summary>
    protected override VertexInput MakeVertexInput() => new VertexInput(bindingCapacity: 1, 5)
        .AddBindingWithAttributes<SpriteInstance>(0, 0, VkVertexInputRate.Instance);

    public override void Render(CommandBuffer inCommandBuffer, Viewport viewport, int inFrameIndex)
    {
        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
        Program.SetViewport(inCommandBuffer);
        inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
            stackalloc[]
            {
                GlobalShaderBindings.DescriptorSet, TextureSet
            }, stackalloc ByteSize32[] { GlobalShaderBindings.DynamicOffset(viewport.Index) });

        inCommandBuffer.BindVertexBuffer(0, _instanceBuffer.VkBuffer);
        // Ten vertices per instance form one triangle fan, so no index buffer is needed.
        inCommandBuffer.Draw(10, InstanceCount[0], 0, 0);
    }

    public override void UpdateInstanceBuffer(Viewport viewport, int inFrameIndex)
    {
        if (InstanceCount[viewport.Index] == 0) return;
        // Copies the whole array of _maxInstances entries, stale ones included. The buffer was
        // created for exactly _maxInstances entries, so the copy fits. Host-coherent memory needs
        // no explicit flush.
        Instances[viewport.Index].CopyTo(_instanceMemory.AsSpan<SpriteInstance>());
    }

    protected override void CreateInstanceBuffer()
    {
        _instanceBuffer = Renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "StarInstanceBuffer",
            BufferUsage = VkBufferUsageFlags.VertexBuffer,
            BufferSize = ByteSize.Of<SpriteInstance>(_maxInstances),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        // Mapped once and unmapped only in Dispose, so updates write straight into the buffer.
        _instanceMemory = _instanceBuffer.Map();
    }

    protected override void OnRebuildFrameResources()
    {
        CreatePipeline(
            VkPrimitiveTopology.TriangleFan,
            VkCullModeFlags.Back,
            VkFrontFace.Clockwise,
            VkPolygonMode.Fill,
            RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            RenderingPresets.BlendState.BlendAdditive,
            out Pipeline
        );
    }

    /// <summary>
    /// The position is the direction normalized and scaled by distance. A zero forward vector
    /// places the star at the origin.
    /// </summary>
    public void AddInstance(Viewport viewport, float3 forward, byte scale, byte4 color, float distance)
    {
        var normalizedDirection = float3.NormalizeOrZero(forward) * distance;
        // R, G and B are read from bits 16–23, 8–15 and 0–7 of color's uint form. They are
        // repacked as B in the top byte, then G, then R, with scale in the low byte. For example,
        // R=0x10, G=0x20, B=0x30 and scale 5 pack to 0x30201005.
        uint colorChannelR = ((uint)color >> 16 & 255);
        uint colorChannelG = ((uint)color >>  8 & 255);
        uint colorChannelB = ((uint)color & 255);
        
        uint packedColor = 0;
        packedColor |= colorChannelB << 24;
        packedColor |= colorChannelG << 16;
        packedColor |= colorChannelR << 8;
        packedColor |= scale;
        AddInstance(viewport, new SpriteInstance()
        {
            Position = new float3(
                normalizedDirection.X,
                normalizedDirection.Y,
                normalizedDirection.Z
            ),
            PackedData = packedColor
        });
    }

    public override void Dispose()
    {
        // Unmaps before disposing the buffer that owns the mapping.
        _instanceMemory.Unmap();
        _instanceBuffer.Dispose();
        base.Dispose();
    }

    public void DebugList()
    {
        Log.Info($"listing {InstanceCount} stars");
        var builder = new TableString();
        // Walks every slot of viewport 0's array, including slots past the live count.
        foreach (var star in Instances[0])
        {
            var scale = star.PackedData & 255;
            // Shifting right by 8 leaves the upper 24 bits, which hold the packed B, G and R
            // bytes.
            var sun = star.PackedData >> 8;

            InlineArray3<string> cells = default;
            cells[0] = $"{star.Position}";
            cells[1] = $"{sun}";
            cells[2] = $"{scale}";
            var row = TableString.Row.Create(cells);
            builder.AddRow(row);
        }
        builder.ToConsole("star");
    }
}
