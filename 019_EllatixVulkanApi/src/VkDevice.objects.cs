/*
 * Wraps device-level and queue-level Vulkan entry points as extension methods on a handle wrapper
 * that carries both the native handle and its table of loaded function pointers. Every method
 * follows the same path: it pins any managed input with fixed, casts the table entry's Invoke
 * value to an unmanaged function pointer whose parameters match the native signature in order, and
 * calls it with handle.Handle. When the native function returns VkResult, that result goes through
 * Check along with the native function's name. Create methods write the new handle into a stack
 * local and return it, and each pairs with a Destroy method on the same device. Span-based calls
 * pass the span's Length as the native count, so the caller's spans decide how many elements the
 * driver reads.
 */
namespace Ellatix.VulkanApi;

/// <summary>
/// Creation and destruction of the device's objects, pipelines, command buffer and descriptor set
/// allocation, fences, queue submission and debug names, in VkDevice.commands.cs's form.
/// </summary>
public static unsafe partial class VkDeviceExtensions
{
    public static VkRenderPass CreateRenderPass(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkRenderPassCreateInfo createInfo, VkAllocator? allocator = null)
    {
        // The new handle lands in a stack local, which the runtime never moves, so &renderPass can
        // be taken without a fixed block.
        VkRenderPass renderPass;
        // createInfo is an in reference and may point into a movable heap object, so it is pinned
        // for exactly the span of the native call; the pointer must not escape this block.
        fixed (VkRenderPassCreateInfo* pCreateInfo = &createInfo)
        {
            // The function-pointer type must match the native parameter order exactly, because a
            // mismatch is not caught at compile time or run time. If Check throws, the return
            // below never runs, so the caller never sees an unwritten handle.
            Check(((delegate* unmanaged<VkDevice, VkRenderPassCreateInfo*, VkAllocationCallbacks*, VkRenderPass*, VkResult>)handle.Functions.vkCreateRenderPass.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &renderPass), "vkCreateRenderPass");
        }

        return renderPass;
    }

    /// <summary>
    /// vkDestroyRenderPass returns void, so there is no result to Check. Vulkan requires that an
    /// allocator given at creation has a compatible one given again here, so callers should pass
    /// the same allocator they used in CreateRenderPass.
    /// </summary>
    public static void DestroyRenderPass(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkRenderPass renderPass, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkRenderPass, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyRenderPass.Invoke)(handle.Handle, renderPass, allocator.AsPointer());

    public static VkPipelineLayout CreatePipelineLayout(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkPipelineLayoutCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkPipelineLayout pipelineLayout;
        fixed (VkPipelineLayoutCreateInfo* pCreateInfo = &createInfo)
        {
            // Same create pattern as CreateRenderPass: the info struct is pinned, the handle is
            // written to a local, and the result is checked under the native name.
            Check(((delegate* unmanaged<VkDevice, VkPipelineLayoutCreateInfo*, VkAllocationCallbacks*, VkPipelineLayout*, VkResult>)handle.Functions.vkCreatePipelineLayout.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &pipelineLayout), "vkCreatePipelineLayout");
        }

        return pipelineLayout;
    }

    public static void DestroyPipelineLayout(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipelineLayout pipelineLayout, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkPipelineLayout, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyPipelineLayout.Invoke)(handle.Handle, pipelineLayout, allocator.AsPointer());

    public static VkCommandPool CreateCommandPool(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkCommandPoolCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkCommandPool commandPool;
        fixed (VkCommandPoolCreateInfo* pCreateInfo = &createInfo)
        {
            // Command buffers for this pool come from AllocateCommandBuffersInternal below, which
            // takes the pool through its allocate info rather than as a parameter.
            Check(((delegate* unmanaged<VkDevice, VkCommandPoolCreateInfo*, VkAllocationCallbacks*, VkCommandPool*, VkResult>)handle.Functions.vkCreateCommandPool.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &commandPool), "vkCreateCommandPool");
        }

        return commandPool;
    }

