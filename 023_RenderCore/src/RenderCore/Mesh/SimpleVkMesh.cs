/*
 * Uploads mesh vertex channels and index data into GPU-local Vulkan buffers and exposes them for
 * binding and for descriptor writes. Every constructor except the one taking counts only goes
 * through SetVertices/SetIndices, which funnel into BuildBuffer. BuildBuffer creates the buffer
 * through CreateBuffer and records a staged upload into a caller-supplied command buffer. Vertex
 * buffers are kept per MeshAttribute in a dictionary, while MeshAttribute.Num is used as the key
 * that routes data to the single index slot instead. Dispose releases every vertex partition and
 * the index partition through VkUtils.FreePartitionOrBuffer.
 */
#region

using System;
using System.Collections.Generic;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using System.Numerics;

#endregion

namespace RenderCore.Mesh;

/// <summary>
/// Create a simple Vulkan mesh
/// Vertices and indices are created in blocking calls
/// 
/// If using a buffer partitioner, vertex data will use one partition
/// </summary>
public class SimpleVkMesh : IDisposable
{
    /// <summary>
    /// When set, CreateBuffer allocates a dedicated buffer and never consults BufferPartitioner; it
    /// is null only when the partitioner constructor is used.
    /// </summary>
    protected readonly IBufferAllocator Allocator;
    protected readonly IBufferPartitioner BufferPartitioner;
    protected readonly IVulkanContext DeviceContext;

    /// <summary>
    /// One buffer per vertex channel; index data is never stored here, so lookups for
    /// MeshAttribute.Num always miss this dictionary.
    /// </summary>
    private readonly Dictionary<MeshAttribute, BufferPartitionInfo> _vertexData = [];
    /// <summary>
    /// Null until index data is first uploaded; the bind and descriptor methods throw while it is
    /// null.
    /// </summary>
    private BufferPartitionInfo? _indexData = null;

    public int VertexCount { get; protected set; }
    public int IndexCount { get; protected set; }
    public VkIndexType IndexType { get; protected set; } = VkIndexType.Uint32;

    /// <summary>
    /// Without index data this yields a default-constructed buffer rather than throwing.
    /// </summary>
    public VkBuffer IndexBuffer => _indexData?.VkBuffer ?? new VkBuffer();


    /// <summary>
    /// Create mesh from positions and indices
    /// </summary>
    /// <param name="vk"></param>
    /// <param name="stagingPool"></param>
    /// <param name="positions"></param>
    /// <param name="indices"></param>
    /// <param name="customAllocator"></param>
    public SimpleVkMesh(IVulkanContext vk, StagingPool stagingPool,
        Span<Vector3> positions, Span<Int32> indices, IBufferAllocator customAllocator = null)
    {
        DeviceContext = vk;
        Allocator = customAllocator ?? vk.Device;

        VertexCount = positions.Length;
        IndexCount = indices.Length;


        // Both uploads are recorded into one command buffer between Begin and End.
        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin();

        SetVertices(stagingPool, MeshAttribute.Position, positions, commandBuffer);
        SetIndices(stagingPool, indices, commandBuffer);

        commandBuffer.End();
    }

    /// <summary>
    /// Create mesh with data from mesh asset
    /// </summary>
    /// <param name="mesh"></param>
    public SimpleVkMesh(IVulkanContext renderer, MeshAsset mesh,
        IBufferAllocator customAllocator = null)
    {
        // The pool holds one primary command buffer and is disposed when the constructor returns,
        // so the upload is recorded and ended within this call.
        using var stagingPool = Core.ImGuiPlanet.CreateStagingPool(renderer, 1, VkCommandBufferLevel.Primary);
        DeviceContext = renderer;
        Allocator = customAllocator ?? renderer.Device;

        ConstructFromMesh(stagingPool, mesh);
    }


