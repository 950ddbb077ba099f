namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// A range of a buffer: the whole buffer, or a part a partitioner carved out of it. The offset is
/// relative to the buffer, so binds add it to the buffer's own bind offset.
/// </summary>
public struct BufferPartitionInfo : IBindBuffer
{
    public IBufferPartitioner? Partitioner;
    public BufferAllocationInfo BufferInfo;
    public ByteSize PartitionOffset;
    public ByteSize PartitionSize;

    public BufferPartitionInfo(IBufferPartitioner? partitioner, BufferAllocationInfo bufferInfo, ByteSize partitionOffset, ByteSize partitionSize)
    {
        Partitioner = partitioner;
        BufferInfo = bufferInfo;
        PartitionOffset = partitionOffset;
        PartitionSize = partitionSize;
    }

    /// <summary>
    /// The partition covering the whole buffer, owned by no partitioner.
    /// </summary>
    public static BufferPartitionInfo FullPartition(BufferAllocationInfo bufferInfo) => new(null, bufferInfo, ByteSize.Zero, bufferInfo.BufferSize);

    public readonly VkBuffer VkBuffer => BufferInfo.VkBuffer;

    public readonly ByteSize BindOffset => BufferInfo.BufferOffset + PartitionOffset;

    /// <summary>
    /// What a partitioner is asked for.
    /// </summary>
    public readonly record struct CreateInfo(ByteSize Size);
}
