namespace Ellatix.VulkanApi;

// Command pools and buffers, copies, submission and synchronization, in VkStructs.cs's form.

public unsafe struct VkCommandPoolCreateInfo()
{
    public VkStructureType SType = VkStructureType.CommandPoolCreateInfo;
    public void* Next;
    public VkCommandPoolCreateFlags Flags;
    public uint QueueFamilyIndex;
}

public unsafe struct VkCommandBufferAllocateInfo()
{
    public VkStructureType SType = VkStructureType.CommandBufferAllocateInfo;
    public void* Next;
    public VkCommandPool CommandPool;
    public VkCommandBufferLevel Level;
    public int CommandBufferCount;
}

public unsafe struct VkCommandBufferBeginInfo()
{
    public VkStructureType SType = VkStructureType.CommandBufferBeginInfo;
    public void* Next;
    public VkCommandBufferUsageFlags Flags;
    public VkCommandBufferInheritanceInfo* InheritanceInfo;
}

public unsafe struct VkCommandBufferInheritanceInfo()
{
    public VkStructureType SType = VkStructureType.CommandBufferInheritanceInfo;
    public void* Next;
    public VkRenderPass RenderPass;
    public int Subpass;
    public VkFramebuffer Framebuffer;
    public Bool32 OcclusionQueryEnable;
    public VkQueryControlFlags QueryFlags;
    public VkQueryPipelineStatisticFlags PipelineStatistics;
}

public struct VkBufferCopy
{
    public ulong SrcOffset;
    public ulong DstOffset;
    public ulong Size;
}

public unsafe struct VkSubmitInfo()
{
    public VkStructureType SType = VkStructureType.SubmitInfo;
    public void* Next;
    public int WaitSemaphoreCount;
    public VkSemaphore* WaitSemaphores;
    public VkPipelineStageFlags* WaitDstStageMask;
    public int CommandBufferCount;
    public VkCommandBuffer* CommandBuffers;
    public int SignalSemaphoreCount;
    public VkSemaphore* SignalSemaphores;
}

public unsafe struct VkFenceCreateInfo()
{
    public VkStructureType SType = VkStructureType.FenceCreateInfo;
    public void* Next;
    public VkFenceCreateFlags Flags;
}

public unsafe struct VkSemaphoreCreateInfo()
{
    public VkStructureType SType = VkStructureType.SemaphoreCreateInfo;
    public void* Next;
    public VkSemaphoreCreateFlags Flags;
}
