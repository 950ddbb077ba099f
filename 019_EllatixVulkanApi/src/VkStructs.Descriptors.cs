/*
 * Declares the structures for creating descriptor pools and set layouts, allocating sets and
 * writing resources into them, with the same sequential layout and SType initializers as the other
 * struct files. A set layout lists bindings, a pool sized from per-type counts hands out sets of
 * those layouts, and VkWriteDescriptorSet then points set elements at buffers, images or
 * acceleration structures.
 */
namespace Ellatix.VulkanApi;

// Descriptor pools, set layouts and sets, in VkStructs.cs's form.

public struct VkDescriptorPoolSize
{
    public VkDescriptorType Type;
    /// <summary>
    /// Counts descriptors of this type across all sets in the pool, not per set; for example,
    /// MaxSets 4 with two uniform buffers in each set needs 8 here.
    /// </summary>
    public int DescriptorCount;
}

public unsafe struct VkDescriptorPoolCreateInfo()
{
    public VkStructureType SType = VkStructureType.DescriptorPoolCreateInfo;
    public void* Next;
    public VkDescriptorPoolCreateFlags Flags;
    public int MaxSets;
    public int PoolSizeCount;
    public VkDescriptorPoolSize* PoolSizes;
}

public unsafe struct VkDescriptorSetLayoutBinding
{
    public int Binding;
    public VkDescriptorType DescriptorType;
    public int DescriptorCount;
    public VkShaderStageFlags StageFlags;
    /// <summary>
    /// Either null, or an array of DescriptorCount samplers fixed into the layout for sampler
    /// bindings.
    /// </summary>
    public VkSampler* ImmutableSamplers;
}

public unsafe struct VkDescriptorSetLayoutCreateInfo()
{
    public VkStructureType SType = VkStructureType.DescriptorSetLayoutCreateInfo;
    public void* Next;
    public VkDescriptorSetLayoutCreateFlags Flags;
    public int BindingCount;
    public VkDescriptorSetLayoutBinding* Bindings;
}

public unsafe struct VkDescriptorSetAllocateInfo()
{
    public VkStructureType SType = VkStructureType.DescriptorSetAllocateInfo;
    public void* Next;
    public VkDescriptorPool DescriptorPool;
    public int DescriptorSetCount;
    public VkDescriptorSetLayout* SetLayouts;
}

public unsafe struct VkWriteDescriptorSet()
{
    public VkStructureType SType = VkStructureType.WriteDescriptorSet;
    public void* Next;
    public VkDescriptorSet DstSet;
    public int DstBinding;
    /// <summary>
    /// Writes DescriptorCount consecutive elements starting at DstArrayElement; only the one of
    /// ImageInfo, BufferInfo or TexelBufferView that matches DescriptorType is read.
    /// </summary>
    public int DstArrayElement;
    public int DescriptorCount;
    public VkDescriptorType DescriptorType;
    public VkDescriptorImageInfo* ImageInfo;
    public VkDescriptorBufferInfo* BufferInfo;
    public VkBufferView* TexelBufferView;
}

public struct VkDescriptorBufferInfo
{
    public VkBuffer Buffer;
    public ulong Offset;
    public ulong Range;
}

public struct VkDescriptorImageInfo
{
    public VkSampler Sampler;
    public VkImageView ImageView;
    public VkImageLayout ImageLayout;
}

public unsafe struct VkDescriptorSetLayoutBindingFlagsCreateInfo()
{
    public VkStructureType SType = VkStructureType.DescriptorSetLayoutBindingFlagsCreateInfo;
    public void* Next;
    /// <summary>
    /// BindingCount is zero or equals the BindingCount of the layout create info this is chained
    /// to, with flags matched to bindings by index.
    /// </summary>
    public int BindingCount;
    public VkDescriptorBindingFlags* BindingFlags;
}

public unsafe struct VkWriteDescriptorSetAccelerationStructureKHR()
{
    public VkStructureType SType = VkStructureType.WriteDescriptorSetAccelerationStructureKHR;
    public void* Next;
    public int AccelerationStructureCount;
    /// <summary>
    /// Chained through VkWriteDescriptorSet.Next for acceleration structure descriptors, and
    /// AccelerationStructureCount must equal that write's DescriptorCount.
    /// </summary>
    public VkAccelerationStructureKHR* AccelerationStructures;
}