    /// <summary>
    /// In Vulkan, destroying a command pool also frees every command buffer allocated from it, so
    /// those handles must not be used or freed after this call.
    /// </summary>
    public static void DestroyCommandPool(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkCommandPool commandPool, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkCommandPool, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyCommandPool.Invoke)(handle.Handle, commandPool, allocator.AsPointer());

    public static VkFence CreateFence(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkFenceCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkFence fence;
        fixed (VkFenceCreateInfo* pCreateInfo = &createInfo)
        {
            // Fence state made here is read by WaitForFences and GetFenceStatus and cleared by
            // ResetFences below, and Submit can signal it when the GPU finishes.
            Check(((delegate* unmanaged<VkDevice, VkFenceCreateInfo*, VkAllocationCallbacks*, VkFence*, VkResult>)handle.Functions.vkCreateFence.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &fence), "vkCreateFence");
        }

        return fence;
    }

    public static void DestroyFence(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkFence fence, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkFence, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyFence.Invoke)(handle.Handle, fence, allocator.AsPointer());

    public static VkSemaphore CreateSemaphore(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkSemaphoreCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkSemaphore semaphore;
        fixed (VkSemaphoreCreateInfo* pCreateInfo = &createInfo)
        {
            // Semaphores made here can be handed to AcquireNextImageKHR below, which signals one
            // when the acquired image is ready.
            Check(((delegate* unmanaged<VkDevice, VkSemaphoreCreateInfo*, VkAllocationCallbacks*, VkSemaphore*, VkResult>)handle.Functions.vkCreateSemaphore.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &semaphore), "vkCreateSemaphore");
        }

        return semaphore;
    }

