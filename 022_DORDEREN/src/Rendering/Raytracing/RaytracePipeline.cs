/*
 * Builds and owns a Vulkan ray tracing pipeline with its pipeline layout, its own descriptor set
 * and three shader binding tables for the raygen, miss and hit groups. The constructor first
 * compiles five shaders and creates the pipeline. It then queries the device's handle size and
 * alignment and copies the group handles into the tables. Last, it allocates and fills a
 * descriptor set from the images and buffers in a CreateInfo copy kept in _createInfo. Rebuild
 * tears all of these down and repeats the same steps from that stored copy, so changes made
 * through UpdatePrePassImages or to game settings only take effect then. UpdateInstanceBuffer
 * patches one binding of the live set without a rebuild.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using Ellatix.ShaderCApi;

namespace DORDEREN.Rendering.Raytracing;

/// <summary>
/// Disposing or rebuilding releases the pipeline, pipeline layout, set layout and binding tables
/// this instance created. The descriptor pool and render system come from the caller.
/// </summary>
public class RaytracePipeline : IDisposable
{
    /// <summary>
    /// Sets the length of Lights and the light buffer range bound at binding 8. It is also used as
    /// the binding number of the translucent normal image, so changing it moves that binding in
    /// both the layout and the descriptor write.
    /// </summary>
    public const int MAX_LIGHTS = 16;

    /// <summary>
    /// Recreated by Rebuild. The shader binding tables hold handles read from this pipeline, so
    /// they are always rebuilt with it.
    /// </summary>
    private VkPipeline _pipeline;
    private VkPipelineLayout _pipelineLayout;

    /// <summary>
    /// Allocated from _descriptorPool against _descriptorSetLayout. Rebuild frees it and allocates
    /// a new one, because the layout it was made for is destroyed.
    /// </summary>
    private VkDescriptorSet _descriptorSet;

    private DescriptorSetLayoutEx  _descriptorSetLayout;

    /// <summary>
    /// Holds the Raygen, Miss and Hit tables. The Miss table has two entries and the other two have
    /// one each.
    /// </summary>
    private RaytracingRendererUtils.ShaderBindingTablesData _shaderBindingTables;
    private readonly IGlobalRenderSystem _renderContext;
    private readonly DescriptorPoolEx _descriptorPool;
    /// <summary>
    /// Private copy of the constructor's CreateInfo. Rebuild reads every image, buffer and system
    /// from it, and UpdatePrePassImages writes into it.
    /// </summary>
    private CreateInfo _createInfo;

    private IImageView OpaqueDepthImage => _createInfo.OpaqueDepthImage;

    /// <summary>
    /// Only stores the new views in _createInfo. The current descriptor set keeps pointing at the
    /// old views until Rebuild allocates and writes a fresh set.
    /// </summary>
    public void UpdatePrePassImages(
        IImageView opaqueNormal,
        IImageView opaqueDepth,
        IImageView translucentNormal,
        IImageView translucentDepth)
    {
        _createInfo.OpaqueNormalImage = opaqueNormal;
        _createInfo.OpaqueDepthImage = opaqueDepth;
        _createInfo.TranslucentNormalImage = translucentNormal;
        _createInfo.TranslucentDepthImage = translucentDepth;
    }

    /// <summary>
    /// The order matters: the pipeline must exist before its group handles can be read into the
    /// binding tables, and the set layout made by CreateRayTracingPipeline is needed to allocate
    /// the descriptor set.
    /// </summary>
    public unsafe RaytracePipeline(IGlobalRenderSystem renderContext, in CreateInfo createInfo, DescriptorPoolEx descriptorPool)
    {
        _descriptorPool = descriptorPool;
        _renderContext = renderContext;
        _createInfo = createInfo;
        
        CreateRayTracingPipeline(in createInfo, out _descriptorSetLayout, out _pipelineLayout, out _pipeline, out var shaderGroups);

        // Chained through Next so that one GetProperties2 call fills the ray tracing limits. Of
        // these, the handle size and alignment are used for the binding tables.
        VkPhysicalDeviceRayTracingPipelinePropertiesKHR rtPipelineProperties = new();
        VkPhysicalDeviceProperties2 deviceProperties = new()
        {
            Next = &rtPipelineProperties
        };
        VkInstanceExtensions.GetProperties2(_renderContext.DeviceContext.PhysicalDevice, ref deviceProperties);
        
        var device = _renderContext.DeviceContext.Device;
        CreateShaderBindingTables(device, createInfo.BufferAllocator, in rtPipelineProperties, _pipeline, shaderGroups, out  _shaderBindingTables.Raygen, out _shaderBindingTables.Miss, out _shaderBindingTables.Hit);

        CreateDescriptorSets(device, in createInfo, descriptorPool, _descriptorSetLayout, out _descriptorSet);
    }
    
    /// <summary>
    /// Destroys the pipeline objects and tables this instance created. The descriptor pool passed
    /// in is left to its owner.
    /// </summary>
    public void Dispose()
    {
        var device = _renderContext.DeviceContext.Device;
        
        device.DestroyPipeline(_pipeline);
        device.DestroyPipelineLayout(_pipelineLayout);
        device.DestroyDescriptorSetLayout(_descriptorSetLayout);    
        
        
        _shaderBindingTables.Raygen.Dispose();
        _shaderBindingTables.Miss.Dispose();
        _shaderBindingTables.Hit.Dispose();
    }
    
    /// <summary>
    /// Creates the set 0 layout, a five-set pipeline layout, specialization data for the raygen
    /// shader, the shader stages and four shader groups. It returns the groups so the caller can
    /// read their handles into the binding tables.
    /// </summary>
    private unsafe void CreateRayTracingPipeline(
        in CreateInfo createInfo, 
        out DescriptorSetLayoutEx descriptorSetLayout, 
        out VkPipelineLayout pipelineLayout, 
        out VkPipeline pipeline, 
        out VkRayTracingShaderGroupCreateInfoKHR[] shaderGroups)
    {
        DeviceEx device = _renderContext.DeviceContext.Device;

        // DescriptorSetLayouts
        {
            // Bindings are listed out of numeric order. Each binding number and descriptor type
            // must match the shaders and the writes in CreateDescriptorSets. Binding 6 and
            // bindings 9 to 12 are not declared.
            Span<VkDescriptorSetLayoutBinding> layoutBindings =
            [          
                // 0: TLAS
                new()
                {
                    // Visible to the raygen and both hit stages, so any of them can trace against
                    // the acceleration structure.
                    Binding = 0,
                    DescriptorType = VkDescriptorType.AccelerationStructureKHR,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR | VkShaderStageFlags.AnyHitKHR | VkShaderStageFlags.ClosestHitKHR
                },
                // 1: Indirect Lighting Image
                new()
                {
                    Binding = 1,
                    DescriptorType = VkDescriptorType.StorageImage,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR
                },
                // 7: Reflection Image
                new()
                {
                    Binding = 7,
                    DescriptorType = VkDescriptorType.StorageImage,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR
                },
                // 13: Direct Lighting Image
                new()
                {
                    Binding = 13,
                    DescriptorType = VkDescriptorType.StorageImage,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR
                },
                // 14: Normal Image
                new()
                {
                    Binding = 14,
                    DescriptorType = VkDescriptorType.StorageImage,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR 
                },
                // 15: Depth Image
                new()
                {
                    Binding = 15,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR 
                },
                // 16: Translucent Normal Image
                new()
                {
                    Binding = MAX_LIGHTS,
                    DescriptorType = VkDescriptorType.StorageImage,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR 
                },
                // 17: Translucent Depth Image
                new()
                {
                    Binding = 17,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR 
                },
                // 18: Translucent Reflection Image
                new()
                {
                    Binding = 18,
                    DescriptorType = VkDescriptorType.StorageImage, 
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR 
                },
                // 2: Uniforms
                new()
                {
                    Binding = 2,
                    DescriptorType = VkDescriptorType.UniformBufferDynamic,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR | VkShaderStageFlags.AnyHitKHR |
                                 VkShaderStageFlags.ClosestHitKHR | VkShaderStageFlags.MissKHR
                },
                // 3: Vertex Buffer
                new()
                {
                    Binding = 3,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.AnyHitKHR | VkShaderStageFlags.ClosestHitKHR
                },
                // 4: Index Buffer
                new()
                {
                    Binding = 4,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.AnyHitKHR | VkShaderStageFlags.ClosestHitKHR
                },
                // 5: INstance Data
                new()
                {
                    Binding = 5,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.AnyHitKHR | VkShaderStageFlags.ClosestHitKHR
                },
                // 8: Light Uniform
                new()
                {
                    Binding = 8,
                    DescriptorType = VkDescriptorType.UniformBufferDynamic,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.RaygenKHR
                },
            ];
            // Returned through the out parameter because Rebuild and Dispose destroy it later.
            descriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings = layoutBindings
            });
        }
        
        // The array index is the set number: this pipeline's own layout is set 0, textures are set
        // 1, materials set 2, the TLAS system set 3 and lights set 4. Sets bound when tracing must
        // follow this order.
        VkDescriptorSetLayout[] layouts = [
            descriptorSetLayout,
            createInfo.TextureSystem.DescriptorSetLayout,
            createInfo.MaterialSystem.DescriptorSetLayout,
            ((IDescriptorSetLayoutWrapper)createInfo.TlasSystem).DescriptorSetLayout,
            createInfo.LightSystem.DescriptorSetLayout
        ];
        
        pipelineLayout = device.CreatePipelineLayout(layouts);

        // Specialisation logic
        VkSpecializationInfo spezInfo;
        {
            // Three int constants are packed back to back: IDs 0, 1 and 2 sit at byte offsets 0, 4
            // and 8, each 4 bytes, making a 12-byte block. The stack memory lives until the method
            // returns, which is after the pipeline has been created from it.
            VkSpecializationMapEntry* mapEntries = stackalloc VkSpecializationMapEntry[3];
            mapEntries[0] = new VkSpecializationMapEntry
            {
                ConstantID = 0,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<int>()
            };
            mapEntries[1] = new VkSpecializationMapEntry
            {
                ConstantID = 1,
                Offset = ByteSize.Of<int>(),
                Size = ByteSize.Of<int>()
            };
            mapEntries[2] = new VkSpecializationMapEntry
            {
                ConstantID = 2,
                Offset = 2 * ByteSize.Of<int>(),
                Size = ByteSize.Of<int>()
            };
            
            int* data = stackalloc int[3];
            // These values are read from GameSettings at build time, so a settings change reaches
            // the shaders only through Rebuild.
            data[0] = GameSettings.Current.Graphics.RaytracedReflectionBounces;
            data[1] = GameSettings.Current.Graphics.RaytracedIndirectLightingBounces;
            data[2] = GameSettings.Current.Graphics.RaytracedIndirectLightingSamples;
            
            
            spezInfo = new VkSpecializationInfo
            {
                MapEntryCount = 3,
                MapEntries = mapEntries,
                DataSize = 3 * ByteSize.Of<int>(),
                Data = data
            };
        }
        
        // Shaders
        var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        // Vulkan ray tracing pipelines need SPIR-V 1.4 or newer.
        compileOptions.SetTargetSpirv(SpirvVersion.V14);

        // The position of each file in this list is its stage index, which the shader groups below
        // refer to: raygen is 0, miss 1, shadow miss 2, closest hit 3 and any hit 4.
        Span<string> shaders =
        [
            "Content/Core/Shaders/Raytracing/raygen.rgen",
            "Content/Core/Shaders/Raytracing/miss.rmiss",
            "Content/Core/Shaders/Raytracing/shadow.rmiss",
            "Content/Core/Shaders/Raytracing/closesthit.rchit",
            "Content/Core/Shaders/Raytracing/alphaHit.rahit",
        ];

        using ShaderStages shaderStages = device.CreateShaderStages(shaders, compileOptions);
        // Attaches the specialization data only to stage 0, the raygen shader, since it is first
        // in the list above.
        shaderStages[..][0].SpecializationInfo = &spezInfo;
        
        
        
        // The group order fixes the handle order read back in CreateShaderBindingTables. Group 0
        // goes to the raygen table, groups 1 and 2 to the two miss entries, and group 3 to the hit
        // table.
        shaderGroups =
        [
            new()
            {
                // General groups use only GeneralShader, and every other shader slot is set to
                // SHADER_UNUSED_KHR. The triangles hit group below pairs closest hit stage 3 with
                // any hit stage 4.
                Type = VkRayTracingShaderGroupTypeKHR.General, GeneralShader = 0, ClosestHitShader = VK.SHADER_UNUSED_KHR, AnyHitShader =  VK.SHADER_UNUSED_KHR, IntersectionShader =  VK.SHADER_UNUSED_KHR
            },
            new()
            {
                Type = VkRayTracingShaderGroupTypeKHR.General, GeneralShader = 1, ClosestHitShader = VK.SHADER_UNUSED_KHR, AnyHitShader =  VK.SHADER_UNUSED_KHR, IntersectionShader =  VK.SHADER_UNUSED_KHR
            },
            new()
            {
                Type = VkRayTracingShaderGroupTypeKHR.General, GeneralShader = 2, ClosestHitShader = VK.SHADER_UNUSED_KHR, AnyHitShader =  VK.SHADER_UNUSED_KHR, IntersectionShader =  VK.SHADER_UNUSED_KHR
            },
            new()
            {
                Type = VkRayTracingShaderGroupTypeKHR.TrianglesHitGroup, GeneralShader = VK.SHADER_UNUSED_KHR, ClosestHitShader = 3, AnyHitShader = 4, IntersectionShader = VK.SHADER_UNUSED_KHR
            }
        ];
        
        // Pins the managed array so the create info can hold a raw pointer to it while the
        // pipeline is created.
        fixed (VkRayTracingShaderGroupCreateInfoKHR* shaderGroupPtr = shaderGroups)
        {
            // MaxPipelineRayRecursionDepth 4 caps how deeply traceRay calls may nest from inside
            // ray shaders.
            VkRayTracingPipelineCreateInfoKHR rayTracingPipelineCreateInfo = new()
            {
                StageCount = shaderStages.Count,
                Stages = shaderStages,
                GroupCount = shaderGroups.Length,
                Groups = shaderGroupPtr,
                MaxPipelineRayRecursionDepth = 4,
                Layout = pipelineLayout
            };
            VkPipeline[] vkPipelines = [ new() ];
            device.CreateRayTracingPipelinesKHR(default, default, [ rayTracingPipelineCreateInfo ], pipelines: vkPipelines);
            // Exactly one create info is passed, so the single array element receives the new
            // pipeline.
            pipeline = vkPipelines[0];
        }
    }

   /// <summary>
   /// Reads every group handle from the pipeline into a scratch buffer, then creates three tables
   /// and copies the handles in. Raygen gets one handle, miss gets two and hit gets one.
   /// </summary>
   private static unsafe void CreateShaderBindingTables(
        Device device, 
        IBufferAllocator allocator,
        in VkPhysicalDeviceRayTracingPipelinePropertiesKHR pipelineProperties,
        VkPipeline pipeline, 
        in ReadOnlySpan<VkRayTracingShaderGroupCreateInfoKHR> shaderGroups,
        out RaytracingRendererUtils.ShaderBindingTable raygen,
        out RaytracingRendererUtils.ShaderBindingTable miss,
        out RaytracingRendererUtils.ShaderBindingTable hit)
    {
        // Only the handle's own bytes are copied for each entry, not the padded stride.
        ByteSize32 progSize = pipelineProperties.ShaderGroupHandleSize;
        // The handle size rounded up to the group handle alignment. It is the stride for reading
        // the scratch buffer and for placing the second miss entry. For example, a 32-byte handle
        // with 32-byte alignment gives a 32-byte stride.
        var groupAlignedSize = pipelineProperties.ShaderGroupHandleSize.AlignTo(pipelineProperties.ShaderGroupHandleAlignment);
        
        int sbtSize = shaderGroups.Length;
        // One stride per group. With four groups and a 32-byte stride this is 128 bytes, and
        // handle 2 starts at byte 64.
        var streamDataSize = sbtSize * groupAlignedSize;
        Span<byte> shaderHandleStorage = Mem.Alloc<byte>(ElementCount.Of((ulong)streamDataSize));
        
        // Fetches the handles for groups 0 through sbtSize - 1 in a single call.
        device.GetRayTracingShaderGroupHandlesKHR(pipeline, 0, sbtSize, shaderHandleStorage);
        
        // Each table gets the ray tracing properties and an entry count. The count must cover the
        // handles copied into it below.
        raygen = new(
            "Sbt_Raygen",
            device,
            allocator,
            in pipelineProperties, 
            ElementCount.Of(1ul));
        
        // Two entries, for groups 1 and 2: the miss.rmiss and shadow.rmiss shaders.
        miss = new (
            "Sbt_Miss",
            device,
            allocator,
            in pipelineProperties,
            ElementCount.Of(2ul));
        
        
        hit = new(
            "Sbt_Hit",
            device,
            allocator,
            in pipelineProperties, 
            ElementCount.Of(1ul));
    
        // Pins the scratch span so its bytes can be addressed by raw pointer during the copies.
        fixed (byte* shaderHandleStoragePtr = &shaderHandleStorage.GetPinnableReference())
        {
            Mem.Copy(shaderHandleStoragePtr, raygen.MappedMemory.MapPtr, progSize);
            Mem.Copy(shaderHandleStoragePtr + groupAlignedSize, miss.MappedMemory.MapPtr, progSize);
            // The second miss entry goes one stride into the miss table, so the table holds group
            // 1 and then group 2.
            Mem.Copy(shaderHandleStoragePtr + groupAlignedSize * 2, (byte*)miss.MappedMemory.MapPtr + groupAlignedSize, progSize);
            Mem.Copy(shaderHandleStoragePtr + groupAlignedSize * 3, hit.MappedMemory.MapPtr, progSize);
        }
    
        // Frees the scratch buffer once the handles have been copied into the tables' mapped
        // memory.
        Mem.Free(shaderHandleStorage);
    }

    /// <summary>
    /// Recreated shader pipelines from raytracing shaders.
    /// </summary>
    public unsafe void Rebuild()
    {
        // Destroys and recreates in the same order as Dispose and the constructor. The pipeline
        // and tables must go together because the tables hold handles from the old pipeline.
        DeviceEx device = _renderContext.DeviceContext.Device;
        // Destroy existing
        device.DestroyPipeline(_pipeline);
        device.DestroyPipelineLayout(_pipelineLayout);
        device.DestroyDescriptorSetLayout(_descriptorSetLayout);    
        
        _shaderBindingTables.Raygen.Dispose();
        _shaderBindingTables.Miss.Dispose();
        _shaderBindingTables.Hit.Dispose();

        // Recreate
        CreateRayTracingPipeline(in _createInfo, out _descriptorSetLayout, out _pipelineLayout, out _pipeline, out var shaderGroups);

        VkPhysicalDeviceRayTracingPipelinePropertiesKHR rtPipelineProperties = new();
        VkPhysicalDeviceProperties2 deviceProperties = new()
        {
            Next = &rtPipelineProperties
        };
        VkInstanceExtensions.GetProperties2(_renderContext.DeviceContext.PhysicalDevice, ref deviceProperties);

        // The properties are queried again here, so the new tables follow the same handle size and
        // alignment as the first ones.
        CreateShaderBindingTables(device, _createInfo.BufferAllocator, in rtPipelineProperties, _pipeline, shaderGroups, out  _shaderBindingTables.Raygen, out _shaderBindingTables.Miss, out _shaderBindingTables.Hit);
        
        // The old set was built for the destroyed layout, so it is returned to the pool before a
        // set is allocated for the new layout.
        device.FreeDescriptorSets(_descriptorPool, [_descriptorSet]);
        CreateDescriptorSets(device, in _createInfo, _descriptorPool, _descriptorSetLayout, out _descriptorSet);
    }

    /// <summary>
    /// Rewrites only binding 5 of the current set so it points at a new instance data buffer,
    /// covering the buffer's whole size. The other bindings stay as they were.
    /// </summary>
    public unsafe void UpdateInstanceBuffer(VkBuffer newBuffer)
    {
        DeviceEx device = _renderContext.DeviceContext.Device;
        
        VkDescriptorBufferInfo instanceBufferInfo = new()
        {
            Buffer = newBuffer,
            Range =  VK.WHOLE_SIZE
        };
            
        VkWriteDescriptorSet setData = new()
        {
            DstSet = _descriptorSet,
            DstBinding = 5,
            DescriptorCount = 1,
            DescriptorType = VkDescriptorType.StorageBuffer,
            BufferInfo = &instanceBufferInfo
        };
            
        device.UpdateDescriptorSets([setData]);
    }

   /// <summary>
   /// Allocates a set for the given layout and writes each declared binding except 0. Binding 0,
   /// the acceleration structure, gets no write here.
   /// </summary>
   private unsafe void CreateDescriptorSets(
        Device device,
        in CreateInfo createInfo,
        DescriptorPoolEx descriptorPool, 
        DescriptorSetLayoutEx descriptorSetLayout, 
        out VkDescriptorSet descriptorSet)
    {
        descriptorSet = device.AllocateDescriptorSet(descriptorPool, descriptorSetLayout);
        
        // Output and normal images are bound as storage images, which shaders access in the
        // General layout.
        VkDescriptorImageInfo indirectLightningInfo = new()
        {
            ImageView = createInfo.OpaqueIndirectLightingImage.ImageView,
            ImageLayout = VkImageLayout.General
        };
        
        VkDescriptorImageInfo reflectionInfo = new()
        {
            ImageView = createInfo.OpaqueReflectionImage.ImageView,
            ImageLayout = VkImageLayout.General
        };
        
        VkDescriptorImageInfo directLightingInfo = new()
        {
            ImageView = createInfo.OpaqueDirectLightingImage.ImageView,
            ImageLayout = VkImageLayout.General
        };
        
        VkDescriptorImageInfo translucentReflectionInfo = new()
        {
            ImageView = createInfo.TranslucentReflectionImage.ImageView,
            ImageLayout = VkImageLayout.General
        };

        VkDescriptorImageInfo normalInfo = new()
        {
            ImageView = createInfo.OpaqueNormalImage.ImageView,
            ImageLayout = VkImageLayout.General
        };
        
        // Depth images are read through a sampler in a read-only depth layout, sharing the prepass
        // sampler from PartModelRenderer.
        VkDescriptorImageInfo depthInfo = new()
        {
            ImageView = createInfo.OpaqueDepthImage.ImageView,
            ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
            Sampler = PartModelRenderer.PrePassData.Sampler
        };
        
        VkDescriptorImageInfo translucentNormalInfo = new()
        {
            ImageView = createInfo.TranslucentNormalImage.ImageView,
            ImageLayout = VkImageLayout.General
        };
        
        VkDescriptorImageInfo translucentDepthInfo = new()
        {
            ImageView = createInfo.TranslucentDepthImage.ImageView,
            ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
            Sampler = PartModelRenderer.PrePassData.Sampler
        };
        
        // Creates one buffer info per vertex buffer, each covering the whole buffer. The count
        // written to binding 3 is the array length, and the stack space lasts until the update
        // call below.
        VkDescriptorBufferInfo* vertexBuffersInfo = stackalloc VkDescriptorBufferInfo[createInfo.VertexBuffers.Length];
        for (int i = 0; i < createInfo.VertexBuffers.Length; i++)
        {
            vertexBuffersInfo[i] = new()
            {
                Buffer = createInfo.VertexBuffers[i],
                Range =  VK.WHOLE_SIZE
            };
        }
        
        VkDescriptorBufferInfo* indexBuffersInfo = stackalloc VkDescriptorBufferInfo[createInfo.IndexBuffers.Length];
        for (int i = 0; i < createInfo.IndexBuffers.Length; i++)
        {
            indexBuffersInfo[i] = new()
            {
                Buffer = createInfo.IndexBuffers[i],
                Range =  VK.WHOLE_SIZE
            };
        }

        // The instance buffer is read from the TLAS system now. If that buffer is later replaced,
        // UpdateInstanceBuffer rebinds it.
        VkDescriptorBufferInfo instanceBufferInfo = new()
        {
            Buffer = createInfo.TlasSystem.GetInstanceBuffer(),
            Range =  VK.WHOLE_SIZE
        };
        
        // A dynamic uniform binding: the range covers one UniformData, which is 168 bytes with
        // Pack = 1. The offset into the transient buffer is given when the set is bound.
        VkDescriptorBufferInfo uniformBuffer = new()
        {
            Buffer = _renderContext.Globals.TransientUniformBuffer.Buffer,
            Range = ByteSize.Of<UniformData>()
        };
        
        // Covers MAX_LIGHTS LightData entries, 16 x 32 = 512 bytes, also at a dynamic offset into
        // the same transient buffer.
        VkDescriptorBufferInfo lightBuffer = new()
        {
            Buffer = _renderContext.Globals.TransientUniformBuffer.Buffer,
            Range = ByteSize.Of<LightData>(MAX_LIGHTS)
        };
            
        // Each write's binding number and descriptor type must agree with the layout in
        // CreateRayTracingPipeline. Every pointer here refers to a local of this method, so all of
        // them stay valid through UpdateDescriptorSets.
        ReadOnlySpan<VkWriteDescriptorSet> setData = 
        [
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 1,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageImage,
                ImageInfo = &indirectLightningInfo
            },
            
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 7,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageImage,
                ImageInfo = &reflectionInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 13,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageImage,
                ImageInfo = &directLightingInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 14,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageImage,
                ImageInfo = &normalInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 15,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = &depthInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = MAX_LIGHTS,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageImage, 
                ImageInfo = &translucentNormalInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 17,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                ImageInfo = &translucentDepthInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 18,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageImage,
                ImageInfo = &translucentReflectionInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 2,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                BufferInfo = &uniformBuffer
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 3,
                DescriptorCount = createInfo.VertexBuffers.Length,
                DescriptorType = VkDescriptorType.StorageBuffer,
                BufferInfo = vertexBuffersInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 4,
                DescriptorCount = createInfo.IndexBuffers.Length,
                DescriptorType = VkDescriptorType.StorageBuffer,
                BufferInfo = indexBuffersInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 5,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageBuffer,
                BufferInfo = &instanceBufferInfo
            },
            new VkWriteDescriptorSet()
            {
                DstSet =  descriptorSet,
                DstBinding = 8,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                BufferInfo = &lightBuffer
            },
        ];
        
        device.UpdateDescriptorSets(setData);
    }

    /// <summary>
    /// Pack = 1 removes padding so the fields sit at fixed offsets: two 64-byte matrices, a 16-byte
    /// vector and six 4-byte fields, 168 bytes in all. The shader's uniform block must use the same
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UniformData
    {
        public float4x4 ViewInverse;
        public float4x4 ProjInverse;
        public float4 LightPos;
        public float ScreenWidth;
        public uint VertexSize;
        public uint Margin;
        public uint LightCount;
        public float LightStrengthSum;
        public uint DispatchMode;
    }

    /// <summary>
    /// Two float4 fields make 32 bytes per light, which is the unit the light buffer range is
    /// counted in.
    /// </summary>
    public struct LightData
    {
        public float4 LightPosRadius;
        public float4 LightColor;
    }
    
    /// <summary>
    /// Fixed at MAX_LIGHTS entries to match the light buffer range. The array reference cannot be
    /// replaced, only its elements.
    /// </summary>
    public readonly LightData[] Lights = new LightData[MAX_LIGHTS];
    /// <summary>
    /// Kept separately from Lights, whose length is always MAX_LIGHTS.
    /// </summary>
    public uint LightCount = 0;
    
    /// <summary>
    /// The constructor copies this struct into _createInfo. The arrays and objects it refers to are
    /// shared with the caller, not cloned.
    /// </summary>
    public struct CreateInfo
    {
        public RenderCore.IDescriptorSetWrapper MaterialSystem;
        public RenderCore.IDescriptorSetWrapper TextureSystem;
        /// <summary>
        /// Used both for its instance buffer and, through a cast to IDescriptorSetLayoutWrapper,
        /// for the layout of set 3.
        /// </summary>
        public RaytraceTlasSystem TlasSystem;
        public RenderCore.IDescriptorSetWrapper LightSystem;
        
        public IBufferAllocator BufferAllocator;

        /// <summary>
        /// Each of these views is read through its ImageView when the descriptor set is written, so
        /// replacing one only matters before CreateDescriptorSets runs.
        /// </summary>
        public IImageView OpaqueDirectLightingImage;
        public IImageView OpaqueIndirectLightingImage;
        public IImageView OpaqueReflectionImage;
        public IImageView TranslucentReflectionImage;
        public IImageView OpaqueNormalImage;
        public IImageView OpaqueDepthImage;
        public IImageView TranslucentNormalImage;
        public IImageView TranslucentDepthImage;
        
        /// <summary>
        /// One descriptor is written per array element, at binding 3 for vertex buffers and binding
        /// 4 for index buffers.
        /// </summary>
        public VkBuffer[] VertexBuffers;
        public VkBuffer[] IndexBuffers;
    };
}
