namespace Ellatix.VulkanApi;

// Descriptor pools, set layouts and sets, in VkStructs.cs's form.

public struct VkDescriptorPoolSize
{
    public VkDescriptorType Type;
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
