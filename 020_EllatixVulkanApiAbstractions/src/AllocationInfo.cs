namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// One block of device memory as an allocator handed it out: who owns it, where it lies, and the
/// allocator's own handle for it.
/// </summary>
public struct AllocationInfo
{
    public IAllocator Allocator;
    public VkDeviceMemory Memory;
    public int MemoryTypeIndex;
    public ByteSize AllocOffset;
    public ByteSize AllocSize;
    public nint AllocHandle;

    /// <summary>
    /// What an allocation asks of its memory.
    /// </summary>
    public struct CreateInfo
    {
        public MemoryPreference Preference;
        public VkMemoryPropertyFlags RequiredProperties;
        public VkMemoryPropertyFlags PreferredProperties;
        public float Priority;
        public Ptr Next;
    }
}