    public static void DestroySemaphore(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSemaphore semaphore, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkSemaphore, VkAllocationCallbacks*, void>)handle.Functions.vkDestroySemaphore.Invoke)(handle.Handle, semaphore, allocator.AsPointer());

    public static VkDescriptorPool CreateDescriptorPool(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDescriptorPoolCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkDescriptorPool descriptorPool;
        fixed (VkDescriptorPoolCreateInfo* pCreateInfo = &createInfo)
        {
            // The pool's flags decide whether FreeDescriptorSetsInternal may be used on its sets:
            // Vulkan only permits freeing individual sets from a pool created with the
            // free-descriptor-set flag.
            Check(((delegate* unmanaged<VkDevice, VkDescriptorPoolCreateInfo*, VkAllocationCallbacks*, VkDescriptorPool*, VkResult>)handle.Functions.vkCreateDescriptorPool.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &descriptorPool), "vkCreateDescriptorPool");
        }

        return descriptorPool;
    }

    /// <summary>
    /// In Vulkan, destroying the pool also frees every descriptor set allocated from it, so no
    /// separate free call is needed first.
    /// </summary>
    public static void DestroyDescriptorPool(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDescriptorPool descriptorPool, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkDescriptorPool, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyDescriptorPool.Invoke)(handle.Handle, descriptorPool, allocator.AsPointer());

    public static VkDescriptorSetLayout CreateDescriptorSetLayout(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDescriptorSetLayoutCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkDescriptorSetLayout descriptorSetLayout;
        fixed (VkDescriptorSetLayoutCreateInfo* pCreateInfo = &createInfo)
        {
            // Layouts made here are referenced from VkDescriptorSetAllocateInfo when calling
            // AllocateDescriptorSets.
            Check(((delegate* unmanaged<VkDevice, VkDescriptorSetLayoutCreateInfo*, VkAllocationCallbacks*, VkDescriptorSetLayout*, VkResult>)handle.Functions.vkCreateDescriptorSetLayout.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &descriptorSetLayout), "vkCreateDescriptorSetLayout");
        }

        return descriptorSetLayout;
    }

    public static void DestroyDescriptorSetLayout(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDescriptorSetLayout descriptorSetLayout, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkDescriptorSetLayout, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyDescriptorSetLayout.Invoke)(handle.Handle, descriptorSetLayout, allocator.AsPointer());

    public static VkShaderModule CreateShaderModule(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkShaderModuleCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkShaderModule shaderModule;
        fixed (VkShaderModuleCreateInfo* pCreateInfo = &createInfo)
        {
            Check(((delegate* unmanaged<VkDevice, VkShaderModuleCreateInfo*, VkAllocationCallbacks*, VkShaderModule*, VkResult>)handle.Functions.vkCreateShaderModule.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &shaderModule), "vkCreateShaderModule");
        }

        return shaderModule;
    }

    /// <summary>
    /// A shader module is only needed while pipelines are being created from it, so Vulkan allows
    /// destroying it once CreateGraphicsPipelines, CreateComputePipelines or
    /// CreateRayTracingPipelinesKHR has returned.
    /// </summary>
    public static void DestroyShaderModule(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkShaderModule shaderModule, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkShaderModule, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyShaderModule.Invoke)(handle.Handle, shaderModule, allocator.AsPointer());

    public static VkImageView CreateImageView(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkImageViewCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkImageView imageView;
        fixed (VkImageViewCreateInfo* pCreateInfo = &createInfo)
        {
            // Same create pattern as the other single-object creators; no view is returned if
            // Check throws.
            Check(((delegate* unmanaged<VkDevice, VkImageViewCreateInfo*, VkAllocationCallbacks*, VkImageView*, VkResult>)handle.Functions.vkCreateImageView.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &imageView), "vkCreateImageView");
        }

        return imageView;
    }

    public static void DestroyImageView(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkImageView imageView, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkImageView, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyImageView.Invoke)(handle.Handle, imageView, allocator.AsPointer());

    public static VkSampler CreateSampler(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkSamplerCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkSampler sampler;
        fixed (VkSamplerCreateInfo* pCreateInfo = &createInfo)
        {
            Check(((delegate* unmanaged<VkDevice, VkSamplerCreateInfo*, VkAllocationCallbacks*, VkSampler*, VkResult>)handle.Functions.vkCreateSampler.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &sampler), "vkCreateSampler");
        }

        return sampler;
    }

    public static void DestroySampler(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSampler sampler, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkSampler, VkAllocationCallbacks*, void>)handle.Functions.vkDestroySampler.Invoke)(handle.Handle, sampler, allocator.AsPointer());

    public static VkFramebuffer CreateFramebuffer(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkFramebufferCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkFramebuffer framebuffer;
        fixed (VkFramebufferCreateInfo* pCreateInfo = &createInfo)
        {
            // Same create pattern; the framebuffer's attachments and render pass are referenced
            // through createInfo, which the driver reads only during this call.
            Check(((delegate* unmanaged<VkDevice, VkFramebufferCreateInfo*, VkAllocationCallbacks*, VkFramebuffer*, VkResult>)handle.Functions.vkCreateFramebuffer.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &framebuffer), "vkCreateFramebuffer");
        }

        return framebuffer;
    }

    public static void DestroyFramebuffer(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkFramebuffer framebuffer, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkFramebuffer, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyFramebuffer.Invoke)(handle.Handle, framebuffer, allocator.AsPointer());

    public static VkResult CreateGraphicsPipelines(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipelineCache pipelineCache, ReadOnlySpan<VkGraphicsPipelineCreateInfo> createInfos, VkAllocator? allocator, Span<VkPipeline> pipelines)
    {
        // An empty span pins to a null pointer, and its Length of 0 becomes the native count, so
        // an empty batch passes (count 0, null).
        fixed (VkGraphicsPipelineCreateInfo* pCreateInfos = createInfos)
        fixed (VkPipeline* pPipelines = pipelines)
        {
            // The count comes only from createInfos, so pipelines must hold at least
            // createInfos.Length entries: with 3 create infos, the driver writes 3 handles into
            // pPipelines. The VkResult is returned after Check, so callers see non-error codes.
            return Check(((delegate* unmanaged<VkDevice, VkPipelineCache, int, VkGraphicsPipelineCreateInfo*, VkAllocationCallbacks*, VkPipeline*, VkResult>)handle.Functions.vkCreateGraphicsPipelines.Invoke)(handle.Handle, pipelineCache, createInfos.Length, pCreateInfos, allocator.AsPointer(), pPipelines), "vkCreateGraphicsPipelines");
        }
    }

    public static VkResult CreateComputePipelines(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipelineCache pipelineCache, ReadOnlySpan<VkComputePipelineCreateInfo> createInfos, VkAllocator? allocator, Span<VkPipeline> pipelines)
    {
        fixed (VkComputePipelineCreateInfo* pCreateInfos = createInfos)
        fixed (VkPipeline* pPipelines = pipelines)
        {
            // Same contract as CreateGraphicsPipelines: one output handle per create info, with
            // the count taken from createInfos.Length.
            return Check(((delegate* unmanaged<VkDevice, VkPipelineCache, int, VkComputePipelineCreateInfo*, VkAllocationCallbacks*, VkPipeline*, VkResult>)handle.Functions.vkCreateComputePipelines.Invoke)(handle.Handle, pipelineCache, createInfos.Length, pCreateInfos, allocator.AsPointer(), pPipelines), "vkCreateComputePipelines");
        }
    }

    /// <summary>
    /// Destroys graphics, compute and ray tracing pipelines alike, since all three creators produce
    /// VkPipeline handles.
    /// </summary>
    public static void DestroyPipeline(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipeline pipeline, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkPipeline, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyPipeline.Invoke)(handle.Handle, pipeline, allocator.AsPointer());

    /// <summary>
    /// Allocates allocateInfo.CommandBufferCount command buffers into the span.
    /// </summary>
    public static void AllocateCommandBuffersInternal(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkCommandBufferAllocateInfo allocateInfo, Span<VkCommandBuffer> commandBuffers)
    {
        // The span's length is never passed, so the driver writes allocateInfo.CommandBufferCount
        // handles. The span must be at least that long; a count of 2 needs a span of 2 or more.
        fixed (VkCommandBufferAllocateInfo* pAllocateInfo = &allocateInfo)
        fixed (VkCommandBuffer* pCommandBuffers = commandBuffers)
        {
            Check(((delegate* unmanaged<VkDevice, VkCommandBufferAllocateInfo*, VkCommandBuffer*, VkResult>)handle.Functions.vkAllocateCommandBuffers.Invoke)(handle.Handle, pAllocateInfo, pCommandBuffers), "vkAllocateCommandBuffers");
        }
    }

    /// <summary>
    /// Waits for all (or any) of the fences, at most timeout nanoseconds (ulong.MaxValue: without
    /// limit). Success and Timeout are returned as the driver reports them.
    /// </summary>
    public static VkResult WaitForFences(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, ReadOnlySpan<VkFence> fences, bool waitAll, ulong timeout)
    {
        fixed (VkFence* pFences = fences)
        {
            // waitAll is converted to Bool32 for the native call. A timeout of 0 makes the call
            // poll: it returns at once with the fences' current state instead of blocking.
            return Check(((delegate* unmanaged<VkDevice, int, VkFence*, Bool32, ulong, VkResult>)handle.Functions.vkWaitForFences.Invoke)(handle.Handle, fences.Length, pFences, waitAll, timeout), "vkWaitForFences");
        }
    }

    public static void ResetFences(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, params ReadOnlySpan<VkFence> fences)
    {
        fixed (VkFence* pFences = fences)
        {
            // Because fences is a params span, ResetFences(a, b) passes a count of 2, and calling
            // it with no arguments passes a count of 0 with a null pointer.
            Check(((delegate* unmanaged<VkDevice, int, VkFence*, VkResult>)handle.Functions.vkResetFences.Invoke)(handle.Handle, fences.Length, pFences), "vkResetFences");
        }
    }

    /// <summary>
    /// This result skips Check, so the raw VkResult comes back: Success when the fence is signaled,
    /// NotReady when it is not.
    /// </summary>
    public static VkResult GetFenceStatus(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkFence fence) =>
        ((delegate* unmanaged<VkDevice, VkFence, VkResult>)handle.Functions.vkGetFenceStatus.Invoke)(handle.Handle, fence);

    /// <summary>
    /// Allocates allocateInfo.DescriptorSetCount sets into the span.
    /// </summary>
    public static void AllocateDescriptorSets(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDescriptorSetAllocateInfo allocateInfo, Span<VkDescriptorSet> descriptorSets)
    {
        // Both the info and the output span are pinned; the span length is not passed, so it must
        // cover DescriptorSetCount.
        fixed (VkDescriptorSetAllocateInfo* pAllocateInfo = &allocateInfo)
        fixed (VkDescriptorSet* pDescriptorSets = descriptorSets)
        {
            // The layouts listed in allocateInfo decide the set count: 4 layouts with
            // DescriptorSetCount 4 need a span of at least 4 sets.
            Check(((delegate* unmanaged<VkDevice, VkDescriptorSetAllocateInfo*, VkDescriptorSet*, VkResult>)handle.Functions.vkAllocateDescriptorSets.Invoke)(handle.Handle, pAllocateInfo, pDescriptorSets), "vkAllocateDescriptorSets");
        }
    }

    public static void FreeDescriptorSetsInternal(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDescriptorPool descriptorPool, ReadOnlySpan<VkDescriptorSet> descriptorSets)
    {
        // The count passed is descriptorSets.Length, so passing an empty span frees nothing (count
        // 0, null pointer).
        fixed (VkDescriptorSet* pDescriptorSets = descriptorSets)
        {
            Check(((delegate* unmanaged<VkDevice, VkDescriptorPool, int, VkDescriptorSet*, VkResult>)handle.Functions.vkFreeDescriptorSets.Invoke)(handle.Handle, descriptorPool, descriptorSets.Length, pDescriptorSets), "vkFreeDescriptorSets");
        }
    }

    public static void SetDebugUtilsObjectNameEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkDebugUtilsObjectNameInfoEXT nameInfo)
    {
        // nameInfo is pinned only while the driver reads it; the driver has no need to keep the
        // pointer after the call.
        fixed (VkDebugUtilsObjectNameInfoEXT* pNameInfo = &nameInfo)
        {
            Check(((delegate* unmanaged<VkDevice, VkDebugUtilsObjectNameInfoEXT*, VkResult>)handle.Functions.vkSetDebugUtilsObjectNameEXT.Invoke)(handle.Handle, pNameInfo), "vkSetDebugUtilsObjectNameEXT");
        }
    }

    public static void Submit(this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle, ReadOnlySpan<VkSubmitInfo> submits, VkFence fence)
    {
        // All submit infos are pinned together and passed as one batch, with the count taken from
        // submits.Length.
        fixed (VkSubmitInfo* pSubmits = submits)
        {
            // fence is the one Vulkan signals after every batch in this call has completed. A
            // caller typically waits on it with WaitForFences and clears it with ResetFences
            // before reusing it.
            Check(((delegate* unmanaged<VkQueue, int, VkSubmitInfo*, VkFence, VkResult>)handle.Functions.vkQueueSubmit.Invoke)(handle.Handle, submits.Length, pSubmits, fence), "vkQueueSubmit");
        }
    }

    public static void WaitIdle(this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle) =>
        Check(((delegate* unmanaged<VkQueue, VkResult>)handle.Functions.vkQueueWaitIdle.Invoke)(handle.Handle), "vkQueueWaitIdle");

    public static VkQueryPool CreateQueryPool(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkQueryPoolCreateInfo createInfo, VkAllocator? allocator = null)
    {
        VkQueryPool queryPool;
        fixed (VkQueryPoolCreateInfo* pCreateInfo = &createInfo)
        {
            // Same create pattern; query results are later read through GetQueryPoolResults below.
            Check(((delegate* unmanaged<VkDevice, VkQueryPoolCreateInfo*, VkAllocationCallbacks*, VkQueryPool*, VkResult>)handle.Functions.vkCreateQueryPool.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &queryPool), "vkCreateQueryPool");
        }

        return queryPool;
    }

    /// <summary>
    /// vkDestroyQueryPool returns void, so there is nothing to check.
    /// </summary>
    public static void DestroyQueryPool(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkQueryPool queryPool, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkQueryPool, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyQueryPool.Invoke)(handle.Handle, queryPool, allocator.AsPointer());

    public static VkAccelerationStructureKHR CreateAccelerationStructureKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkAccelerationStructureCreateInfoKHR createInfo, VkAllocator? allocator = null)
    {
        VkAccelerationStructureKHR accelerationStructureKHR;
        fixed (VkAccelerationStructureCreateInfoKHR* pCreateInfo = &createInfo)
        {
            // Same create pattern; the structure's GPU address comes from
            // GetAccelerationStructureDeviceAddressKHR below, and its sizes should be taken from
            // GetAccelerationStructureBuildSizesKHR before the backing buffer is made.
            Check(((delegate* unmanaged<VkDevice, VkAccelerationStructureCreateInfoKHR*, VkAllocationCallbacks*, VkAccelerationStructureKHR*, VkResult>)handle.Functions.vkCreateAccelerationStructureKHR.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &accelerationStructureKHR), "vkCreateAccelerationStructureKHR");
        }

        return accelerationStructureKHR;
    }

    public static void DestroyAccelerationStructureKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkAccelerationStructureKHR accelerationStructureKHR, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkAccelerationStructureKHR, VkAllocationCallbacks*, void>)handle.Functions.vkDestroyAccelerationStructureKHR.Invoke)(handle.Handle, accelerationStructureKHR, allocator.AsPointer());

    public static VkSwapchainKHR CreateSwapchainKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkSwapchainCreateInfoKHR createInfo, VkAllocator? allocator = null)
    {
        VkSwapchainKHR swapchainKHR;
        fixed (VkSwapchainCreateInfoKHR* pCreateInfo = &createInfo)
        {
            // Same create pattern; the swapchain's images are then acquired with
            // AcquireNextImageKHR and handed back with PresentKHR.
            Check(((delegate* unmanaged<VkDevice, VkSwapchainCreateInfoKHR*, VkAllocationCallbacks*, VkSwapchainKHR*, VkResult>)handle.Functions.vkCreateSwapchainKHR.Invoke)(handle.Handle, pCreateInfo, allocator.AsPointer(), &swapchainKHR), "vkCreateSwapchainKHR");
        }

        return swapchainKHR;
    }

    /// <summary>
    /// Images returned by the swapchain belong to it and are released with it, but image views made
    /// over them are separate objects and need their own DestroyImageView calls.
    /// </summary>
    public static void DestroySwapchainKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSwapchainKHR swapchainKHR, VkAllocator? allocator = null) =>
        ((delegate* unmanaged<VkDevice, VkSwapchainKHR, VkAllocationCallbacks*, void>)handle.Functions.vkDestroySwapchainKHR.Invoke)(handle.Handle, swapchainKHR, allocator.AsPointer());

    /// <summary>
    /// Reads results of count queries into data, stride bytes apart; NotReady comes back as is.
    /// </summary>
    public static VkResult GetQueryPoolResults(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkQueryPool queryPool, int firstQuery, int queryCount, Span<byte> data, ulong stride, VkQueryResultFlags flags)
    {
        // data is pinned so the driver can write raw result bytes straight into the caller's
        // buffer.
        fixed (byte* pData = data)
        {
            // data.Length is passed as the native byte size. For example, 4 queries with a stride
            // of 8 write 8-byte results at offsets 0, 8, 16 and 24, so data needs 32 bytes.
            return Check(((delegate* unmanaged<VkDevice, VkQueryPool, int, int, nuint, void*, ulong, VkQueryResultFlags, VkResult>)handle.Functions.vkGetQueryPoolResults.Invoke)(handle.Handle, queryPool, firstQuery, queryCount, (nuint)data.Length, pData, stride, flags), "vkGetQueryPoolResults");
        }
    }

    public static void UpdateDescriptorSets(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, ReadOnlySpan<VkWriteDescriptorSet> descriptorWrites, ReadOnlySpan<VkCopyDescriptorSet> descriptorCopies = default)
    {
        // With the default descriptorCopies, the empty span pins to null and the copy count is 0.
        // vkUpdateDescriptorSets returns void, so neither writes nor copies are checked.
        fixed (VkWriteDescriptorSet* pDescriptorWrites = descriptorWrites)
        fixed (VkCopyDescriptorSet* pDescriptorCopies = descriptorCopies)
        {
            ((delegate* unmanaged<VkDevice, int, VkWriteDescriptorSet*, int, VkCopyDescriptorSet*, void>)handle.Functions.vkUpdateDescriptorSets.Invoke)(handle.Handle, descriptorWrites.Length, pDescriptorWrites, descriptorCopies.Length, pDescriptorCopies);
        }
    }

    public static VkDeviceAddress GetBufferDeviceAddress(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkBufferDeviceAddressInfo info)
    {
        fixed (VkBufferDeviceAddressInfo* pInfo = &info)
        {
            // The native function returns the address itself rather than a VkResult, so there is
            // no Check; the buffer must have been created with device-address usage for Vulkan to
            // allow this query.
            return ((delegate* unmanaged<VkDevice, VkBufferDeviceAddressInfo*, VkDeviceAddress>)handle.Functions.vkGetBufferDeviceAddress.Invoke)(handle.Handle, pInfo);
        }
    }

    /// <summary>
    /// Acquires the next presentable image; a negative timeout waits without limit. Error codes
    /// throw, SuboptimalKHR, Timeout and NotReady are returned.
    /// </summary>
    public static VkResult AcquireNextImageKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkSwapchainKHR swapchain, long timeout, VkSemaphore semaphore, VkFence fence, out int imageIndex)
    {
        int index;
        // The signed timeout is cast to ulong, so -1 becomes ulong.MaxValue
        // (18446744073709551615), while 1_000_000 stays one million nanoseconds. The index is
        // written to a local because taking the address of an out parameter would need a fixed
        // block.
        var result = Check(((delegate* unmanaged<VkDevice, VkSwapchainKHR, ulong, VkSemaphore, VkFence, int*, VkResult>)handle.Functions.vkAcquireNextImageKHR.Invoke)(handle.Handle, swapchain, (ulong)timeout, semaphore, fence, &index), "vkAcquireNextImageKHR");
        // This is reached only if Check returns, so imageIndex always holds the driver's value
        // whenever the method returns normally.
        imageIndex = index;
        return result;
    }

    public static VkResult PresentKHR(this VulkanHandleWrapper<VkQueue, VkDevice.FunctionTable> handle, in VkPresentInfoKHR presentInfo)
    {
        fixed (VkPresentInfoKHR* pPresentInfo = &presentInfo)
        {
            // presentInfo, and the swapchains, image indices and semaphores it points to, must
            // stay valid until this call returns. The checked result is returned, so callers can
            // react to non-error codes.
            return Check(((delegate* unmanaged<VkQueue, VkPresentInfoKHR*, VkResult>)handle.Functions.vkQueuePresentKHR.Invoke)(handle.Handle, pPresentInfo), "vkQueuePresentKHR");
        }
    }

    public static void SetHdrMetadataEXT(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, ReadOnlySpan<VkSwapchainKHR> swapchains, ReadOnlySpan<VkHdrMetadataEXT> metadata)
    {
        // Only swapchains.Length is passed, so metadata must have at least that many entries.
        // Entries pair by index, so metadata[i] applies to swapchains[i].
        fixed (VkSwapchainKHR* pSwapchains = swapchains)
        fixed (VkHdrMetadataEXT* pMetadata = metadata)
        {
            ((delegate* unmanaged<VkDevice, int, VkSwapchainKHR*, VkHdrMetadataEXT*, void>)handle.Functions.vkSetHdrMetadataEXT.Invoke)(handle.Handle, swapchains.Length, pSwapchains, pMetadata);
        }
    }

    public static void GetAccelerationStructureBuildSizesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkAccelerationStructureBuildTypeKHR buildType, in VkAccelerationStructureBuildGeometryInfoKHR buildInfo, ReadOnlySpan<int> maxPrimitiveCounts, ref VkAccelerationStructureBuildSizesInfoKHR sizeInfo)
    {
        // buildInfo, the counts and the output struct are all pinned for the call. Vulkan expects
        // one maximum primitive count per geometry in buildInfo, so maxPrimitiveCounts must match
        // its geometry count.
        fixed (VkAccelerationStructureBuildGeometryInfoKHR* pBuildInfo = &buildInfo)
        fixed (int* pMaxPrimitiveCounts = maxPrimitiveCounts)
        fixed (VkAccelerationStructureBuildSizesInfoKHR* pSizeInfo = &sizeInfo)
        {
            ((delegate* unmanaged<VkDevice, VkAccelerationStructureBuildTypeKHR, VkAccelerationStructureBuildGeometryInfoKHR*, int*, VkAccelerationStructureBuildSizesInfoKHR*, void>)handle.Functions.vkGetAccelerationStructureBuildSizesKHR.Invoke)(handle.Handle, buildType, pBuildInfo, pMaxPrimitiveCounts, pSizeInfo);
        }
    }

    public static VkDeviceAddress GetAccelerationStructureDeviceAddressKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, in VkAccelerationStructureDeviceAddressInfoKHR info)
    {
        fixed (VkAccelerationStructureDeviceAddressInfoKHR* pInfo = &info)
        {
            // Like GetBufferDeviceAddress, this returns the address directly; there is no VkResult
            // to check.
            return ((delegate* unmanaged<VkDevice, VkAccelerationStructureDeviceAddressInfoKHR*, VkDeviceAddress>)handle.Functions.vkGetAccelerationStructureDeviceAddressKHR.Invoke)(handle.Handle, pInfo);
        }
    }

    public static void CreateRayTracingPipelinesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkDeferredOperationKHR deferredOperation, VkPipelineCache pipelineCache, ReadOnlySpan<VkRayTracingPipelineCreateInfoKHR> createInfos, Span<VkPipeline> pipelines, VkAllocator? allocator = null)
    {
        // Both spans are pinned for the call; the count passed is createInfos.Length only.
        fixed (VkRayTracingPipelineCreateInfoKHR* pCreateInfos = createInfos)
        fixed (VkPipeline* pPipelines = pipelines)
        {
            // pipelines must hold at least createInfos.Length entries. Unlike
            // CreateGraphicsPipelines, the checked result is discarded, so callers cannot see
            // non-error codes here.
            Check(((delegate* unmanaged<VkDevice, VkDeferredOperationKHR, VkPipelineCache, int, VkRayTracingPipelineCreateInfoKHR*, VkAllocationCallbacks*, VkPipeline*, VkResult>)handle.Functions.vkCreateRayTracingPipelinesKHR.Invoke)(handle.Handle, deferredOperation, pipelineCache, createInfos.Length, pCreateInfos, allocator.AsPointer(), pPipelines), "vkCreateRayTracingPipelinesKHR");
        }
    }

    /// <summary>
    /// Writes the shader handles of groupCount groups from firstGroup into data.
    /// </summary>
    public static void GetRayTracingShaderGroupHandlesKHR(this VulkanHandleWrapper<VkDevice, VkDevice.FunctionTable> handle, VkPipeline pipeline, int firstGroup, int groupCount, Span<byte> data)
    {
        // data is pinned so the handles are copied straight into the caller's buffer.
        fixed (byte* pData = data)
        {
            // data.Length is passed as the native byte size and must cover groupCount handles:
            // with a 32-byte handle size, 3 groups need 96 bytes, with group i at offset i times
            // 32.
            Check(((delegate* unmanaged<VkDevice, VkPipeline, int, int, nuint, void*, VkResult>)handle.Functions.vkGetRayTracingShaderGroupHandlesKHR.Invoke)(handle.Handle, pipeline, firstGroup, groupCount, (nuint)data.Length, pData), "vkGetRayTracingShaderGroupHandlesKHR");
        }
    }
}