    /// <summary>
    /// Create mesh with both vertices and indices
    /// </summary>
    /// <param name="mesh"></param>
    protected void ConstructFromMesh(StagingPool stagingPool, MeshAsset mesh)
    {
        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin();

        VertexCount = mesh.VertexCount;
        // IndexCount is not assigned here; SetIndices sets it from the span, and without an index
        // buffer it stays 0.
        if (mesh.IndexBuffer != null)
            SetIndices(stagingPool, mesh.IndexBuffer.AsNativeSpan(), commandBuffer);

        // Each vertex channel in the asset gets its own buffer, and each list must hold exactly
        // VertexCount elements or SetVertices throws.
        foreach (var channel in mesh.GetVertexKeys())
            SetVertices(stagingPool, channel, mesh.GetVertexList(channel).AsNativeSpan(), commandBuffer);

        commandBuffer.End();
    }


    public SimpleVkMesh(IVulkanContext vk, StagingPool stagingPool,
        MeshAsset mesh, IBufferAllocator customAllocator = null)
    {
        DeviceContext = vk;
        Allocator = customAllocator ?? vk.Device;

        ConstructFromMesh(stagingPool, mesh);
    }

    public SimpleVkMesh(IVulkanContext vk, StagingPool stagingPool,
        MeshAsset mesh, IBufferPartitioner bufferPartitioner)
    {
        DeviceContext = vk;
        // Allocator stays null here, which makes CreateBuffer take its partitioner branch.
        BufferPartitioner = bufferPartitioner;

        ConstructFromMesh(stagingPool, mesh);
    }

    public SimpleVkMesh(IVulkanContext vk, StagingPool stagingPool,
        NativeStrideSpan vertices, NativeStrideSpan indices, IBufferAllocator customAllocator = null)
    {
        DeviceContext = vk;
        Allocator = customAllocator ?? vk.Device;

        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin();

        // IndexCount comes from the span length even when the span is null and SetIndices is
        // skipped.
        VertexCount = (Int32)vertices.Length;
        IndexCount = (Int32)indices.Length;

        if (!indices.IsNull())
            SetIndices(stagingPool, indices, commandBuffer);

        // The whole interleaved stream is stored under a single channel key, so it is bound as one
        // vertex buffer.
        SetVertices(stagingPool, MeshAttribute.Interleaved, vertices, commandBuffer);

        commandBuffer.End();
    }


    /// <summary>
    /// Create a mesh that will be manually loaded by user
    ///
    /// Use SetVertices/SetIndices
    /// </summary>
    /// <param name="vk"></param>
    /// <param name="vertexCount"></param>
    /// <param name="indexCount"></param>
    /// <param name="customAllocator"></param>
    public SimpleVkMesh(IVulkanContext vk, Int32 vertexCount, Int32 indexCount, IBufferAllocator customAllocator = null)
    {
        // No buffers are created; the counts only set what SetVertices will accept and what
        // IndexCount reports until SetIndices overwrites it.
        DeviceContext = vk;
        Allocator = customAllocator ?? vk.Device;

        VertexCount = vertexCount;
        IndexCount = indexCount;
    }

    public VkBuffer GetVertexBuffer(MeshAttribute bufferAttribute)
    {
        if (_vertexData.TryGetValue(bufferAttribute, out var data))
            return data.VkBuffer;

        // A zero handle signals a missing channel; BuildBuffer relies on this to decide whether to
        // allocate.
        return new VkBuffer(IntPtr.Zero);
    }


    public VkDescriptorBufferInfo GetVertexBufferDescriptorInfo(MeshAttribute bufferAttribute)
    {
        if (_vertexData.TryGetValue(bufferAttribute, out var data))
        {
            // The range covers only this mesh's partition, so a shared backing buffer is addressed
            // through BindOffset plus PartitionSize.
            return new VkDescriptorBufferInfo
            {
                Buffer = data.VkBuffer, Offset = data.BindOffset, Range = data.PartitionSize
            };
        } 

        throw new Exception($"Vertex channel {bufferAttribute} is not present");
    }

