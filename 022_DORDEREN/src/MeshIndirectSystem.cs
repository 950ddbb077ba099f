/*
 * Packs many meshes into three shared device-local GPU buffers: interleaved vertex attributes of
 * type T, float3 positions and int indices. A linear partitioner over each buffer gives every
 * uploaded mesh its own byte range. AddMesh reserves those ranges, copies the data through a
 * short-lived staging pool, stores the element offsets and counts under a fresh integer handle,
 * and registers a MeshIndirectRef with the asset manager base. Bind attaches all three buffers at
 * offset zero, so indirect draw commands pick meshes purely by the stored offsets. MeshDrawContext
 * carries the camera data and the indirect command range for one draw.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using RenderCore.Systems;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;
using Ellatix.Render.Mesh;

// This is a system for rendering multiple meshes in a single call using indirect commands
// The vertexAttrib buffer and indirectDraw buffer should be bound manually because
// the indirectDrawBuffer will change throughout the draw sequence
namespace DORDEREN;

public interface IMeshBindable
{
    void Bind(in CommandBuffer cmd, int positionBindingIndex, int attribBindingIndex);
}

public class MeshIndirectSystem<T> : AssetManager<MeshIndirectRef>, IDisposable, IHandleManager<int>, IMeshBindable
    where T : unmanaged
{
    private readonly IVulkanContext _deviceCtx;
    private readonly IBufferAllocator _allocator;

    public Ellatix.VulkanApi.VkBuffer VertexAttribBuffer => _vertexBuffer.VkBuffer;
    public Ellatix.VulkanApi.VkBuffer VertexPosBuffer => _vertexPosBuffer.VkBuffer;
    public Ellatix.VulkanApi.VkBuffer IndexBuffer => _indexBuffer.VkBuffer;
    private LinearBufferPartitioner _vertexAllocator;
    private LinearBufferPartitioner _vertexPosAllocator;
    private LinearBufferPartitioner _indexAllocator;
    private BufferEx _vertexBuffer;
    private BufferEx _vertexPosBuffer;
    private BufferEx _indexBuffer;
    public readonly VkIndexType IndexType;
    
    /// <summary>
    /// Filled by AddMesh and emptied entry by entry through Free; keys come from _nextHandle.
    /// </summary>
    private Dictionary<int, MeshOffsetData> _meshData = new(); // Key is handle from this class
    /// <summary>
    /// Incremented once per upload that gets past recording the copy commands, so handles are never
    /// reused within this class.
    /// </summary>
    private int _nextHandle = 0;

    /// <summary>
    /// The asset manager base receives 1024. The three buffers are sized 10 MB for attributes, 5 MB
    /// for positions and 10 MB for indices.
    /// </summary>
    public MeshIndirectSystem(IGlobalRenderSystem rs, IBufferAllocator? allocator = null, VkIndexType indexType = VkIndexType.Uint32)
        : base(1024)
    {
        _deviceCtx = rs.DeviceContext;
        _allocator = allocator ?? rs.Globals.Allocator;
        IndexType = indexType;

        _vertexBuffer = _allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Mesh IndirectSystem Vertex Attrib Buffer",
            BufferSize = ByteSize.FromMegabytes(10),
            BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });
        
        // Partitions are taken from this buffer in sequence; nothing in this class returns space
        // to it.
        _vertexAllocator = new LinearBufferPartitioner(_vertexBuffer.AsPartition());

        _vertexPosBuffer = _allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Mesh IndirectSystem Position Buffer",
            BufferSize = ByteSize.FromMegabytes(5),
            BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });
        
        _vertexPosAllocator = new LinearBufferPartitioner(_vertexPosBuffer.AsPartition());

        _indexBuffer = _allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Mesh IndirectSystem Index Buffer",
            BufferSize = ByteSize.FromMegabytes(10),
            BufferUsage = VkBufferUsageFlags.IndexBuffer | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });
        
        _indexAllocator = new LinearBufferPartitioner(_indexBuffer.AsPartition());
    }

    public bool AddMesh(AssetName AssetName, MeshAsset mesh)
    {
        // A mesh with no int index span returns false here, before any buffer space is reserved or
        // any upload is recorded.
        var vertexAttribs = mesh.GetVertexSpan<T>(MeshAttribute.Interleaved);
        var vertexPositions = mesh.GetVertexSpan<float3>(MeshAttribute.Position);
        if (!mesh.TryGetIndexSpan<int>(out var indices)) return false;
        
        // Each size is element count times element size. For example, 100 vertices of a 32-byte T
        // reserve 3200 bytes.
        var vertexPartition = _vertexAllocator.CreatePartition(new BufferPartitionInfo.CreateInfo(ByteSize.Of<T>(vertexAttribs.Length)));
        var vertexPosPartition = _vertexPosAllocator.CreatePartition(new BufferPartitionInfo.CreateInfo(ByteSize.Of<float3>(vertexPositions.Length)));
        var indexPartition = _indexAllocator.CreatePartition(new BufferPartitionInfo.CreateInfo(ByteSize.Of<int>(indices.Length)));

        // A new pool is created for every mesh, and the finally block disposes it even if an
        // upload throws.
        var stagingPool = Core.ImGuiPlanet.CreateStagingPool(_deviceCtx, 1, VkCommandBufferLevel.Primary);
        try
        {
            var cmd = stagingPool.NextCommandBuffer();
            cmd.Begin();
            VkUtils.StageAndUploadToBuffer(
                stagingPool, 
                VertexAttribBuffer, 
                vertexPartition.BindOffset, 
                MemoryMarshal.AsBytes<T>(vertexAttribs), 
                cmd
                );
            
            VkUtils.StageAndUploadToBuffer(
                stagingPool, 
                VertexPosBuffer, 
                vertexPosPartition.BindOffset, 
                MemoryMarshal.AsBytes(vertexPositions), 
                cmd
            );
            
            VkUtils.StageAndUploadToBuffer(
                stagingPool, 
                IndexBuffer, 
                indexPartition.BindOffset, 
                MemoryMarshal.AsBytes(indices), 
                cmd
                );

            cmd.End();

            var handle = _nextHandle++;
            var data = new MeshOffsetData
            {
                VertexOffset = vertexPartition.BindOffset.ToElementCount<T>(),
                VertexCount = vertexAttribs.Length,
                IndexOffset = indexPartition.BindOffset.ToElementCount<int>(),
                IndexCount = indices.Length
            };
            
            _meshData.Add(handle, data);

            // The radius is the length of the per-axis largest absolute bound. For example, min
            // (-1,-2,0) and max (3,1,1) give (3,2,1), so the radius is √14 ≈ 3.74. This measures
            // from the mesh-space origin, not from the box center.
            var boundingRadius = (float)double3.Max(double3.Abs(mesh.PositionMaximum), double3.Abs(mesh.PositionMinimum)).Length();
            // The method's result is whatever TryAdd reports for the new reference.
            return TryAdd(new MeshIndirectRef(AssetName, data, handle, this)
            {
                BoundingRadius = boundingRadius
            });
        }
        finally
        {
            stagingPool?.Dispose();
        }
    }

    protected override MeshIndirectRef CreateAsset(AssetName id)
    {
        // Assets enter this manager only through AddMesh, so creating one by name alone always
        // throws.
        throw new NotSupportedException("Should be created via a GLTF system, not directly");
    }

    public void Dispose()
    {
        // Managed assets are disposed first, while the buffers they reference still exist.
        DisposeAll();
        _vertexBuffer.Dispose();
        _vertexPosBuffer.Dispose();
        _indexBuffer.Dispose();
    }

    public void Free(int handle)
    {
        _meshData.Remove(handle);
    }

    /// <summary>
    /// Whole buffers are bound at offset 0. Per-mesh selection happens through the offsets stored
    /// in each indirect command.
    /// </summary>
    public void Bind(in CommandBuffer cmd, int positionBindingIndex, int attribBindingIndex)
    {
        cmd.BindVertexBuffer(positionBindingIndex, VertexPosBuffer, 0);
        cmd.BindVertexBuffer(attribBindingIndex, VertexAttribBuffer, 0);
        cmd.BindIndexBuffer(IndexBuffer, 0, IndexType);
    }
}

public struct MeshDrawContext
{
    // Matrices
    public float4x4 CamView;
    public float4x4 CamViewInv;
    public float4x4 CamProj;
    public float4x4 CamProjInv;
    public float4x4 CamViewProj;
    public float4x4 CamViewProjInv;
    
    // Dynamic parameters
    public float3 CamPos;
    public float3 CamDir;
    public float GlobalTime;
    public float CamAspectRatio;
    public float CamExposure;
    
    // Draw stuff
    public VkBuffer IndirectDrawBuffer;
    /// <summary>
    /// Counted in commands, not bytes: DrawIndirect multiplies it by the 20-byte
    /// VkDrawIndexedIndirectCommand size. An offset of 4 starts reading at byte 80.
    /// </summary>
    public int IndirectDrawBufferOffset;
    public int IndirectDrawBufferCount;
    public VkBuffer InstanceBuffer;
    public ByteSize InstanceBufferOffset;
    /// <summary>
    /// When true, MeshRenderTechnique.Draw pushes CascadeIndex to the vertex stage at push-constant
    /// offset 0.
    /// </summary>
    public bool PushCascadeIndex;
    public int CascadeIndex;
    
    // Routines
    public static void DrawIndirect(CommandBuffer commandBuffer, in MeshDrawContext ctx) => commandBuffer.DrawIndexedIndirect(
        ctx.IndirectDrawBuffer, 
        ctx.IndirectDrawBufferOffset * ByteSize.Of<VkDrawIndexedIndirectCommand>(), 
        ctx.IndirectDrawBufferCount,
        ByteSize.Of<VkDrawIndexedIndirectCommand>());
}
