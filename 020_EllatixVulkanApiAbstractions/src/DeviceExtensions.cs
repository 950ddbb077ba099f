/*
 * Device-level helpers that fill Vulkan create and allocate info structs, point them at stack or
 * pinned memory, and call the Device's underlying create, allocate and map methods. The
 * render-pass builder picks attachments and dependencies from its flags and packs them into stack
 * arrays. The memory helpers query requirements and ask the physical device for a matching memory
 * type before allocating. WriteMemory maps, copies and unmaps in one call. Every pointer stored in
 * an info struct refers to a local, a parameter copy or a fixed span, so it stays valid only for
 * the duration of the call that uses it.
 */
using System.Runtime.CompilerServices;
using Ellatix.Memory;
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;

namespace Ellatix.VulkanApi.Abstractions;

public static class DeviceExtensions
{
    /// <summary>
    /// Attachments are packed in the order color, depth, resolve, skipping absent ones. A resolve attachment is added
    /// only when sampleCount is not E1.
    /// </summary>
    public static unsafe VkRenderPass CreateDefaultRenderPass(
        this Device inDevice,
        bool sampleColor,
        bool sampleDepth,
        VkSampleCountFlags sampleCount,
        VkFormat colorFormat,
        VkFormat depthFormat,
        VkFormat resolvedFormat,
        VkAllocator allocator)
    {
        // Any sample count other than one counts as multisampling. That decides whether a
        // single-sample resolve attachment is added and which dependencies the pass gets.
        var isMsaa = sampleCount != VkSampleCountFlags.Count1;

        VkAttachmentDescription? colorAttachment = null;
        VkAttachmentDescription? depthAttachment = null;
        VkAttachmentDescription? resolveAttachment = null;

        if (sampleColor)
        {
            // Without multisampling, the color image is the pass's result. It is stored and left
            // in ShaderReadOnlyOptimal so later passes can sample it.
            var storeOp = VkAttachmentStoreOp.Store;
            var finalLayout = VkImageLayout.ShaderReadOnlyOptimal;
            if (isMsaa)
            {
                // With multisampling, the resolve attachment receives the final color. The
                // multisample contents are therefore not stored, and the image stays in a
                // color-attachment layout.
                storeOp = VkAttachmentStoreOp.DontCare;
                finalLayout = VkImageLayout.ColorAttachmentOptimal;
            }

            colorAttachment = new VkAttachmentDescription
            {
                Format = colorFormat,
                Samples = sampleCount,
                LoadOp = VkAttachmentLoadOp.Clear,
                StoreOp = storeOp,
                StencilLoadOp = VkAttachmentLoadOp.DontCare,
                StencilStoreOp = VkAttachmentStoreOp.DontCare,
                InitialLayout = VkImageLayout.Undefined,
                FinalLayout = finalLayout
            };
        }

        if (sampleDepth)
        {
            // Depth is always stored and ends in DepthStencilReadOnlyOptimal, so later passes can
            // read it but not write it.
            depthAttachment = new VkAttachmentDescription
            {
                Format = depthFormat,
                Samples = sampleCount,
                LoadOp = VkAttachmentLoadOp.Clear,
                StoreOp = VkAttachmentStoreOp.Store,
                StencilLoadOp = VkAttachmentLoadOp.DontCare,
                StencilStoreOp = VkAttachmentStoreOp.DontCare,
                InitialLayout = VkImageLayout.Undefined,
                FinalLayout = VkImageLayout.DepthStencilReadOnlyOptimal
            };
        }

        if (isMsaa)
        {
            if (sampleColor)
            {
                // The resolve target is single-sample and only exists when color is rendered. Its
                // load is DontCare because the resolve overwrites every pixel, and it ends
                // shader-readable like the non-multisample color path.
                resolveAttachment = new VkAttachmentDescription
                {
                    Format = resolvedFormat,
                    Samples = VkSampleCountFlags.Count1,
                    LoadOp = VkAttachmentLoadOp.DontCare,
                    StoreOp = VkAttachmentStoreOp.Store,
                    StencilLoadOp = VkAttachmentLoadOp.DontCare,
                    StencilStoreOp = VkAttachmentStoreOp.DontCare,
                    InitialLayout = VkImageLayout.Undefined,
                    FinalLayout = VkImageLayout.ShaderReadOnlyOptimal
                };
            }
        }

        // These indices are updated below to match the order in which attachments are written into
        // ptrAttachments.
        var colorAttachmentRef = new VkAttachmentReference { Attachment = 0, Layout = VkImageLayout.ColorAttachmentOptimal };
        var depthAttachmentRef = new VkAttachmentReference { Attachment = 1, Layout = VkImageLayout.DepthStencilAttachmentOptimal };
        var resolveAttachmentRef = new VkAttachmentReference { Attachment = 2, Layout = VkImageLayout.ColorAttachmentOptimal };

        // A single graphics subpass uses every attachment. The subpass stores the addresses of the
        // reference locals, so the index updates made further down still reach it.
        var subpass = new VkSubpassDescription { PipelineBindPoint = VkPipelineBindPoint.Graphics };

        if (sampleColor)
        {
            // One color attachment at most. The resolve reference, when used, pairs with this
            // single color reference.
            subpass.ColorAttachmentCount = 1;
            subpass.ColorAttachments = &colorAttachmentRef;
        }

        if (sampleDepth)
        {
            subpass.DepthStencilAttachment = &depthAttachmentRef;
        }

        if (isMsaa)
        {
            subpass.ResolveAttachments = &resolveAttachmentRef;
        }

        // SrcSubpass -1 is Vulkan's external-subpass value stored as a signed int, so both
        // possible dependencies order work from before the pass against subpass 0.
        VkSubpassDependency? selfDependency = null;
        VkSubpassDependency incomingDependency;
        if (isMsaa)
        {
            // Color writes of earlier work must finish at the color-output stage before this
            // subpass reads or writes its color attachment.
            incomingDependency = new VkSubpassDependency
            {
                SrcSubpass = -1,
                DstSubpass = 0,
                SrcStageMask = VkPipelineStageFlags.ColorAttachmentOutput,
                DstStageMask = VkPipelineStageFlags.ColorAttachmentOutput,
                SrcAccessMask = VkAccessFlags.None,
                DstAccessMask = VkAccessFlags.ColorAttachmentRead | VkAccessFlags.ColorAttachmentWrite,
                DependencyFlags = VkDependencyFlags.None
            };

            // This second external dependency orders earlier depth writes at the fragment-test
            // stages before this pass's own depth reads and writes. It is added only in the
            // multisample case.
            selfDependency = new VkSubpassDependency
            {
                SrcSubpass = -1,
                DstSubpass = 0,
                SrcStageMask = VkPipelineStageFlags.EarlyFragmentTests | VkPipelineStageFlags.LateFragmentTests,
                DstStageMask = VkPipelineStageFlags.EarlyFragmentTests | VkPipelineStageFlags.LateFragmentTests,
                SrcAccessMask = VkAccessFlags.DepthStencilAttachmentWrite,
                DstAccessMask = VkAccessFlags.DepthStencilAttachmentRead | VkAccessFlags.DepthStencilAttachmentWrite,
                DependencyFlags = VkDependencyFlags.None
            };
        }
        else
        {
            // Without multisampling, one dependency covers both color output and depth testing.
            // Prior depth writes must complete before this pass writes color or depth.
            incomingDependency = new VkSubpassDependency
            {
                SrcSubpass = -1,
                DstSubpass = 0,
                SrcStageMask = VkPipelineStageFlags.ColorAttachmentOutput | VkPipelineStageFlags.LateFragmentTests,
                DstStageMask = VkPipelineStageFlags.ColorAttachmentOutput | VkPipelineStageFlags.EarlyFragmentTests,
                SrcAccessMask = VkAccessFlags.DepthStencilAttachmentWrite,
                DstAccessMask = VkAccessFlags.ColorAttachmentWrite | VkAccessFlags.DepthStencilAttachmentWrite,
                DependencyFlags = VkDependencyFlags.None
            };
        }

        // Three attachment slots (color, depth, resolve) and two dependency slots are the most
        // this method ever fills.
        var ptrAttachments = stackalloc VkAttachmentDescription[3];
        var ptrDependencies = stackalloc VkSubpassDependency[2];

        // Despite its name, this span covers the one subpass description. It is what SubpassCount
        // and Subpasses are taken from.
        var attachments = new Span<VkSubpassDescription>(&subpass, 1);
        var attachmentCount = 0;
        var dependencyCount = 0;

        // Only the attachments that were created are written, and each reference gets its slot.
        if (colorAttachment.HasValue)
        {
            // Each reference is given the slot its attachment actually lands in. For example, with
            // color on, depth off and four samples, color goes to slot 0 and resolve to slot 1, so
            // resolveAttachmentRef.Attachment becomes 1 instead of the initial 2.
            colorAttachmentRef.Attachment = attachmentCount;
            ptrAttachments[attachmentCount++] = colorAttachment.Value;
        }
        if (depthAttachment.HasValue)
        {
            depthAttachmentRef.Attachment = attachmentCount;
            ptrAttachments[attachmentCount++] = depthAttachment.Value;
        }
        if (isMsaa)
        {
            if (resolveAttachment.HasValue)
            {
                resolveAttachmentRef.Attachment = attachmentCount;
                ptrAttachments[attachmentCount++] = resolveAttachment.Value;
            }
            ptrDependencies[dependencyCount++] = incomingDependency;
            // selfDependency is always assigned in the same isMsaa branch above, so it has a value
            // here.
            ptrDependencies[dependencyCount++] = selfDependency!.Value;
        }
        else
        {
            ptrDependencies[dependencyCount++] = incomingDependency;
        }

        var createInfo = new VkRenderPassCreateInfo
        {
            Flags = VkRenderPassCreateFlags.None,
            AttachmentCount = attachmentCount,
            Attachments = ptrAttachments,
            SubpassCount = attachments.Length,
            Subpasses = attachments.AsPointer(),
            DependencyCount = dependencyCount,
            Dependencies = ptrDependencies
        };

        // The create info points at stackalloc arrays and locals of this frame, which stay valid
        // while CreateRenderPass runs.
        return inDevice.CreateRenderPass(ref createInfo, allocator);
    }

