/*
 * Creates, wires up and frees the GPU state for one view of the clutter culling pass. A camera
 * view has one slice and a sun-shadow view has one slice per cascade, so per-slice capacities are
 * multiplied by the slice count when buffers are sized. CreateBuffers must run first: it fixes the
 * capacities and creates the buffers that CreateCullDescriptorSets, CreatePipelines and
 * BuildIndirectDrawBuffer then bind or fill. LodCountsBuffer, LodOffsetsBuffer, the reordered
 * buffers and IndirectDrawBuffer are shared across the prefix-sum, reorder and indirect-command
 * pipelines. Callers record each stage by binding its pipeline and pushing its constants with a
 * cascade index.
 */
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Pipelines;
using RenderCore.Shaders;
using Ellatix.ShaderCApi;
using Core;
using DORDEREN.Rendering;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Utils = DORDEREN.Rendering.Utils;

namespace DORDEREN;

/// <summary>
/// GPU objects owned by a single view (camera or sun shadow cascades) of the clutter rendering pipeline.
/// </summary>
public class ClutterViewResources(Renderer renderer, ClutterViewType viewType, string name) : IDisposable
{
    /// <summary>
    /// Set once at construction. It decides the slice count (_numViews), whether reordered buffers
    /// are doubled through LodFadeSupported, and whether the SHADOW_VIEW macro is compiled into the
    /// three compute shaders.
    /// </summary>
    public readonly ClutterViewType ViewType = viewType;
    
    /// <summary>
    /// With Pack = 1 and two 4-byte fields, each element is exactly 8 bytes. That is the stride
    /// used for SelectionBuffer and its descriptor range, so the shader-side struct must keep the
    /// same layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InstanceCullData
    {
        public uint PackedInfo;  
        public float FadeProgress;   
    }

    /// <summary>
    /// Sized to _instanceCapacity InstanceCullData entries only, not multiplied by _numViews like
    /// the other per-view buffers.
    /// </summary>
    public BufferEx SelectionBuffer;
    
    /// <summary>
    /// LodCountsBuffer, LodOffsetsBuffer and LodCountersBuffer all hold counterCount uints. Counts
    /// and counters also carry TransferDst usage, so transfer commands such as fills may target
    /// them, while offsets has storage usage only.
    /// </summary>
    public BufferEx LodCountsBuffer;
    public BufferEx LodOffsetsBuffer;        
    public BufferEx LodCountersBuffer;    
    
    /// <summary>
    /// Both reordered buffers have VertexBuffer usage as well as StorageBuffer usage, so after the
    /// reorder pass they can be bound directly as vertex input. Each holds reorderedCapacity
    /// elements.
    /// </summary>
    public BufferEx ReorderedTransformsIndicesBuffer;
    public BufferEx ReorderedLodFadeProgressBuffer;

    
    // Descriptor sets for culling
    public VkDescriptorSet[] CullDescriptorSets;
    /// <summary>
    /// Holds only the sets in CullDescriptorSets; the three compute pipelines take their sets from
    /// the global pool instead.
    /// </summary>
    private DescriptorPoolEx _cullDescriptorPool;
    
    private SimpleComputePipeline _prefixSumPipeline;   
    private SimpleComputePipeline _reorderPipeline;  
    
    //buffer to hold indirect commands
    public BufferEx IndirectDrawBuffer;
    private SimpleComputePipeline _indirectDrawCommandsPipeline;
    
    /// <summary>
    /// Zero until CreateBuffers runs. The push-constant methods and BuildIndirectDrawBuffer read
    /// these values, so they give wrong strides if called earlier.
    /// </summary>
    private int _instanceCapacity;
    private int _drawCommandCapacity;
    /// <summary>
    /// Number of slices laid end to end in each multi-view buffer: the cascade count for SunShadow
    /// and 1 otherwise.
    /// </summary>
    private int _numViews;

    private readonly Renderer _renderer = renderer;
    private readonly string _name = name + "_" + viewType;


