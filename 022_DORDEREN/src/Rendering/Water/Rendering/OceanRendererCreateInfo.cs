/*
 * Builds the culling compute shader's descriptor layout, its pool and one set per frame. Binding 0
 * is a dynamic uniform buffer and bindings 1 to 3 are storage buffers. The pool allows exactly one
 * set per frame.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using RenderCore;
using static Ellatix.ByteSize;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer
{
    private void CreateCullingDescriptors(Core.Renderer renderer, Device device)
    {
        const VkDescriptorPoolCreateFlags poolFlags = VkDescriptorPoolCreateFlags.FreeDescriptorSet | VkDescriptorPoolCreateFlags.AllowOverallocationPoolsNV; // We'll be freeing frame resources so we need to be able to free descriptor sets

        // These per-set counts size both the layout bindings and the pool below.
        var maxCommonStorageBuffers = 1;
        var maxVertexSampledBuffers = 1;
        var maxIndexBuffers = 1;

        _cullingDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = [
                new VkDescriptorSetLayoutBinding
                {
                    // Binding numbers must match the culling compute shader. The culling data
                    // is one slot per frame, picked by the dynamic offset PerformCulling binds.
                    Binding = 0,
                    DescriptorType = VkDescriptorType.UniformBufferDynamic,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Compute,
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 1,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = maxVertexSampledBuffers,
                    StageFlags = VkShaderStageFlags.Compute,
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 2,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = maxIndexBuffers,
                    StageFlags = VkShaderStageFlags.Compute,
                },
                new VkDescriptorSetLayoutBinding
                {
                    Binding = 3,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = maxCommonStorageBuffers,
                    StageFlags = VkShaderStageFlags.Compute,
                },
            ]
        });

        // Exactly one culling set per frame in flight.
        var maxSets = _frameCount;

        // One entry per type: the pool's budget draws only on a type's first entry.
        var poolSize = new VkDescriptorPoolSize[]
        {
            new()
            {
                // For example, 3 frames give 3 dynamic uniform descriptors and 3 * 3 = 9 storage
                // buffer descriptors.
                DescriptorCount = maxSets,
                Type = VkDescriptorType.UniformBufferDynamic
            },
            new()
            {
                DescriptorCount = maxSets * (maxVertexSampledBuffers + maxIndexBuffers + maxCommonStorageBuffers),
                Type = VkDescriptorType.StorageBuffer
            }
        };

        _cullingDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo()
        {
            MaxSets = maxSets,
            Flags = poolFlags,
            PoolSizes = poolSize
        });

        // All per-frame sets are allocated at once, filling the array by frame index.
        _cullingDescriptorSet = new VkDescriptorSet[_frameCount];
        device.AllocateDescriptorSets(_cullingDescriptorPool, _cullingDescriptorSetLayout, _cullingDescriptorSet);
    }
}