    public static unsafe VkPipelineLayout CreatePipelineLayout(
        this Device inDevice,
        ReadOnlySpan<VkDescriptorSetLayout> setLayouts,
        ReadOnlySpan<VkPushConstantRange> pushConstantRanges = default,
        VkAllocator allocator = null)
    {
        // Pinning an empty span gives a null pointer. A default pushConstantRanges therefore
        // yields a null pointer with a count of zero, and the same holds for an empty setLayouts.
        fixed (VkDescriptorSetLayout* setLayoutPtr = &setLayouts.GetPinnableReference())
        fixed (VkPushConstantRange* pushConstantRangePtr = &pushConstantRanges.GetPinnableReference())
        {
            var createInfo = new VkPipelineLayoutCreateInfo
            {
                SetLayouts = setLayoutPtr,
                PushConstantRanges = pushConstantRangePtr,
                SetLayoutCount = setLayouts.Length,
                PushConstantRangeCount = pushConstantRanges.Length,
            };
            return inDevice.CreatePipelineLayout(ref createInfo, allocator);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe VkPipeline CreateGraphicsPipeline(
        this Device inDevice,
        VkPipelineCache inPipelineCache,
        VkGraphicsPipelineCreateInfo inCreateInfo,
        VkAllocator allocator = null)
    {
        var ret = new VkPipeline();
        // Creates exactly one pipeline. The create info is wrapped in a one-element span, and the
        // output span points at ret so the driver writes the handle straight into it.
        inDevice.CreateGraphicsPipelines(inPipelineCache, new ReadOnlySpan<VkGraphicsPipelineCreateInfo>(in inCreateInfo), allocator, new Span<VkPipeline>(&ret, 1));
        return ret;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CommandBuffer AllocateCommandBuffer(this Device device, VkCommandBufferAllocateInfo createInfo)
    {
        Span<VkCommandBuffer> ret = stackalloc VkCommandBuffer[1];
        // The count is forced to one whatever the caller set, matching the one-slot output buffer.
        createInfo.CommandBufferCount = 1;
        device.AllocateCommandBuffersInternal(ref createInfo, ret);
        return new CommandBuffer(device, ret[0]);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AllocateCommandBuffers(this Device device, VkCommandBufferAllocateInfo createInfo, Span<CommandBuffer> commandBuffers)
    {
        // An empty span is rejected before allocating, because Vulkan requires a command buffer
        // count above zero.
        if (commandBuffers.Length == 0)
        {
            throw new ArgumentException("The command buffer span must not be empty.", nameof(commandBuffers));
        }

        // The stack buffer length follows the caller's span length.
        Span<VkCommandBuffer> ret = stackalloc VkCommandBuffer[commandBuffers.Length];
        // The count is overwritten with the span length, so the driver writes exactly as many
        // handles as the stack buffer holds.
        createInfo.CommandBufferCount = commandBuffers.Length;
        device.AllocateCommandBuffersInternal(ref createInfo, ret);

        for (var index = 0; index < commandBuffers.Length; index++)
        {
            // Each raw handle is wrapped together with its device, in the same order the driver
            // returned them.
            commandBuffers[index] = new CommandBuffer(device, ret[index]);
        }
    }

    public static VkDeviceMemory AllocateMemory(this Device inDevice, PhysicalDevice inPhysicalDevice, VkBuffer inBuffer, VkMemoryPropertyFlags inRequiredProperties, VkAllocator allocator = null)
    {
        // The allocation size comes from the driver's requirements for this buffer, which can be
        // larger than the size the buffer was created with. MemoryTypeBits limits FindMemoryType
        // to the types this buffer can use.
        var memRequirements = inDevice.GetBufferMemoryRequirements(inBuffer);
        var memType = inPhysicalDevice.FindMemoryType(memRequirements.MemoryTypeBits, inRequiredProperties);
        var allocateInfo = new VkMemoryAllocateInfo
        {
            AllocationSize = memRequirements.Size,
            MemoryTypeIndex = memType
        };
        return inDevice.AllocateMemory(ref allocateInfo, allocator);
    }

    public static VkDeviceMemory AllocateMemory(this Device inDevice, PhysicalDevice inPhysicalDevice, VkImage inImage, VkMemoryPropertyFlags inRequiredProperties, VkAllocator allocator = null)
    {
        // Same steps as the buffer overload, but the size and allowed types come from the image's
        // requirements.
        var memRequirements = inDevice.GetImageMemoryRequirements(inImage);
        var memType = inPhysicalDevice.FindMemoryType(memRequirements.MemoryTypeBits, inRequiredProperties);
        var allocateInfo = new VkMemoryAllocateInfo
        {
            AllocationSize = memRequirements.Size,
            MemoryTypeIndex = memType
        };
        return inDevice.AllocateMemory(ref allocateInfo, allocator);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Ptr<T> MapMemory<T>(this Device inDevice, in MapInfo mapInfo) where T : unmanaged
    {
        // Maps through the untyped overload below, then reinterprets the pointer as T.
        return inDevice.MapMemory(mapInfo).Cast<T>();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe Ptr MapMemory(this Device inDevice, in MapInfo mapInfo)
    {
        // A size below one is rejected unless it equals VK.WHOLE_SIZE, which maps from Offset to
        // the end of the allocation.
        if ((ulong)mapInfo.Region.Size < 1ul)
        {
            if (mapInfo.Region.Size != VK.WHOLE_SIZE)
            {
                throw new ArgumentOutOfRangeException(nameof(MapRegion.Size), "The size of the memory region must be greater than zero, or VK.WHOLE_SIZE.");
            }
        }

        var ret = inDevice.MapMemory(mapInfo.Memory, (ByteSize64)mapInfo.Region.Offset, (ByteSize64)mapInfo.Region.Size, mapInfo.Flags);
        return (Ptr)ret;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void WriteMemory<T>(this Device inDevice, Span<T> inSrc, VkDeviceMemory inDstMemory, ByteSize inOffset = default, VkMemoryMapFlags inFlags = VkMemoryMapFlags.None) where T : unmanaged
    {
        // Maps just the span's byte size starting at inOffset, copies inSrc.Length elements into
        // the mapped range and unmaps again. Vulkan requires that the memory is not already mapped
        // when this is called.
        var dst = (Ptr)inDevice.MapMemory(inDstMemory, (ByteSize64)inOffset, (ByteSize64)ByteSize.Of<T>(inSrc), inFlags);
        Mem.Copy<T>(inSrc, dst.AsSpan<T>((ElementCount)inSrc.Length));
        inDevice.UnmapMemory(inDstMemory);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void WriteMemory<T>(this Device inDevice, ReadOnlySpan<T> inSrc, VkDeviceMemory inDstMemory, ByteSize inOffset = default, VkMemoryMapFlags inFlags = VkMemoryMapFlags.None) where T : unmanaged
    {
        // Same map, copy and unmap sequence as the Span overload, for read-only sources.
        var dst = (Ptr)inDevice.MapMemory(inDstMemory, (ByteSize64)inOffset, (ByteSize64)ByteSize.Of<T>(inSrc), inFlags);
        Mem.Copy<T>(inSrc, dst.AsSpan<T>((ElementCount)inSrc.Length));
        inDevice.UnmapMemory(inDstMemory);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BindDescriptorSet(this CommandBuffer inCommandBuffer, VkPipelineBindPoint inPipelineBindPoint, VkPipelineLayout inLayout, int inSet, VkDescriptorSet inDescriptorSet, params ReadOnlySpan<ByteSize32> inDynamicOffsets)
    {
        // Binds one descriptor set at set index inSet. Any dynamic offsets are passed through
        // unchanged.
        inCommandBuffer.BindDescriptorSets(inPipelineBindPoint, inLayout, inSet, new ReadOnlySpan<VkDescriptorSet>(in inDescriptorSet), inDynamicOffsets);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkFence CreateFence(this Device inDevice, VkFenceCreateFlags inCreateFlags = VkFenceCreateFlags.None, VkAllocator allocator = null)
    {
        var createInfo = new VkFenceCreateInfo { Flags = inCreateFlags };
        return inDevice.CreateFence(ref createInfo, allocator);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult WaitForFence(this Device inDevice, VkFence inFence, nint inTimeout = -1)
    {
        // The default timeout of -1 becomes ulong.MaxValue after the cast, which Vulkan treats as
        // waiting without a limit. The VkResult lets callers tell success from a timeout.
        return inDevice.WaitForFences(new ReadOnlySpan<VkFence>(in inFence), true, (ulong)inTimeout);
    }
}