    /// <summary>
    /// True only for the Camera view; sun-shadow views get single-sized reordered buffers.
    /// </summary>
    public bool LodFadeSupported => ViewType == ClutterViewType.Camera;
    
    /// <summary>
    /// Allocate all per-view buffers.
    /// </summary>
    public void CreateBuffers(int slotCapacity, int numClutterObjects, int numClutterPrimitives)
    {
        // Re-sets every capacity field, so calling this again replaces the buffer fields without
        // disposing the earlier buffers.
        _instanceCapacity = slotCapacity;
        _drawCommandCapacity = numClutterPrimitives;
        // Example: with 4 cascades a SunShadow view gets _numViews = 4 and a Camera view gets 1.
        // The cascade count is read once here, so later changes to it are not reflected in any
        // buffer size.
        _numViews = ViewType == ClutterViewType.SunShadow ? Program.GetCSMSystem().CascadeCount : 1; // each shadow cascade gets the same capacity
        
        // Example: 200 clutter objects and 4 cascades give 200 * 5 * 4 = 4000 uint slots, shared
        // in size by the counts, offsets and counters buffers.
        int counterCount = numClutterObjects * 5 * _numViews;
        // Example: _instanceCapacity 10000 gives 20000 entries for a Camera view (doubled, one
        // view) and 40000 for a 4-cascade SunShadow view (not doubled, times 4).
        int reorderedCapacity = (this.LodFadeSupported ? _instanceCapacity * 2 : _instanceCapacity) * _numViews;
        // One block of _drawCommandCapacity commands per view. BuildIndirectDrawBuffer replicates
        // its input into these blocks, and DrawCommandStride in the push constant carries the same
        // block length.
        int indirectCommandCapacity = _drawCommandCapacity * _numViews;
        // Every buffer here requires DeviceLocal memory and none asks for host-visible memory, so
        // CPU data reaches them through staging copies such as the one in BuildIndirectDrawBuffer.
        SelectionBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter Selection Buffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,   // shader stores only
            BufferSize = ByteSize.Of<InstanceCullData>(_instanceCapacity),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        
        LodCountsBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter LOD Counts Buffer",
            BufferUsage = VkBufferUsageFlags.TransferDst |
                          VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(counterCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });

        LodOffsetsBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter LOD Offsets Buffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,   // shader stores only
            BufferSize = ByteSize.Of<uint>(counterCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        
        LodCountersBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter LOD Counters Buffer",
            BufferUsage = VkBufferUsageFlags.TransferDst |
                          VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(counterCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        
        ReorderedTransformsIndicesBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter Reordered Transform Indices Buffer",
            BufferUsage = VkBufferUsageFlags.VertexBuffer |
                          VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(reorderedCapacity),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        
        ReorderedLodFadeProgressBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter Reordered LOD Fade Progress Buffer",
            BufferUsage = VkBufferUsageFlags.VertexBuffer |
                          VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<float>(reorderedCapacity),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        
        // IndirectBuffer usage lets draws read it, StorageBuffer usage lets the indirect-commands
        // pipeline bind it at binding 5, and TransferDst usage lets it receive the staged initial
        // commands.
        IndirectDrawBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter Indirect Draw Buffer",
            BufferUsage = VkBufferUsageFlags.IndirectBuffer |
                          VkBufferUsageFlags.StorageBuffer |
                          VkBufferUsageFlags.TransferDst,
            BufferSize = ByteSize.Of<VkDrawIndexedIndirectCommand>(indirectCommandCapacity),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
    }

    /// <summary>
    /// Records an upload of the initial draw commands into IndirectDrawBuffer for every view slice.
    /// The copy runs only when commandBuffer executes, and the staging buffer comes from
    /// stagingPool, which must keep it alive until then. commandBlock may hold at most
    /// _drawCommandCapacity commands, because Span.CopyTo throws when the destination slice is
    /// shorter.
    /// </summary>
    public void BuildIndirectDrawBuffer(ReadOnlySpan<VkDrawIndexedIndirectCommand> commandBlock, StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        // Example: 40 draw commands per view and 4 cascades give 160 commands, with view v
        // starting at command v * 40.
        int indirectCommandCapacity = _drawCommandCapacity * _numViews;
        var stagingBuffer = stagingPool.AddStagingBuffer(ByteSize.Of<VkDrawIndexedIndirectCommand>(indirectCommandCapacity));
        var mapped = stagingBuffer.Map();
        // Each slice receives the same commandBlock. If commandBlock is shorter than
        // _drawCommandCapacity, the tail of each slice is left as whatever the staging memory
        // held.
        Span<VkDrawIndexedIndirectCommand> dstInitDrawCommands = mapped.AsSpan<VkDrawIndexedIndirectCommand>();
        // Replicate across the view (cascade) axis so each cascade gets its own draw commands.
        for (int v = 0; v < _numViews; v++)
            commandBlock.CopyTo(dstInitDrawCommands.Slice(v * _drawCommandCapacity, _drawCommandCapacity));
        
        // Copy one full final draw command buffer to GPU and make it ready to draw after culling/assembling instances
        commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, IndirectDrawBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = ByteSize.Of<VkDrawIndexedIndirectCommand>(indirectCommandCapacity)
        });
        // Makes the transfer write visible to indirect command reads at the DrawIndirect stage
        // before any later draw consumes the buffer.
        commandBuffer.PipelineBarrier(
            srcStageMask: VkPipelineStageFlags.Transfer,
            dstStageMask: VkPipelineStageFlags.DrawIndirect,
            imageMemoryBarriers: [],
            bufferMemoryBarriers: [Rendering.Utils.CreateBarrier(
                IndirectDrawBuffer.VkBuffer,
                VkAccessFlags.TransferWrite,
                VkAccessFlags.IndirectCommandRead)]);
        // The staged data was written before the copy was recorded. Only the CPU mapping is
        // released here, and the GPU copy still reads the staging buffer when the command buffer
        // runs.
        mapped.Unmap();
    }

    /// <summary>
    /// Allocates one cull descriptor set per frame in flight from a dedicated pool and fills each
    /// one at once. It needs CreateBuffers to have run, because the sets reference SelectionBuffer
    /// and LodCountsBuffer.
    /// </summary>
    public void CreateCullDescriptorSets(GroundClutterRenderer clutterRenderer, ClutterCubeCellGrid grid)
    {
        DeviceEx device = _renderer.Device;

        int maxFramesInFlight = _renderer.MaxFramesInFlight;

        // Counts match the eleven writes per set: bindings 1 and 2 are uniform buffers (2 per set)
        // and the other nine are storage buffers (9 per set). With 3 frames in flight that is 6
        // uniform and 27 storage descriptors over 3 sets. Adding a binding requires raising these
        // counts.
        _cullDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = maxFramesInFlight,
            PoolSizes = [
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 2 * maxFramesInFlight },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 9 * maxFramesInFlight },
            ]
        });
        
        CullDescriptorSets = new VkDescriptorSet[maxFramesInFlight];
        
        for (int i = 0; i < maxFramesInFlight; ++i)
        {
            // Each set uses clutterRenderer.CullDescriptorSetLayout, so the binding numbers and
            // descriptor types written below must agree with that layout.
            CullDescriptorSets[i] = device.AllocateDescriptorSet(
                _cullDescriptorPool,
                clutterRenderer.CullDescriptorSetLayout);
            
            WriteCullDescriptorSet(clutterRenderer, grid, i);
        }
    }
    
    /// <summary>
    /// Points all eleven bindings of the set for frameIndex at their buffers. Only binding 2
    /// differs between frames; the grid buffers and this view's buffers are shared by every set.
    /// </summary>
    private unsafe void WriteCullDescriptorSet(GroundClutterRenderer clutterRenderer, ClutterCubeCellGrid grid, int frameIndex)
    {
        // Several ranges are counted in grid.MaxInstanceCount elements rather than taken from the
        // buffers' own sizes.
        int maxInstanceCount = grid.MaxInstanceCount;
        VkDescriptorSet descriptorSet = CullDescriptorSets[frameIndex];
        
        VkDescriptorBufferInfo ccfPositionBufferInfo = new()
        {
            Buffer = grid.OutCcfPositionsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<ClutterCubeCellGrid.ObjectData>(maxInstanceCount)
        };
        
        VkDescriptorBufferInfo ecotypeInfoBufferInfo = new()
        {
            Buffer = grid.EcotypeInfoBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<ClutterCubeCellGrid.EcotypeData>()
        };
        
        // The per-frame culling data buffer chosen by view type and frame index is what lets
        // frames in flight keep separate cull parameters without overwriting each other.
        VkDescriptorBufferInfo cullingDataBufferInfo = new()
        {
            Buffer = clutterRenderer.GetCullingDataBuffer(ViewType, frameIndex).VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<GroundClutterRenderer.ClutterCullingData>()
        };

        VkDescriptorBufferInfo LodParamsBufferInfo = new()
        {
            Buffer = grid.LodParamsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = grid.LodParamsBuffer.BufferSize,
        };

        VkDescriptorBufferInfo objectBoundingSpheresBufferInfo = new()
        {
            Buffer = grid.ObjectBoundingSpheresBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = grid.ObjectBoundingSpheresBuffer.BufferSize,
        };

        VkDescriptorBufferInfo lodFadeBufferInfo = new()
        {
            Buffer = grid.LodFadeDataBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<ClutterCubeCellGrid.LodFadeData>(maxInstanceCount),
        };
        

        VkDescriptorBufferInfo cellObjectCountsBufferInfo = new()
        {
            Buffer = grid.CellObjectCountsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<uint>(grid.NumCells),
        };
            
        VkDescriptorBufferInfo egoTransformsBufferInfo = new()
        {
            Buffer = grid.OutEgoTransformsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = grid.OutEgoTransformsBuffer.BufferSize
        };
            
        // Counted from the grid's MaxInstanceCount, while SelectionBuffer was allocated from the
        // slotCapacity passed to CreateBuffers.
        VkDescriptorBufferInfo selectionBufferInfo = new()
        {
            Buffer = SelectionBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<InstanceCullData>(maxInstanceCount)
        };
        
        VkDescriptorBufferInfo lodCountsBufferInfo = new()
        {
            Buffer = LodCountsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = LodCountsBuffer.BufferSize
        };

        VkDescriptorBufferInfo exclusionsBufferInfo = new()
        {
            Buffer = grid.ExclusionsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<uint>(8 * grid.NumCells)
        };
        
        // The writes hold pointers to the buffer-info locals above. Those locals stay valid only
        // until this method returns, which covers the UpdateDescriptorSets call that reads them.
        Span<VkWriteDescriptorSet> descriptorWrites = stackalloc VkWriteDescriptorSet[11];
        descriptorWrites[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 0,
            BufferInfo = &ccfPositionBufferInfo,
        };
        descriptorWrites[1] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 1,
            BufferInfo = &ecotypeInfoBufferInfo,
        };
        descriptorWrites[2] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 2,
            BufferInfo = &cullingDataBufferInfo,
        };
        descriptorWrites[3] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 3,
            BufferInfo = &LodParamsBufferInfo,
        };
        descriptorWrites[4] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 4,
            BufferInfo = &objectBoundingSpheresBufferInfo,
        };
        descriptorWrites[5] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 5,
            BufferInfo = &lodFadeBufferInfo,
        };
        descriptorWrites[6] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 6,
            BufferInfo = &cellObjectCountsBufferInfo,
        };
        descriptorWrites[7] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 7,
            BufferInfo = &egoTransformsBufferInfo,
        };
        descriptorWrites[8] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 8,
            BufferInfo = &selectionBufferInfo,
        };
        descriptorWrites[9] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 9,
            BufferInfo = &lodCountsBufferInfo,
        };
        descriptorWrites[10] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = descriptorSet,
            DstBinding = 10,
            BufferInfo = &exclusionsBufferInfo,
        };
        
        // A single call applies all eleven writes to the set.
        _renderer.Device.UpdateDescriptorSets(descriptorWrites);
    }

    /// <summary>
    /// Builds the three compute pipelines that run after culling. Each binds the grid's ecotype
    /// uniform at binding 0 and declares a ClutterViewPushConstant range. CreateBuffers must have
    /// run first, since the pipelines bind this view's buffers at creation time.
    /// </summary>
    public void CreatePipelines(ClutterCubeCellGrid grid, BufferEx primitiveDataBuffer, BufferEx primitiveIndirectionBuffer)
    {
        var device = _renderer.Device;
        var globalPool = Program.Instance.RenderGlobals.DescriptorPool;

        // ---- Prefix-sum pipeline ----
        _prefixSumPipeline = new SimpleComputePipeline(device);
        // For SunShadow views SHADOW_VIEW is defined with an empty value, so one shader source
        // gets compiled both with and without it. The same pattern repeats for the reorder and
        // indirect-command pipelines.
        _prefixSumPipeline.CompileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        if (this.ViewType == ClutterViewType.SunShadow)
            _prefixSumPipeline.CompileOptions.Value.AddMacroDefinition("SHADOW_VIEW"u8, ReadOnlySpan<byte>.Empty);
        // Buffer bindings and the push-constant range are declared after the shader is chosen, and
        // must match the shader's own binding numbers and push block.
        Utils.SetShaderFromMod(_prefixSumPipeline, device, "PrefixSumComp");
        _prefixSumPipeline.SetBuffer<ClutterCubeCellGrid.EcotypeData>(0, grid.EcotypeInfoBuffer, ByteSize.Zero, VkDescriptorType.UniformBuffer);
        _prefixSumPipeline.SetBuffer<byte>(1, LodCountsBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _prefixSumPipeline.SetBuffer<byte>(2, LodOffsetsBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _prefixSumPipeline.SetPushConstant<ClutterViewPushConstant>(VkShaderStageFlags.Compute, ByteSize.Zero);
        // Layout and set creation draws from the global descriptor pool, which is why Dispose
        // frees each pipeline's set back into that pool.
        _prefixSumPipeline.CreateLayoutsAndSets(globalPool);
        _prefixSumPipeline.RecreatePipeline(_renderer.RenderContext);

        // ---- Reorder pipeline ----
        _reorderPipeline = new SimpleComputePipeline(device);
        _reorderPipeline.CompileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        if (this.ViewType == ClutterViewType.SunShadow)
            _reorderPipeline.CompileOptions.Value.AddMacroDefinition("SHADOW_VIEW"u8, ReadOnlySpan<byte>.Empty);
        Utils.SetShaderFromMod(_reorderPipeline, device, "ReorderInstancesComp");
        // The reorder stage reads selections, uses LodOffsetsBuffer and LodCountersBuffer, and
        // writes both reordered buffers, which later serve as vertex input.
        _reorderPipeline.SetBuffer<ClutterCubeCellGrid.EcotypeData>(0, grid.EcotypeInfoBuffer, ByteSize.Zero, VkDescriptorType.UniformBuffer);
        _reorderPipeline.SetBuffer<byte>(1, SelectionBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _reorderPipeline.SetBuffer<byte>(2, LodOffsetsBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _reorderPipeline.SetBuffer<byte>(3, LodCountersBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _reorderPipeline.SetBuffer<byte>(4, ReorderedTransformsIndicesBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _reorderPipeline.SetBuffer<byte>(5, ReorderedLodFadeProgressBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _reorderPipeline.SetPushConstant<ClutterViewPushConstant>(VkShaderStageFlags.Compute, ByteSize.Zero);
        _reorderPipeline.CreateLayoutsAndSets(globalPool);
        _reorderPipeline.RecreatePipeline(_renderer.RenderContext);

        // ---- Indirect draw commands pipeline ----
        _indirectDrawCommandsPipeline = new SimpleComputePipeline(device);
        _indirectDrawCommandsPipeline.CompileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        if (this.ViewType == ClutterViewType.SunShadow)
            _indirectDrawCommandsPipeline.CompileOptions.Value.AddMacroDefinition("SHADOW_VIEW"u8, ReadOnlySpan<byte>.Empty);
        Utils.SetShaderFromMod(_indirectDrawCommandsPipeline, device, "BuildIndirectDrawCommandsComp");
        // Binds the externally owned primitive data and indirection buffers together with this
        // view's IndirectDrawBuffer. The caller keeps ownership of the primitive buffers, and
        // Dispose does not free them.
        _indirectDrawCommandsPipeline.SetBuffer<ClutterCubeCellGrid.EcotypeData>(0, grid.EcotypeInfoBuffer, ByteSize.Zero, VkDescriptorType.UniformBuffer);
        _indirectDrawCommandsPipeline.SetBuffer<byte>(1, LodCountsBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _indirectDrawCommandsPipeline.SetBuffer<byte>(2, LodOffsetsBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _indirectDrawCommandsPipeline.SetBuffer<byte>(3, primitiveDataBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _indirectDrawCommandsPipeline.SetBuffer<byte>(4, primitiveIndirectionBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _indirectDrawCommandsPipeline.SetBuffer<byte>(5, IndirectDrawBuffer, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        _indirectDrawCommandsPipeline.SetPushConstant<ClutterViewPushConstant>(VkShaderStageFlags.Compute, ByteSize.Zero);
        _indirectDrawCommandsPipeline.CreateLayoutsAndSets(globalPool);
        _indirectDrawCommandsPipeline.RecreatePipeline(_renderer.RenderContext);
    }

    /// <summary>
    /// Pushes against the prefix-sum pipeline's layout. As with the two methods below, it goes with
    /// the matching Bind call before a dispatch. cascadeId picks the slice, InstanceBlockCount
    /// carries _instanceCapacity and DrawCommandStride carries _drawCommandCapacity.
    /// </summary>
    public void PushPrefixSumConstant(CommandBuffer commandBuffer, int cascadeId)
    {
        commandBuffer.PushConstants(_prefixSumPipeline.PipelineLayout,
            VkShaderStageFlags.Compute,
            ByteSize.Zero,
            new ClutterViewPushConstant
            {
                CascadeId = (uint)cascadeId,
                InstanceBlockCount = (uint)_instanceCapacity,
                DrawCommandStride = (uint)_drawCommandCapacity,
            });
    }
    
    /// <summary>
    /// Pushes the same values against the reorder pipeline's layout.
    /// </summary>
    public void PushReorderConstant(CommandBuffer commandBuffer, int cascadeId)
    {
        commandBuffer.PushConstants(_reorderPipeline.PipelineLayout,
            VkShaderStageFlags.Compute,
            ByteSize.Zero,
            new ClutterViewPushConstant
            {
                CascadeId = (uint)cascadeId,
                InstanceBlockCount = (uint)_instanceCapacity,
                DrawCommandStride = (uint)_drawCommandCapacity,
            });
    }
    
    /// <summary>
    /// Pushes the same values against the indirect-commands pipeline's layout. DrawCommandStride
    /// matches the slice length used in BuildIndirectDrawBuffer.
    /// </summary>
    public void PushIndirectDrawConstant(CommandBuffer commandBuffer, int cascadeId)
    {
        commandBuffer.PushConstants(_indirectDrawCommandsPipeline.PipelineLayout,
            VkShaderStageFlags.Compute,
            ByteSize.Zero,
            new ClutterViewPushConstant
            {
                CascadeId = (uint)cascadeId,
                InstanceBlockCount = (uint)_instanceCapacity,
                DrawCommandStride = (uint)_drawCommandCapacity,
            });
    }
    
    /// <summary>
    /// Shared by all three pipelines. Sequential with Pack = 1, it is four uints, 16 bytes, and
    /// that full size is the push range declared through SetPushConstant.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ClutterViewPushConstant
    {
        public uint CascadeId;
        public uint InstanceBlockCount;
        public uint DrawCommandStride;
        /// <summary>
        /// Unused padding that brings the struct to 16 bytes; the shader-side push block has to
        /// match this size.
        /// </summary>
        private uint _pad;
    }

    /// <summary>
    /// Binds only the pipeline object and its descriptor set as handled by SimpleComputePipeline;
    /// push constants and the dispatch come separately.
    /// </summary>
    public void BindPrefixSumPipeline(CommandBuffer commandBuffer) => this._prefixSumPipeline.BindToCommandBuffer(commandBuffer);

    public void BindReorderPipeline(CommandBuffer commandBuffer) => this._reorderPipeline.BindToCommandBuffer(commandBuffer);

    public void BindIndirectDrawCommandsPipeline(CommandBuffer commandBuffer) => this._indirectDrawCommandsPipeline.BindToCommandBuffer(commandBuffer);

    /// <summary>Summed byte size of this view's GPU buffers.</summary>
    public ByteSize GetVramUsageBytes()
    {
        // Checks each buffer for null before adding it, so this can be called before CreateBuffers
        // and returns zero then. Descriptor pools and pipelines are not counted.
        var total = ByteSize.Zero;
        if (SelectionBuffer.IsNotNull()) total += SelectionBuffer.BufferSize;
        if (LodCountsBuffer.IsNotNull()) total += LodCountsBuffer.BufferSize;
        if (LodOffsetsBuffer.IsNotNull()) total += LodOffsetsBuffer.BufferSize;
        if (LodCountersBuffer.IsNotNull()) total += LodCountersBuffer.BufferSize;
        if (ReorderedTransformsIndicesBuffer.IsNotNull()) total += ReorderedTransformsIndicesBuffer.BufferSize;
        if (ReorderedLodFadeProgressBuffer.IsNotNull()) total += ReorderedLodFadeProgressBuffer.BufferSize;
        if (IndirectDrawBuffer.IsNotNull()) total += IndirectDrawBuffer.BufferSize;
        return total;
    }

    /// <summary>
    /// Assumes CreateBuffers, CreateCullDescriptorSets and CreatePipelines have all run, since
    /// every field is dereferenced without a null check. The GPU must be done with these objects
    /// before this runs.
    /// </summary>
    public void Dispose()
    {
        var globalPool = Program.Instance.RenderGlobals.DescriptorPool;

        // Each pipeline's descriptor set came from the global pool, so it is returned there before
        // the pipeline itself is disposed.
        _prefixSumPipeline.FreeDescriptorSet(globalPool);
        _prefixSumPipeline.Dispose();

        _reorderPipeline.FreeDescriptorSet(globalPool);
        _reorderPipeline.Dispose();

        _indirectDrawCommandsPipeline.FreeDescriptorSet(globalPool);
        _indirectDrawCommandsPipeline.Dispose();

        // The sets in CullDescriptorSets were allocated from this pool and are not freed one by
        // one.
        _cullDescriptorPool.Dispose();

        // The seven buffers freed here are the same ones GetVramUsageBytes sums. The primitive
        // buffers passed to CreatePipelines are not freed.
        SelectionBuffer.Dispose();
        LodCountsBuffer.Dispose();
        LodOffsetsBuffer.Dispose();
        LodCountersBuffer.Dispose();
        ReorderedTransformsIndicesBuffer.Dispose();
        ReorderedLodFadeProgressBuffer.Dispose();
        IndirectDrawBuffer.Dispose();
    }
}
