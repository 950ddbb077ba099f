/*
 * Holds rendering resources shared across systems: a transient uniform buffer split into one 4 MB
 * region per frame in flight, and a general-purpose descriptor pool. OnFrameEnd advances the frame
 * index in a cycle and tells the buffer which region to use next. Rebuild resets the buffer.
 * Dispose destroys the pool and the buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using Core;
using DORDEREN;

namespace RenderCore.Systems;

public class RenderGlobals : IDisposable
{ 
    public static readonly ByteSize TransientBufferSizePerFrame = ByteSize.FromMegabytes(4);
    
    public TransientVkBuffer TransientUniformBuffer { get; }
    
    public DescriptorPoolEx DescriptorPool { get; }
    public DorderenVmaAllocator Allocator { get; }
    public int CurrentFrame { get; private set; }
    
    protected IVulkanContext VulkanContext { get; }

    public RenderGlobals(IVulkanContext vk)
    {
        VulkanContext = vk;
        Allocator = vk.Allocator;

        // For example, with 3 frames in flight the buffer is 12 MB. Sub-allocations are aligned to
        // the device's minimum uniform buffer offset alignment.
        ByteSize totalBufferSize = TransientBufferSizePerFrame * vk.RenderContext.FramesInFlight;
        TransientUniformBuffer = new TransientVkBuffer(
            vk, 
            totalBufferSize,
            (ByteSize)vk.GetLimits().MinUniformBufferOffsetAlignment,
            vk.Allocator,
            VkBufferUsageFlags.UniformBuffer
        );
        
        // The pool allows up to 512 sets and up to 512 descriptors of each listed type, shared
        // among all sets drawn from it.
        const int POOL_MAX_NUM_SETS = 512;
        var psizes = new List<VkDescriptorPoolSize>
        {
            new () // Generic uniform buffers
            {
                Type = VkDescriptorType.UniformBuffer,
                DescriptorCount = POOL_MAX_NUM_SETS,
            },
            new ()
            {
                Type = VkDescriptorType.UniformBufferDynamic,
                DescriptorCount = POOL_MAX_NUM_SETS,
            },
            new ()
            {
                Type = VkDescriptorType.StorageBuffer,
                DescriptorCount = POOL_MAX_NUM_SETS,
            },
            new ()
            {
                Type = VkDescriptorType.StorageBufferDynamic,
                DescriptorCount = POOL_MAX_NUM_SETS
            },
            new ()
            {
                Type = VkDescriptorType.CombinedImageSampler,
                DescriptorCount = POOL_MAX_NUM_SETS
            },
            new()
            {
                Type = VkDescriptorType.StorageImage,
                DescriptorCount = POOL_MAX_NUM_SETS,
            }
        };

        // NOTE: This should really be somewhere else
        if (vk is DORDERENDeviceContextEx { RayQueriesSupported: true })
        {
            // Acceleration-structure descriptors are reserved only when the context is a
            // DORDERENDeviceContextEx that reports ray query support.
            psizes.Add(new VkDescriptorPoolSize()
            { 
                Type = VkDescriptorType.AccelerationStructureKHR,
                DescriptorCount = POOL_MAX_NUM_SETS,
            });
        }
      
        var poolInfo = new DescriptorPoolEx.CreateInfo
        {
            MaxSets = POOL_MAX_NUM_SETS,
            Flags =
                VkDescriptorPoolCreateFlags.
                    FreeDescriptorSet, // Would be useful in the case of swapable shader pipelines, so you can free up resources for pipelines that aren't used anymore 
            PoolSizes = psizes.ToArray()
        };

        DescriptorPool = vk.Device.CreateDescriptorPool(poolInfo);
    }
    public void Rebuild(IVulkanContext vk)
    {
        // Only the transient buffer is reset. CurrentFrame and the descriptor pool are left as
        // they are.
        TransientUniformBuffer.Reset();;
    }
    public void OnFrameEnd()
    {
        // Wraps around after the last frame in flight. For example, with 3 frames, 2 becomes 0.
        CurrentFrame = (CurrentFrame + 1) % VulkanContext.RenderContext.FramesInFlight;
        TransientUniformBuffer.ResetForSwapchain(CurrentFrame, VulkanContext.RenderContext.FramesInFlight);
    }
    public void Dispose()
    {
        // Free all resources locally owned by the render globals
        VulkanContext.Device.DestroyDescriptorPool(DescriptorPool);
        TransientUniformBuffer.Dispose();
    }
}
