/*
 * Wraps a Vulkan buffer with the allocator that owns it and the allocation record that allocator
 * returned. It is built either from a CreateInfo, which the internal constructor hands to
 * IBufferAllocator.AllocateBuffer, or from an existing BufferAllocationInfo, whose allocator is
 * recovered by a cast. Dispose returns the allocation to that same allocator. The struct also
 * exposes the buffer as a whole-buffer partition and as a mappable range.
 */
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;
using Vortice.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

public readonly struct BufferEx : IDisposable, INullable, IMappable, IBindBuffer
{
    public readonly IBufferAllocator Allocator;
    public readonly BufferAllocationInfo BufferAllocationInfo;

    public ByteSize BufferSize => BufferAllocationInfo.BufferSize;
    public ByteSize BindOffset => BufferAllocationInfo.BufferOffset;
    public VkBufferUsageFlags Usage => BufferAllocationInfo.Usage;

    /// <summary>
    /// Constructing the struct performs the allocation; the name and both create structs come from
    /// createInfo's flat fields.
    /// </summary>
    internal BufferEx(IBufferAllocator allocator, CreateInfo createInfo)
    {
        Allocator = allocator;
        BufferAllocationInfo = allocator.AllocateBuffer(createInfo.Name, createInfo.BufferCreateInfo,
            createInfo.AllocationInfo);
    }

    public BufferEx(BufferAllocationInfo allocationInfo)
    {
        BufferAllocationInfo = allocationInfo;
        // The cast throws InvalidCastException if the allocation's allocator does not implement
        // IBufferAllocator.
        Allocator = (IBufferAllocator)allocationInfo.AllocationInfo.Allocator;
    }

    /// <summary>
    /// As this is a struct, every copy holds the same BufferAllocationInfo, and Dispose on any copy
    /// passes it to FreeAllocation.
    /// </summary>
    public void Dispose() => Allocator.FreeAllocation(BufferAllocationInfo);

    public VkBuffer VkBuffer => BufferAllocationInfo.VkBuffer;
    public VkDeviceMemory VkDeviceMemory => BufferAllocationInfo.AllocationInfo.Memory;

    public BufferPartitionInfo AsPartition()
    {
        // A default-constructed BufferEx has a null VkBuffer and ends up here.
        if (IsNull())
        {
            throw new NullReferenceException(nameof(VkBuffer));
        }
        
        return BufferPartitionInfo.FullPartition(BufferAllocationInfo);
    }

    /// <summary>
    /// The conversion goes through AsPartition, so converting a null buffer throws too.
    /// </summary>
    public static implicit operator BufferPartitionInfo(BufferEx buffer) => buffer.AsPartition();
    
    public bool IsNull() => VkBuffer.IsNull();
    AllocationInfo IMappable.AllocationInfo => BufferAllocationInfo.AllocationInfo;
    ByteSize IMappable.MapSize => BufferSize;
    /// <summary>
    /// Mapping covers BufferSize bytes from offset zero, regardless of BindOffset.
    /// </summary>
    ByteSize IMappable.MapOffset  => ByteSize.Zero;
    
    /// <summary>
    /// Flattened form of VkBufferCreateInfo and AllocationInfo.CreateInfo, so callers can set
    /// fields directly. The two composite properties rebuild or split those structs on each access.
    /// </summary>
    public ref struct CreateInfo
    {
        public required string Name;
        public VkBufferCreateFlags BufferFlags;
        public ByteSize BufferSize;
        public VkBufferUsageFlags BufferUsage;
        public VkSharingMode BufferSharingMode;
        public int BufferQueueFamilyIndexCount;
        /// <summary>
        /// Copied as a raw pointer into VkBufferCreateInfo, so the indices must stay valid until
        /// the allocator has consumed them.
        /// </summary>
        public unsafe int* BufferQueueFamilyIndices;
        public Ptr BufferNext { get; set; }

        public MemoryPreference AllocPreference;
        public VkMemoryPropertyFlags AllocRequiredProperties;
        public VkMemoryPropertyFlags AllocPreferredProperties;
        public float AllocPriority;
        public Ptr AllocNext { get; set; }

        public unsafe VkBufferCreateInfo BufferCreateInfo
        {
            get =>  new VkBufferCreateInfo
            {
                Flags = BufferFlags,
                Size = BufferSize,
                Usage = BufferUsage,
                SharingMode = BufferSharingMode,
                QueueFamilyIndexCount = BufferQueueFamilyIndexCount,
                QueueFamilyIndices = BufferQueueFamilyIndices,
                Next = (void*)BufferNext
            };

            set
            {
                BufferFlags = value.Flags;
                BufferSize = value.Size;
                BufferUsage = value.Usage;
                BufferSharingMode = value.SharingMode;
                BufferQueueFamilyIndexCount = value.QueueFamilyIndexCount;
                BufferQueueFamilyIndices = value.QueueFamilyIndices;
                // void* goes through nint to reach Ptr, and the getter reverses this.
                BufferNext = (Ptr)(nint)value.Next;
            }
        }
        

        public AllocationInfo.CreateInfo AllocationInfo
        {
            get => new AllocationInfo.CreateInfo
            {
                Preference = AllocPreference,
                RequiredProperties = AllocRequiredProperties,
                PreferredProperties = AllocPreferredProperties,
                Priority = AllocPriority,
                Next = AllocNext
            };

            set
            {
                AllocPreference = value.Preference;
                AllocRequiredProperties = value.RequiredProperties;
                AllocPreferredProperties = value.PreferredProperties;
                AllocPriority = value.Priority;
                AllocNext = value.Next;
            }
        }
    }
}
