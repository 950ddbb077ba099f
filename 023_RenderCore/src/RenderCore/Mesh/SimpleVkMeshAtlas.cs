/*
 * Packs a list of mesh assets into shared device-local Vulkan buffers: one vertex buffer per
 * vertex attribute and one index buffer, with each asset becoming a submesh at its own vertex and
 * index range. The constructor first walks the assets to compute offsets, bounding radii, totals
 * and attribute strides. It then allocates the buffers and records staging copies for every asset.
 * Submesh lookups, buffer handles and the VRAM total read the state filled in there, and Dispose
 * frees the allocated buffers.
 */
using System.Runtime.CompilerServices;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Logging.Extensions;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;

namespace RenderCore.Mesh;

/// <remarks>Has no texture atlas, see <see cref="MeshTextureAtlas"/></remarks>
public class SimpleVkMeshAtlas : IDisposable
{
    /// <summary>
    /// Ranges are counted in elements, not bytes; the upload code multiplies them by the attribute
    /// or index stride to get byte offsets.
    /// </summary>
    public struct SubMeshInfo
    {
        public int VertexOffset, VertexCount;
        public int IndexOffset, IndexCount;
        /// <summary>
        /// Radius of a sphere around the mesh-space origin, derived from the position bounds in the
        /// constructor.
        /// </summary>
        public double BoundingSphereRadius;
    }

    public int SubMeshCount => _subMeshInfos.Count;
    public VkBuffer IndexBuffer => _indexData.VkBuffer;
    public readonly int IndexCount;

    private readonly IBufferAllocator _allocator;
    private readonly List<SubMeshInfo> _subMeshInfos = new();
    /// <summary>
    /// Attribute -> Buffer
    /// </summary>
    private readonly Dictionary<MeshAttribute, BufferPartitionInfo> _vertexData = new();
    /// <summary>
    /// Index buffer allocation, selected in BuildBuffer and StageAndUploadToBuffer by passing
    /// MeshAttribute.Num as the attribute.
    /// </summary>
    private BufferPartitionInfo _indexData;

    private readonly Dictionary<MeshAttribute, ByteSize> _vertexDataSizes = new();

    /// <summary>
    /// Set once in the constructor and used for every index byte offset and size, whatever width
    /// the source assets use.
    /// </summary>
    public readonly ByteSize IndexBufferStride;
    public readonly VkIndexType IndexBufferType;

    /// <summary>
    /// Only the upper bound is checked here and in the getters below; a negative index reaches the
    /// List indexer, which throws ArgumentOutOfRangeException.
    /// </summary>
    public int GetIndexCount(int subMeshIndex)
    {
        if (subMeshIndex >= SubMeshCount) throw new IndexOutOfRangeException("Submesh index exceeds submesh count");
        return _subMeshInfos[subMeshIndex].IndexCount;
    } 
        
    public int GetIndexOffset(int subMeshIndex)
    {
        if (subMeshIndex >= SubMeshCount) throw new IndexOutOfRangeException("Submesh index exceeds submesh count");
        return _subMeshInfos[subMeshIndex].IndexOffset;
    } 
        
    public int GetVertexCount(int subMeshIndex)
    {
        if (subMeshIndex >= SubMeshCount) throw new IndexOutOfRangeException("Submesh index exceeds submesh count");
        return _subMeshInfos[subMeshIndex].VertexCount;
    } 
        
    public int GetVertexOffset(int subMeshIndex)
    {
        if (subMeshIndex >= SubMeshCount) throw new IndexOutOfRangeException("Submesh index exceeds submesh count");
        return _subMeshInfos[subMeshIndex].VertexOffset;
    } 
        
