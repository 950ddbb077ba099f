/*
 * Describes a render pass as attachments, subpasses and dependencies. VkRenderPassCreateInfo holds
 * the three arrays, subpasses refer to attachments by index through VkAttachmentReference, and
 * dependencies order subpasses by index. Only VkRenderPassCreateInfo carries an SType, so the
 * other structs are usable straight from default.
 */
namespace Ellatix.VulkanApi;

// Render passes, in VkStructs.cs's form.

public struct VkAttachmentDescription
{
    public VkAttachmentDescriptionFlags Flags;
    public VkFormat Format;
    public VkSampleCountFlags Samples;
    public VkAttachmentLoadOp LoadOp;
    public VkAttachmentStoreOp StoreOp;
    public VkAttachmentLoadOp StencilLoadOp;
    public VkAttachmentStoreOp StencilStoreOp;
    public VkImageLayout InitialLayout;
    public VkImageLayout FinalLayout;
}

public struct VkAttachmentReference
{
    /// <summary>
    /// Attachment indexes VkRenderPassCreateInfo.Attachments; Layout is the image layout during the
    /// subpass.
    /// </summary>
    public int Attachment;
    public VkImageLayout Layout;
}

public unsafe struct VkSubpassDescription
{
    public VkSubpassDescriptionFlags Flags;
    public VkPipelineBindPoint PipelineBindPoint;
    public int InputAttachmentCount;
    public VkAttachmentReference* InputAttachments;
    public int ColorAttachmentCount;
    public VkAttachmentReference* ColorAttachments;
    /// <summary>
    /// When ResolveAttachments is non-null it has ColorAttachmentCount entries, one per color
    /// attachment; DepthStencilAttachment points to a single reference.
    /// </summary>
    public VkAttachmentReference* ResolveAttachments;
    public VkAttachmentReference* DepthStencilAttachment;
    public int PreserveAttachmentCount;
    public uint* PreserveAttachments;
}

public struct VkSubpassDependency
{
    public int SrcSubpass;
    public int DstSubpass;
    public VkPipelineStageFlags SrcStageMask;
    public VkPipelineStageFlags DstStageMask;
    public VkAccessFlags SrcAccessMask;
    public VkAccessFlags DstAccessMask;
    public VkDependencyFlags DependencyFlags;
}

public unsafe struct VkRenderPassCreateInfo()
{
    public VkStructureType SType = VkStructureType.RenderPassCreateInfo;
    public void* Next;
    public VkRenderPassCreateFlags Flags;
    public int AttachmentCount;
    public VkAttachmentDescription* Attachments;
    public int SubpassCount;
    public VkSubpassDescription* Subpasses;
    public int DependencyCount;
    public VkSubpassDependency* Dependencies;
}