    public VkDescriptorBufferInfo GetIndexBufferDescriptorInfo()
    {
        if (_indexData != null)
        {
            return new VkDescriptorBufferInfo
            {
                Buffer = _indexData.Value.VkBuffer,
                Offset = _indexData.Value.BindOffset,
                Range = _indexData.Value.PartitionSize
            };
        }

        throw new Exception("Index channel is not present");
    }


    public void Dispose()
    {
        // Each channel and the index data are released through the same helper, which handles both
        // partitions and whole buffers.
        foreach ((var _, var data) in _vertexData)
        {
            VkUtils.FreePartitionOrBuffer(data);
        }

        if (_indexData == null) return;
        VkUtils.FreePartitionOrBuffer(_indexData.Value);
    }



    /// <summary>
    /// Create a buffer, using either the provided allocator or partitioner
    /// </summary>
    protected BufferPartitionInfo CreateBuffer(BufferEx.CreateInfo createInfo)
    {
        // The allocator takes precedence: when both are present the partitioner is ignored, and
        // the returned partition spans the whole new buffer.
        if (Allocator != null)
        {
            var buffInfo = Allocator.AllocateBuffer("MeshBuffer", VkUtils.GetBufferCreateInfo(createInfo),
                VkUtils.GetBufferAllocInfo(createInfo));
            return new BufferPartitionInfo()
            {
                BufferInfo = buffInfo,
                PartitionSize = buffInfo.BufferSize
            };
        }

        if (BufferPartitioner != null)
        {
            // The partition only receives a size; the usage flags come from the partitioner's
            // backing buffer.
            var partInfo = BufferPartitioner.CreatePartition(new BufferPartitionInfo.CreateInfo(createInfo.BufferSize));
            // Every requested usage bit must already be present on the backing buffer. For
            // example, requesting VertexBuffer|TransferDst from a backing buffer with only
            // VertexBuffer leaves TransferDst out of the AND, so the comparison fails and this
            // throws.
            if ((partInfo.BufferInfo.Usage & createInfo.BufferUsage) != createInfo.BufferUsage)
            {
                throw new Exception($"Backing buffer does not match requested usage");
            }

            return partInfo;
        }

        throw new Exception($"No allocator or partitioner available");
    }

    /// <summary>
    /// Create a buffer, using either the provided allocator-or-partitioner
    ///
    /// The allocate flags are not used
    /// </summary>
    protected BufferPartitionInfo CreateBuffer(BufferEx.CreateInfo createInfo, VkMemoryAllocateFlags allocateFlags)
    {
        // Behaves exactly like the other overload; allocateFlags is not read.
        if (Allocator != null)
        {
            var buffInfo = Allocator.AllocateBuffer("MeshBuffer", VkUtils.GetBufferCreateInfo(createInfo),
                VkUtils.GetBufferAllocInfo(createInfo));
            return new BufferPartitionInfo()
            {
                BufferInfo = buffInfo,
                PartitionSize = buffInfo.BufferSize
            };
        }

        if (BufferPartitioner != null)
        {
            var partInfo = BufferPartitioner.CreatePartition(new BufferPartitionInfo.CreateInfo(createInfo.BufferSize));
            if ((partInfo.BufferInfo.Usage & createInfo.BufferUsage) != createInfo.BufferUsage)
            {
                throw new Exception($"Backing buffer does not match requested usage");
            }

            return partInfo;
        }

        throw new Exception($"No allocator or partitioner available");
    }


    private void BuildBuffer<T>(StagingPool stagingPool, CommandBuffer commandBuffer,
        MeshAttribute bufferAttribute, VkBufferUsageFlags usage, Span<T> data) where T : unmanaged
    {
        // Empty data is rejected, which also means a mesh with VertexCount 0 cannot fill or set
        // any channel.
        if (data.Length <= 0) throw new Exception($"{bufferAttribute}: StaticMesh trying to create buffer with size <= 0");

        // For MeshAttribute.Num this check always reports a null buffer, so each index upload
        // allocates a fresh buffer; for a vertex channel an existing buffer is reused.
        if (GetVertexBuffer(bufferAttribute).IsNull())
        {
            // Need to create
            var partition = CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "UnnamedMesh",
                BufferSize = ByteSize.Of<T>(data),
                BufferUsage = usage | VkBufferUsageFlags.TransferDst,

                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSharingMode = VkSharingMode.Exclusive
            });