    public double GetBoundingSphereRadius(int subMeshIndex)
    {
        if (subMeshIndex >= SubMeshCount) throw new IndexOutOfRangeException("Submesh index exceeds submesh count");
        return _subMeshInfos[subMeshIndex].BoundingSphereRadius;
    }
        
        
    /// <summary>
    /// All buffers are allocated and all copies recorded during construction; the command buffers
    /// come from stagingPool and are not submitted in this class.
    /// </summary>
    public SimpleVkMeshAtlas(IVulkanContext renderer, StagingPool stagingPool, List<MeshAsset> meshAssets, IBufferAllocator? customAllocator = null)
    {
        int currentIndexCount = 0, currentVertexCount = 0, maxSubMeshIndexCount = 0;
        // Without a custom allocator the renderer's device allocates the buffers.
        _allocator = customAllocator ?? renderer.Device;
            
        //Create submesh info, merge all the mesh format descriptions into one, count total indexes/vertices
        for (int index = 0; index < meshAssets.Count; index++)
        {
            MeshAsset meshAsset = meshAssets[index];
            var max = meshAssets[index].PositionMaximum;
            var min = meshAssets[index].PositionMinimum;
            // Example: min (-2, 0, -1) and max (1, 3, 1) give per-axis magnitudes (2, 3, 1), so
            // the radius is sqrt(14), about 3.74.
            var radius = double3.Max(double3.Abs(min), double3.Abs(max)).Length();
            // Each submesh starts where the previous one ended: assets with 3 and 4 vertices get
            // vertex offsets 0 and 3, and index offsets follow the same running sum.
            _subMeshInfos.Add(new SubMeshInfo
            {
                VertexOffset = index == 0 ? 0 : _subMeshInfos[index-1].VertexOffset + _subMeshInfos[index-1].VertexCount,
                VertexCount = meshAsset.VertexCount,
                IndexOffset = index == 0 ? 0 : _subMeshInfos[index-1].IndexOffset + _subMeshInfos[index-1].IndexCount,
                IndexCount = meshAsset.IndexCount,
                BoundingSphereRadius = radius
            });

            currentVertexCount += meshAsset.VertexCount;
            maxSubMeshIndexCount = int.Max(maxSubMeshIndexCount, meshAsset.VertexCount);
            currentIndexCount += meshAsset.IndexCount;
                
            foreach (MeshAttribute vertexKey in meshAsset.GetVertexKeys())
            {
                // TryAdd keeps the stride of the first asset that has an attribute; later assets
                // with that attribute add nothing.
                _vertexDataSizes.TryAdd(vertexKey, meshAsset.GetVertexList(vertexKey).Stride);
            }
        }

        //For now just follow whatever the highest vertex count is for all submeshes
        IndexBufferStride = maxSubMeshIndexCount <= 65535 ? ByteSize.Of<ushort>() : ByteSize.Of<uint>();
        // The largest per-asset vertex count decides the width: 70000 exceeds 65535, so indices
        // are stored as uint and bound as Uint32.
        IndexBufferType = maxSubMeshIndexCount <= 65535 ? VkIndexType.Uint16 : VkIndexType.Uint32;
            
        IndexCount = currentIndexCount;

        // Every attribute buffer is sized for the total vertex count, so each submesh has a
        // reserved range in every attribute buffer.
        CreateVertexBuffers(_vertexDataSizes, currentVertexCount);
        CreateIndexBuffer(currentIndexCount);
            
        //Fill vertex buffers with synced data
        for (int i = 0; i < meshAssets.Count; i++)
        {
            MeshAsset asset = meshAssets[i];
            foreach (MeshAttribute vertexKey in asset.GetVertexKeys())
            {
                StageAndUploadToBuffer(stagingPool, asset, vertexKey, _subMeshInfos[i]);
                // The index upload sits inside the attribute loop, so it runs once per attribute
                // key and writes the same index range each time.
                StageAndUploadToBuffer(stagingPool, asset, MeshAttribute.Num, _subMeshInfos[i]);
            }
        }
    }

    private void CreateVertexBuffers(Dictionary<MeshAttribute, ByteSize> attributes, int bufferLength)
    {
        foreach (var (attr, byteWidth) in attributes)
        {
            BuildBuffer(byteWidth, bufferLength, attr, VkBufferUsageFlags.VertexBuffer);
        }             
    }
    
