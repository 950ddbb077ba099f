namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// A buffer and the memory allocation behind it.
/// </summary>
public readonly struct BufferAllocationInfo(VkBuffer VkBuffer, ByteSize Offset, ByteSize Size, VkBufferUsageFlags Usage, AllocationInfo AllocationInfo)
{
    public VkBuffer VkBuffer { get; } = VkBuffer;
    public ByteSize BufferOffset { get; } = Offset;
    public ByteSize BufferSize { get; } = Size;
    public VkBufferUsageFlags Usage { get; } = Usage;
    public AllocationInfo AllocationInfo { get; } = AllocationInfo;
}