            // Num marks index data, so the new partition replaces _indexData after the previous
            // index buffer is freed.
            if (bufferAttribute != MeshAttribute.Num)
                _vertexData.Add(bufferAttribute, partition);
            else
            {
                if (_indexData != null) VkUtils.FreePartitionOrBuffer(_indexData.Value);
                _indexData = partition;
            }
        }

        // Index uploads miss the dictionary and fall back to _indexData.
        if (!_vertexData.TryGetValue(bufferAttribute, out var partitionInfo))
        {
            if (bufferAttribute != MeshAttribute.Num || _indexData is null) return;
            partitionInfo = _indexData.Value;
        }

        // The copy is written at the partition's bind offset, so uploads into a shared backing
        // buffer land inside this mesh's slice.
        VkUtils.StageAndUploadToBuffer<T>(stagingPool, partitionInfo.VkBuffer, partitionInfo.BindOffset,
            data, commandBuffer);
    }

    /// <summary>
    /// Set vertex data into specified channel
    /// Data should be packed
    /// </summary>
    /// <param name="attribute"></param>
    /// <param name="vertices"></param>
    /// <param name="commandBuffer"></param>
    /// <param name="extraFlags"></param>
    /// <typeparam name="T"></typeparam>
    public void SetVertices<T>(StagingPool stagingPool, MeshAttribute attribute, Span<T> vertices,
        CommandBuffer sharedCommandBuffer = default,
        VkBufferUsageFlags extraFlags = default,
        VkMemoryAllocateFlagsInfo allocateFlags = default) where T : unmanaged
    {
        // The length must equal VertexCount exactly; both shorter and longer spans throw.
        if (vertices.Length != VertexCount)
            throw new ArgumentOutOfRangeException(nameof(vertices),
                "Must provide at least " + VertexCount + " vertices");

        BuildBuffer(stagingPool, sharedCommandBuffer, attribute, VkBufferUsageFlags.VertexBuffer | extraFlags, vertices);
    }

    /// <summary>
    /// Fill vertices into specified channel with given value
    /// 
    /// Expensive operation as we create array of length <c>vertexCount</c> 
    /// </summary>
    /// <param name="stagingPool"></param>
    /// <param name="attribute"></param>
    /// <param name="value"></param>
    /// <param name="sharedCommandBuffer"></param>
    public void FillVertices<T>(StagingPool stagingPool, MeshAttribute attribute, T value,
        CommandBuffer sharedCommandBuffer = default) where T : unmanaged
    {
        // VertexCount elements of T are allocated on the heap, so a large mesh or a wide T
        // costs a large temporary array.
        Span<T> vertices = new T[VertexCount];
        // The filled array has exactly VertexCount elements, so it needs no count check before
        // upload.
        vertices.Fill(value);

        BuildBuffer(stagingPool, sharedCommandBuffer, attribute, VkBufferUsageFlags.VertexBuffer, vertices);
    }

    /// <summary>
    /// Set vertex data into specified channel
    /// Can contain non-packed data, eg, interleaved <c>position + normal</c>
    /// </summary>
    /// <param name="attribute"></param>
    /// <param name="vertexBuffer"></param>
    /// <param name="commandBuffer"></param>
    public unsafe void SetVertices(StagingPool stagingPool, MeshAttribute attribute,
        NativeStrideSpan vertexBuffer, CommandBuffer sharedCommandBuffer = default)
    {
        // Length counts vertices, not bytes; the byte span is Stride times Length. For example,
        // 100 vertices with a 24-byte stride give a 2400-byte upload.
        if ((Int32)vertexBuffer.Length != VertexCount)
            throw new ArgumentOutOfRangeException(nameof(vertexBuffer),
                "Must provide at least " + VertexCount + " vertices");

        var data = new Span<byte>((void*)vertexBuffer.Ptr, (Int32)(vertexBuffer.Stride * vertexBuffer.Length));
        BuildBuffer(stagingPool, sharedCommandBuffer, attribute, VkBufferUsageFlags.VertexBuffer, data);
    }

    /// <summary>
    /// Set vertex data into specified channel
    /// </summary>
    /// <param name="attribute"></param>
    /// <param name="vertexData"></param>
    public void SetVertices(StagingPool stagingPool, MeshAttribute attribute, Span<byte> vertexData,
        CommandBuffer sharedCommandBuffer = default)
    {
        // No vertex-count check is done here, so the byte length of vertexData alone decides the
        // buffer size.
        BuildBuffer(stagingPool, sharedCommandBuffer, attribute, VkBufferUsageFlags.VertexBuffer, vertexData);
    }

    /// <summary>
    /// Set index data
    /// </summary>
    /// <param name="indices"></param>
    /// <param name="allocateFlags"></param>
    /// <param name="commandBuffer"></param>
    /// <param name="extraFlags"></param>
    public unsafe void SetIndices(StagingPool stagingPool, NativeStrideSpan buffer, CommandBuffer sharedCommandBuffer = default,
        VkBufferUsageFlags extraFlags = default, VkMemoryAllocateFlagsInfo allocateFlags = default)
    {
        // IndexCount is updated before the stride is checked, so it already holds the new length
        // if the check throws.
        IndexCount = (Int32)buffer.Length;

        // The element stride picks the Vulkan index type: 4 bytes maps to Uint32 and 2 bytes to
        // Uint16, and any other stride is rejected.
        if ((ulong)buffer.Stride == 4)
            IndexType = VkIndexType.Uint32;
        else if ((ulong)buffer.Stride == 2)
            IndexType = VkIndexType.Uint16;
        else
            throw new Exception("Index buffer must be 16 or 32 bit");

        // For example, 300 indices with stride 2 give a 600-byte span passed to BuildBuffer.
        var data = new Span<byte>((void*)buffer.Ptr, (Int32)(buffer.Stride * buffer.Length));
        BuildBuffer(stagingPool, sharedCommandBuffer, MeshAttribute.Num, VkBufferUsageFlags.IndexBuffer | extraFlags, 
            data);
    }
    /// <summary>
    /// Set index data
    /// </summary>
    /// <param name="indices"></param>
    /// <param name="allocateFlags"></param>
    /// <param name="commandBuffer"></param>
    /// <param name="extraFlags"></param>
    public void SetIndices(StagingPool stagingPool, Span<Int32> indices,
        CommandBuffer sharedCommandBuffer = default,
        VkBufferUsageFlags extraFlags = default)
    {
        // Int32 elements are uploaded unchanged and read as Uint32 by the index type.
        IndexCount = indices.Length;
        IndexType = VkIndexType.Uint32;

        BuildBuffer(stagingPool, sharedCommandBuffer, MeshAttribute.Num, VkBufferUsageFlags.IndexBuffer | extraFlags,
            indices);
    }

    public void BindVertexStream(CommandBuffer commandBuffer, MeshAttribute vertexChannel, Int32 binding)
    {
        if (_vertexData.TryGetValue(vertexChannel, out var data))
        {
            // The channel's own bind offset is passed so that a partition inside a shared buffer
            // is read from its start.
            commandBuffer.BindVertexBuffers(binding, [data.VkBuffer], [data.BindOffset]);
        }
        else
        {
            throw new Exception($"Vertex channel {vertexChannel} is not present");
        }
    }

    public void BindIndices(CommandBuffer commandBuffer)
    {
        if (_indexData != null)
        {
            // IndexType must match the data last uploaded, which SetIndices keeps in step with
            // each upload.
            commandBuffer.BindIndexBuffer(_indexData.Value.VkBuffer, _indexData.Value.BindOffset,
                IndexType);
        }
        else
        {
            throw new Exception($"Index channel is not present");
        }
    }
}
