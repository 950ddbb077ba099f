/*
 * Declares the blittable structures passed by pointer to Vulkan calls for command pools and
 * buffers, copies, barriers, submission, queries and rendering. Each struct with an SType sets it
 * in a field initializer, so it is right only when built with new T(); default(T), zeroed arrays
 * and stackalloc skip the initializers and leave SType zero. Fields follow the Vulkan C
 * declarations in order under the default sequential layout, so reordering or inserting a field
 * shifts every later offset the driver reads. Each count and pointer pair describes an array the
 * caller owns, which must stay fixed in memory until the call that reads it returns.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.VulkanApi;

// Command pools and buffers, copies, submission and synchronization, in VkStructs.cs's form.

public unsafe struct VkCommandPoolCreateInfo()
{
    public VkStructureType SType = VkStructureType.CommandPoolCreateInfo;
    /// <summary>
    /// Next starts the Vulkan extension chain; null means no structures follow, and every chained
    /// structure needs its own correct SType.
    /// </summary>
    public void* Next;
    public VkCommandPoolCreateFlags Flags;
    /// <summary>
    /// Command buffers allocated from this pool can be submitted only to queues of this family.
    /// </summary>
    public int QueueFamilyIndex;
}

public unsafe struct VkCommandBufferAllocateInfo()
{
    public VkStructureType SType = VkStructureType.CommandBufferAllocateInfo;
    public void* Next;
    public VkCommandPool CommandPool;
    public VkCommandBufferLevel Level;
    /// <summary>
    /// The caller's output array must have room for CommandBufferCount handles.
    /// </summary>
    public int CommandBufferCount;
}

public unsafe struct VkCommandBufferBeginInfo()
{
    public VkStructureType SType = VkStructureType.CommandBufferBeginInfo;
    public void* Next;
    public VkCommandBufferUsageFlags Flags;
    /// <summary>
    /// Read only for secondary command buffers; it may stay null when a primary one is begun.
    /// </summary>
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

/// <summary>
/// Offsets and size are in bytes; for example, new VkBufferCopy(0, 256, 1024) copies source bytes 0
/// to 1023 into destination bytes 256 to 1279.
/// </summary>
public struct VkBufferCopy(ulong srcOffset, ulong dstOffset, ulong size)
{
    public ulong SrcOffset = srcOffset;
    public ulong DstOffset = dstOffset;
    public ulong Size = size;
}

public unsafe struct VkSubmitInfo()
{
    public VkStructureType SType = VkStructureType.SubmitInfo;
    public void* Next;
    public int WaitSemaphoreCount;
    /// <summary>
    /// WaitSemaphores and WaitDstStageMask are parallel arrays, each WaitSemaphoreCount long, and
    /// entry i gives the stages that wait on semaphore i.
    /// </summary>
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

public struct VkBufferImageCopy
{
    public ulong BufferOffset;
    /// <summary>
    /// A zero BufferRowLength or BufferImageHeight means the buffer data is packed tightly to
    /// ImageExtent; otherwise the two give the row length and image height in texels.
    /// </summary>
    public int BufferRowLength;
    public int BufferImageHeight;
    public VkImageSubresourceLayers ImageSubresource;
    public VkOffset3D ImageOffset;
    public VkExtent3D ImageExtent;
}

public struct VkImageCopy
{
    public VkImageSubresourceLayers SrcSubresource;
    public VkOffset3D SrcOffset;
    public VkImageSubresourceLayers DstSubresource;
    public VkOffset3D DstOffset;
    public VkExtent3D Extent;
}

public struct VkImageBlit
{
    public VkImageSubresourceLayers SrcSubresource;
    /// <summary>
    /// Unlike VkImageCopy, a blit takes two corners on each side, so the source and destination
    /// regions may differ in size and the image is scaled between them.
    /// </summary>
    public Offsets SrcOffsets;
    public VkImageSubresourceLayers DstSubresource;
    public Offsets DstOffsets;

    /// <summary>
    /// The two corners of a blit region.
    /// </summary>
    [InlineArray(2)]
    public struct Offsets
    {
        /// <summary>
        /// Only one element is declared; the InlineArray attribute repeats it so that two offsets
        /// lie side by side, indexed [0] and [1], matching the C array.
        /// </summary>
        private VkOffset3D _element0;
    }
}

public struct VkImageSubresourceLayers
{
    public VkImageAspectFlags AspectMask;
    public int MipLevel;
    public int BaseArrayLayer;
    /// <summary>
    /// LayerCount counts layers from BaseArrayLayer upward; a region addresses one mip level only.
    /// </summary>
    public int LayerCount;
}

public unsafe struct VkMemoryBarrier()
{
    public VkStructureType SType = VkStructureType.MemoryBarrier;
    public void* Next;
    public VkAccessFlags SrcAccessMask;
    public VkAccessFlags DstAccessMask;
}

public unsafe struct VkBufferMemoryBarrier()
{
    public VkStructureType SType = VkStructureType.BufferMemoryBarrier;
    public void* Next;
    public VkAccessFlags SrcAccessMask;
    public VkAccessFlags DstAccessMask;
    /// <summary>
    /// Equal family indices mean no ownership transfer; different ones hand the buffer from one
    /// queue family to the other, and the barrier must then be recorded on both queues.
    /// </summary>
    public int SrcQueueFamilyIndex;
    public int DstQueueFamilyIndex;
    public VkBuffer Buffer;
    public ulong Offset;
    public ulong Size;
}

public unsafe struct VkImageMemoryBarrier()
{
    public VkStructureType SType = VkStructureType.ImageMemoryBarrier;
    public void* Next;
    public VkAccessFlags SrcAccessMask;
    public VkAccessFlags DstAccessMask;
    /// <summary>
    /// A layout transition happens when OldLayout and NewLayout differ; an undefined OldLayout lets
    /// the driver discard the current contents.
    /// </summary>
    public VkImageLayout OldLayout;
    public VkImageLayout NewLayout;
    public int SrcQueueFamilyIndex;
    public int DstQueueFamilyIndex;
    public VkImage Image;
    public VkImageSubresourceRange SubresourceRange;
}

public unsafe struct VkMemoryBarrier2()
{
    public VkStructureType SType = VkStructureType.MemoryBarrier2;
    public void* Next;
    /// <summary>
    /// The 2 variants carry stage masks on each barrier, while the older barrier structs rely on
    /// stage masks given once per call.
    /// </summary>
    public VkPipelineStageFlags2 SrcStageMask;
    public VkAccessFlags2 SrcAccessMask;
    public VkPipelineStageFlags2 DstStageMask;
    public VkAccessFlags2 DstAccessMask;
}

public unsafe struct VkBufferMemoryBarrier2()
{
    public VkStructureType SType = VkStructureType.BufferMemoryBarrier2;
    public void* Next;
    public VkPipelineStageFlags2 SrcStageMask;
    public VkAccessFlags2 SrcAccessMask;
    public VkPipelineStageFlags2 DstStageMask;
    public VkAccessFlags2 DstAccessMask;
    public int SrcQueueFamilyIndex;
    public int DstQueueFamilyIndex;
    public VkBuffer Buffer;
    public ulong Offset;
    public ulong Size;
}

public unsafe struct VkImageMemoryBarrier2()
{
    public VkStructureType SType = VkStructureType.ImageMemoryBarrier2;
    public void* Next;
    public VkPipelineStageFlags2 SrcStageMask;
    public VkAccessFlags2 SrcAccessMask;
    public VkPipelineStageFlags2 DstStageMask;
    public VkAccessFlags2 DstAccessMask;
    public VkImageLayout OldLayout;
    public VkImageLayout NewLayout;
    public int SrcQueueFamilyIndex;
    public int DstQueueFamilyIndex;
    public VkImage Image;
    public VkImageSubresourceRange SubresourceRange;
}

public unsafe struct VkDependencyInfo()
{
    public VkStructureType SType = VkStructureType.DependencyInfo;
    public void* Next;
    public VkDependencyFlags DependencyFlags;
    /// <summary>
    /// Each count is the length of the array in the pointer that follows it, and a pointer may be
    /// null when its count is zero.
    /// </summary>
    public int MemoryBarrierCount;
    public VkMemoryBarrier2* MemoryBarriers;
    public int BufferMemoryBarrierCount;
    public VkBufferMemoryBarrier2* BufferMemoryBarriers;
    public int ImageMemoryBarrierCount;
    public VkImageMemoryBarrier2* ImageMemoryBarriers;
}

public struct VkDrawIndirectCommand
{
    /// <summary>
    /// The GPU reads these records straight from an indirect buffer, so the struct size sets the
    /// stride: four ints make 16 bytes per draw here, and the five in VkDrawIndexedIndirectCommand
    /// make 20.
    /// </summary>
    public int VertexCount;
    public int InstanceCount;
    public int FirstVertex;
    public int FirstInstance;
}

public struct VkDrawIndexedIndirectCommand
{
    public int IndexCount;
    public int InstanceCount;
    public int FirstIndex;
    /// <summary>
    /// Added to each index before vertices are fetched, so it may be negative.
    /// </summary>
    public int VertexOffset;
    public int FirstInstance;
}

public unsafe struct VkQueryPoolCreateInfo()
{
    public VkStructureType SType = VkStructureType.QueryPoolCreateInfo;
    public void* Next;
    public VkQueryPoolCreateFlags Flags;
    public VkQueryType QueryType;
    public int QueryCount;
    /// <summary>
    /// Read only for pipeline statistics queries; each set bit adds one counter to every query's
    /// result.
    /// </summary>
    public VkQueryPipelineStatisticFlags PipelineStatistics;
}

public struct VkViewport
{
    /// <summary>
    /// Width and Height are in framebuffer pixels; MinDepth and MaxDepth map normalized depth into
    /// that range.
    /// </summary>
    public float X;
    public float Y;
    public float Width;
    public float Height;
    public float MinDepth;
    public float MaxDepth;
}

/// <summary>
/// The one-argument constructor passes default for Offset, so new VkRect2D(new VkExtent2D(800,
/// 600)) covers x from 0 to 799 and y from 0 to 599.
/// </summary>
public struct VkRect2D(VkOffset2D offset, VkExtent2D extent)
{
    public VkOffset2D Offset = offset;
    public VkExtent2D Extent = extent;

    /// <summary>
    /// The rectangle of the given size at the origin.
    /// </summary>
    public VkRect2D(VkExtent2D extent) : this(default, extent)
    {
    }
}

public struct VkOffset2D(int x, int y)
{
    public int X = x;
    public int Y = y;
}

public struct VkExtent2D(int width, int height)
{
    public int Width = width;
    public int Height = height;
}

/// <summary>
/// A clear color; callers clear float formats, the one member they set.
/// </summary>
public struct VkClearColorValue
{
    public float4 Float32;
}

public struct VkClearDepthStencilValue
{
    public float Depth;
    public int Stencil;
}

/// <summary>
/// Both members sit at offset 0, which makes this a union: writing DepthStencil overwrites the
/// start of Color, and the struct takes the size of the larger member. The attachment's format
/// decides which member the driver reads.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct VkClearValue
{
    [FieldOffset(0)] public VkClearColorValue Color;
    [FieldOffset(0)] public VkClearDepthStencilValue DepthStencil;
}

public unsafe struct VkRenderPassBeginInfo()
{
    public VkStructureType SType = VkStructureType.RenderPassBeginInfo;
    public void* Next;
    public VkRenderPass RenderPass;
    public VkFramebuffer Framebuffer;
    public VkRect2D RenderArea;
    public int ClearValueCount;
    /// <summary>
    /// Indexed by attachment number; entries for attachments that are not cleared are ignored but
    /// still take up a slot.
    /// </summary>
    public VkClearValue* ClearValues;
}

public unsafe struct VkFramebufferCreateInfo()
{
    public VkStructureType SType = VkStructureType.FramebufferCreateInfo;
    public void* Next;
    public VkFramebufferCreateFlags Flags;
    public VkRenderPass RenderPass;
    public int AttachmentCount;
    public VkImageView* Attachments;
    public int Width;
    public int Height;
    public int Layers;
}

public unsafe struct VkRenderingInfo()
{
    public VkStructureType SType = VkStructureType.RenderingInfo;
    public void* Next;
    public VkRenderingFlags Flags;
    public VkRect2D RenderArea;
    public int LayerCount;
    /// <summary>
    /// A nonzero ViewMask turns on multiview, and LayerCount is then ignored.
    /// </summary>
    public int ViewMask;
    public int ColorAttachmentCount;
    public VkRenderingAttachmentInfo* ColorAttachments;
    /// <summary>
    /// Both pointers may refer to the same attachment info when one image holds depth and stencil;
    /// either may be null.
    /// </summary>
    public VkRenderingAttachmentInfo* DepthAttachment;
    public VkRenderingAttachmentInfo* StencilAttachment;
}

public unsafe struct VkRenderingAttachmentInfo()
{
    public VkStructureType SType = VkStructureType.RenderingAttachmentInfo;
    public void* Next;
    public VkImageView ImageView;
    public VkImageLayout ImageLayout;
    public VkResolveModeFlags ResolveMode;
    /// <summary>
    /// ResolveImageView and ResolveImageLayout are read only when ResolveMode is not none.
    /// </summary>
    public VkImageView ResolveImageView;
    public VkImageLayout ResolveImageLayout;
    public VkAttachmentLoadOp LoadOp;
    public VkAttachmentStoreOp StoreOp;
    /// <summary>
    /// Read only when LoadOp is clear.
    /// </summary>
    public VkClearValue ClearValue;
}
/// <summary>
/// Resolves a multisampled source region into a single-sample destination of the same extent.
/// </summary>
public struct VkImageResolve
{
    public VkImageSubresourceLayers SrcSubresource;
    public VkOffset3D SrcOffset;
    public VkImageSubresourceLayers DstSubresource;
    public VkOffset3D DstOffset;
    public VkExtent3D Extent;
}