    private void CreateIndexBuffer(int indexCount)
    {
        ByteSize indexSize = IndexBufferStride;
        BuildBuffer(indexSize, indexCount, MeshAttribute.Num, VkBufferUsageFlags.IndexBuffer);
    }

    private void BuildBuffer(ByteSize bufferStride, int bufferLength, MeshAttribute attribute, VkBufferUsageFlags usageFlags)
    {
        // The buffer size is stride times length, so a zero stride is rejected before allocation.
        if (bufferStride == 0)
        {
            throw new Exception("Cannot build a vertex buffer with zero stride");
        }
            
        // TransferDst is added because data arrives by copy from staging buffers.
        BufferPartitionInfo res = CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "UnnamedMesh",
            BufferSize = bufferStride * bufferLength,
            BufferUsage = usageFlags | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
            BufferSharingMode = VkSharingMode.Exclusive
        });

        // Attributes come from dictionary keys, so each is built once; a repeat would throw in
        // Dictionary.Add.
        if (attribute != MeshAttribute.Num)
            _vertexData.Add(attribute, res);
        else
            _indexData = res;
    }

    /// <summary>
    /// Throws when no allocator is set; PartitionSize records the allocated size that
    /// GetVramUsageBytes sums.
    /// </summary>
    private BufferPartitionInfo CreateBuffer(BufferEx.CreateInfo createInfo)
    {
        if (_allocator is not null)
        {
            BufferAllocationInfo allocInfo = _allocator.AllocateBuffer("MeshAtlasBuffer",
                VkUtils.GetBufferCreateInfo(createInfo),
                VkUtils.GetBufferAllocInfo(createInfo));
            return new BufferPartitionInfo { BufferInfo = allocInfo, PartitionSize = allocInfo.BufferSize };
        }
        else
        {
            throw new Exception("No allocator or partitioner available");
        }
    }
    
    /// <summary>
    /// Records the copy of one asset's attribute data, or its index data when meshAttribute is
    /// MeshAttribute.Num, into that submesh's range. Without a command buffer it takes the next one
    /// from the pool and begins it as one-time-submit, and it ends the buffer before returning, so
    /// each call needs its own.
    /// </summary>
    private void StageAndUploadToBuffer(StagingPool stagingPool, MeshAsset asset, MeshAttribute meshAttribute, SubMeshInfo subMeshInfo, CommandBuffer commandBuffer = default)
    {
        if (commandBuffer.IsNull())
        {
            commandBuffer = stagingPool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        }
        
        //Create a staging buffer
        //Fill it with data
        //Copy the data to its place in vertex memory (commands buffer)
        //Add a memory barrier (command buffer)
        if (meshAttribute != MeshAttribute.Num)
        {
            NativeStrideList data = asset.GetVertexList(meshAttribute);
            //Get the vertex buffer corresponding to this attribute
            BufferPartitionInfo vertexBuffer = _vertexData[meshAttribute];
            
            // The staging buffer holds only this asset's data, so the copy reads from offset zero
            // and writes at the submesh's byte offset: vertex offset 3 with a 12-byte stride lands
            // at byte 36.
            ByteSize size = data.Stride * data.Count;
            BufferEx staging = stagingPool.AddStagingBuffer(size);

            using (MappedMemory map = staging.Map())
            {
                data.AsSpan().CopyTo(map.AsSpan());
            }
            
            commandBuffer.CopyBuffer(staging.VkBuffer, vertexBuffer.VkBuffer, new VkBufferCopy
            {
                SrcOffset = ByteSize.Of(0),
                DstOffset = subMeshInfo.VertexOffset * data.Stride,
                Size = subMeshInfo.VertexCount * data.Stride
            });
            // The barrier covers just the written byte range and makes the transfer write visible
            // to later transfers and to vertex attribute reads.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.Transfer | VkPipelineStageFlags.VertexInput, bufferMemoryBarriers:[new VkBufferMemoryBarrier
            {
                Buffer = vertexBuffer.VkBuffer,
                Size = subMeshInfo.VertexCount * data.Stride,
                Offset = subMeshInfo.VertexOffset * data.Stride,
                SrcAccessMask = VkAccessFlags.TransferWrite,
                DstAccessMask = VkAccessFlags.TransferWrite | VkAccessFlags.VertexAttributeRead
            }]);
        }
        //Index buffer
        else
        {
            NativeStrideList data = asset.IndexBuffer;
            BufferPartitionInfo indexBuffer = _indexData;
            
            // Staging is sized with the atlas index stride, not the asset's, because indices may
            // be converted while copying.
            ByteSize size = IndexBufferStride * data.Count;
            BufferEx staging = stagingPool.AddStagingBuffer(size);

            //Handle conversion
            if (asset.IndexBuffer.Stride != IndexBufferStride)
            {
                // A 16-bit atlas reads the asset's indices as uint and narrows each to ushort,
                // while a 32-bit atlas reads them as ushort and widens each to uint; the element
                // count stays the same.
                if (IndexBufferStride == ByteSize.Of<ushort>())
                {
                    using var map = staging.Map();
                    var length = data.Count;
                    var dest = map.AsSpan<ushort>();
                    var source = data.AsSpan<uint>();

                    for (int i = 0; i < length; i++)
                        dest[i] = (ushort)source[i];
                }
                else
                {
                    using var map = staging.Map();
                    var length = data.Count;
                    var dest = map.AsSpan<uint>();
                    var source = data.AsSpan<ushort>();

                    for (int i = 0; i < length; i++)
                        dest[i] = source[i];
                }
            }
            else
            {
                using (MappedMemory map = staging.Map())
                {
                    data.AsSpan().CopyTo(map.AsSpan());
                }
            }
            
            commandBuffer.CopyBuffer(staging.VkBuffer, indexBuffer.VkBuffer, new VkBufferCopy
            {
                SrcOffset = ByteSize.Of(0),
                DstOffset = subMeshInfo.IndexOffset * IndexBufferStride,
                Size = subMeshInfo.IndexCount * IndexBufferStride
            });
            // Same pattern as the vertex barrier, with IndexRead as the destination access for
            // index fetch.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.Transfer | VkPipelineStageFlags.VertexInput, bufferMemoryBarriers:[new VkBufferMemoryBarrier
            {
                Buffer = indexBuffer.VkBuffer,
                Size = subMeshInfo.IndexCount * IndexBufferStride,
                Offset = subMeshInfo.IndexOffset * IndexBufferStride,
                SrcAccessMask = VkAccessFlags.TransferWrite,
                DstAccessMask = VkAccessFlags.TransferWrite | VkAccessFlags.IndexRead
            }]);
        } 
        commandBuffer.End();
    }

    /// <summary>
    /// A missing attribute logs a warning and returns a default VkBuffer instead of throwing.
    /// </summary>
    public VkBuffer GetVertexBuffer(MeshAttribute bufferAttribute)
    {
        if (!_vertexData.TryGetValue(bufferAttribute, out BufferPartitionInfo vertexPartition))
        {
            Log.Warning("Vertex buffer attribute does not exist: " + bufferAttribute);
            return new VkBuffer();
        }
            

        return vertexPartition.VkBuffer;
    } 

    /// <summary>
    /// Sums the allocated sizes of every vertex buffer plus the index buffer, as recorded by
    /// CreateBuffer.
    /// </summary>
    public ByteSize GetVramUsageBytes()
    {
        ByteSize byteSize = ByteSize.Zero;
        foreach (var kv in _vertexData)
        {
            byteSize += kv.Value.PartitionSize;
        }
        byteSize += _indexData.PartitionSize;
        return byteSize;
    }
        
    /// <summary>
    /// Frees every attribute buffer and then the index buffer; staging buffers came from the pool
    /// and are not freed here.
    /// </summary>
    public void Dispose()
    {
        foreach (var (_, partitionData) in _vertexData)
        {
            VkUtils.FreePartitionOrBuffer(partitionData);
        }     
        VkUtils.FreePartitionOrBuffer(_indexData);
    }
}
