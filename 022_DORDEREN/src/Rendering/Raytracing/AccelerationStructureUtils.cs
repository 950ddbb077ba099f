/*
 * Builds Vulkan ray-tracing acceleration structures for a single mesh: a bottom-level structure
 * over the mesh's triangles, and a top-level structure that holds one identity-transformed
 * instance of it. Both builders follow the same sequence: describe the geometry by device
 * addresses, query build sizes, allocate device-local storage, create the handle over it, allocate
 * an aligned scratch buffer, then record, submit and wait on a one-shot build. After that they
 * read back the structure's device address and release temporary buffers. The top-level builder
 * reads the DeviceAddress set by the bottom-level one, so the bottom-level structure must be built
 * first.
 */
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Mesh;

namespace DORDEREN.Rendering.Raytracing;

/// <summary>
/// Stateless helpers; every result, including its storage buffer, is handed to the caller.
/// </summary>
public static class AccelerationStructureUtils
{
    /// <summary>
    /// Builds over the mesh's position vertex buffer and 32-bit index buffer, treating each three
    /// indices as one triangle, and blocks the calling thread until the GPU build completes. The
    /// result keeps the storage and transform buffers, while the scratch buffer is disposed before
    /// return.
    /// </summary>
    public static unsafe AccelerationStructure BuildBottomLevelAccelerationStructure(
        AccelerationStructureAllocator allocator,
        Core.Renderer renderer,
        SimpleVkMesh mesh
    )
    {
        // VkTransformMatrixKHR holds three rows of a 3x4 matrix; these rows form the identity with
        // zero translation, so vertices are used as stored.
        var identity = new VkTransformMatrixKHR { X = new float4(1, 0, 0, 0), Y = new float4(0, 1, 0, 0), Z = new float4(0, 0, 1, 0) };

        // Host-visible and coherent memory lets the CPU write the matrix through Map without an
        // explicit flush; ShaderDeviceAddress usage is required because the build reads the matrix
        // by device address.
        var transformBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
            Name = "_RayQuery.TransformBuffer",
            BufferSize = ByteSize.Of<VkTransformMatrixKHR>(),
            BufferUsage = VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR | VkBufferUsageFlags.ShaderDeviceAddress,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        {
            // The mapped memory is reinterpreted as one matrix and overwritten in place before
            // unmapping.
            var transformPtr = transformBuffer.Map();
            transformPtr.As<VkTransformMatrixKHR>() = identity;
            transformPtr.Unmap();
        }
        
        // Build inputs are given as raw GPU addresses, so the vertex, index and transform buffers
        // must all allow device-address queries.
        var vertexBufferDeviceAddress = GetBufferDeviceAddress(renderer.Device, mesh.GetVertexBuffer(MeshAttribute.Position));
        var indexBufferDeviceAddress = GetBufferDeviceAddress(renderer.Device, mesh.IndexBuffer);
        var transformBufferDeviceAddress = GetBufferDeviceAddress(renderer.Device, transformBuffer.VkBuffer);

        AccelerationStructure accelerationStructure = new();

        // MaxVertex is the highest vertex index the index buffer may reference, hence VertexCount
        // - 1; a 24-vertex cube gives 23.
        var geometry = new VkAccelerationStructureGeometryKHR
        {
            Flags = VkGeometryFlagsKHR.None,
            GeometryType = VkGeometryTypeKHR.Triangles,
            Geometry = new VkAccelerationStructureGeometryDataKHR
            {
                Triangles = new VkAccelerationStructureGeometryTrianglesDataKHR
                {
                    VertexFormat = VkFormat.R32G32B32Sfloat,
                    VertexData = new VkDeviceOrHostAddressConstKHR
                    {
                        DeviceAddress = new VkDeviceAddress(vertexBufferDeviceAddress)
                    },
                    VertexStride = ByteSize.Of<float4>(), 
                    MaxVertex = mesh.VertexCount - 1,
                    IndexType = VkIndexType.Uint32,
                    IndexData = new VkDeviceOrHostAddressConstKHR
                    {
                        DeviceAddress = new VkDeviceAddress(indexBufferDeviceAddress)
                    },
                    TransformData = new VkDeviceOrHostAddressConstKHR
                    {
                        DeviceAddress = new VkDeviceAddress(transformBufferDeviceAddress)
                    }
                }
            }
        };

        // A fresh build rather than an update; PreferFastTrace favours traversal speed over build
        // time. Geometries points at the local geometry, so buildInfo is only usable inside this
        // method.
        var buildInfo = new VkAccelerationStructureBuildGeometryInfoKHR
        {
            Type = VkAccelerationStructureTypeKHR.BottomLevel,
            Flags = VkBuildAccelerationStructureFlagsKHR.PreferFastTrace,
            Mode = VkBuildAccelerationStructureModeKHR.Build,
            GeometryCount = 1,
            Geometries = &geometry,
        };
        
        // Integer division: 36 indices give 12 triangles, and a remainder of one or two indices is
        // dropped.
        var primitiveCount = mesh.IndexCount / 3;

        // Measure required buffer and scratch size 
        VkAccelerationStructureBuildSizesInfoKHR buildSizesInfo = new();
        // One query yields both the storage size and the scratch size for up to primitiveCount
        // triangles; both feed the allocations below.
        renderer.Device.GetAccelerationStructureBuildSizesKHR(
            VkAccelerationStructureBuildTypeKHR.Device, 
            ref buildInfo,
            maxPrimitiveCounts: [primitiveCount], // Assuming all indexes are triangles
            ref buildSizesInfo
        );

        // Create Buffer
        CreateAccelerationStructureBuffer(allocator, ref accelerationStructure, buildSizesInfo);
        // Stored on the result so the transform buffer stays alive with the structure instead of
        // being disposed here like the scratch buffer.
        accelerationStructure.TransformBuffer = transformBuffer;

        // Create AccelerationStructure using Buffer
        var createInfo = new VkAccelerationStructureCreateInfoKHR
        {
            Buffer = accelerationStructure.Buffer.VkBuffer,
            Size = buildSizesInfo.AccelerationStructureSize,
            Type = VkAccelerationStructureTypeKHR.BottomLevel
        };
        // The handle occupies the storage buffer from offset zero, sized to
        // AccelerationStructureSize; that buffer must outlive the handle.
        accelerationStructure.Handle = renderer.Device.CreateAccelerationStructureKHR(ref createInfo, null);
        
        // Scratch memory is needed only during the build; CreateScratchBuffer pads it and returns
        // an aligned address.
        var scratchBuffer = CreateScratchBuffer(renderer, allocator, (ByteSize)buildSizesInfo.BuildScratchSize);

        // Build ASs
        buildInfo = buildInfo with
        {
            DstAccelerationStructure = accelerationStructure.Handle,
            ScratchData = new VkDeviceOrHostAddressKHR { DeviceAddress = new VkDeviceAddress(scratchBuffer.DeviceAddress) }
        };
        // Zero offsets mean triangles start at the first index and vertex, and the transform is
        // read from the start of the transform buffer.
        var rangeInfo = new VkAccelerationStructureBuildRangeInfoKHR
        {
            PrimitiveCount = primitiveCount,
            PrimitiveOffset = 0,
            FirstVertex = 0,
            TransformOffset = 0
        };
        // The build command takes one range-info pointer per build info, so the local's address is
        // passed.
        var pRangeInfo = &rangeInfo;
        // A pool with one primary command buffer on the graphics-and-compute queue, released when
        // the method exits.
        using var stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute, 1, VkCommandBufferLevel.Primary);
        {
            var commandBuffer = stagingPool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            // buildInfo now carries the destination handle and scratch address assigned just
            // above; recording it earlier would leave both unset.
            commandBuffer.BuildAccelerationStructuresKHR([buildInfo], [pRangeInfo]);
            // Orders the build's writes before later acceleration-structure reads in the listed
            // destination stage within this submission.
            var memoryBarrier = new VkMemoryBarrier
            {
                SrcAccessMask = VkAccessFlags.AccelerationStructureWriteKHR,
                DstAccessMask = VkAccessFlags.AccelerationStructureReadKHR,
            };
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.AccelerationStructureBuildKHR,
                VkPipelineStageFlags.ColorAttachmentOutput,
                VkDependencyFlags.None,
                [memoryBarrier],
                default,
                default);
            commandBuffer.End();
            // The build must finish before the scratch buffer is disposed below.
            stagingPool.Submit().Wait();

        }       
        
        // Measure address and return:
        var accelerationStructureDeviceAddressInfo = new VkAccelerationStructureDeviceAddressInfoKHR
        {
            AccelerationStructure = accelerationStructure.Handle
        };
        // Top-level instances reference the bottom-level structure through this address, which
        // BuildTopLevelAccelerationStructure reads from this field.
        accelerationStructure.DeviceAddress =
            (long)renderer.Device.GetAccelerationStructureDeviceAddressKHR(ref accelerationStructureDeviceAddressInfo).Value;
        
        // Cleanup
        scratchBuffer.Buffer.Dispose();
        return accelerationStructure;
    }

    /// <summary>
    /// Wraps one bottom-level structure in a single-instance top-level structure; the bottom-level
    /// DeviceAddress must already be set. The instance and scratch buffers are disposed before
    /// return, and the result keeps only its storage buffer.
    /// </summary>
    public static unsafe AccelerationStructure BuildTopLevelAccelerationStructure(
        AccelerationStructureAllocator allocator,
        Core.Renderer renderer,
        AccelerationStructure bottomLevelAccelerationStructure
    )
    {
        var identity = new VkTransformMatrixKHR { X = new float4(1, 0, 0, 0), Y = new float4(0, 1, 0, 0), Z = new float4(0, 0, 1, 0) };

        // Mask 0xFF makes the instance visible to any ray cull mask; the zero custom index and
        // shader binding table offset point at the first entries.
        var instance = new VkAccelerationStructureInstanceKHR
        {
            Transform = identity,
            InstanceCustomIndex = 0,
            InstanceShaderBindingTableRecordOffset = 0,
            Flags = VkGeometryInstanceFlagsKHR.None,
            Mask = 0xFF,
            AccelerationStructureReference = new(bottomLevelAccelerationStructure.DeviceAddress)
        };

        // Host-visible and coherent like the transform buffer, so the instance is written straight
        // from the CPU.
        var instanceBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
            Name = "_RayQuery.InstanceBuffer",
            BufferSize = ByteSize.Of<VkAccelerationStructureInstanceKHR>(),
            BufferUsage = VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR | VkBufferUsageFlags.ShaderDeviceAddress,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        {
            var instancePtr = instanceBuffer.Map();
            instancePtr.As<VkAccelerationStructureInstanceKHR>() = instance;
            instancePtr.Unmap();
        }
        
        // The instance data is consumed by device address, like the triangle inputs above.
        var instanceDeviceAddress = GetBufferDeviceAddress(renderer.Device, instanceBuffer.VkBuffer);

        // ArrayOfPointers false means Data points at a packed array of instance structs, here just
        // one.
        var geometry = new VkAccelerationStructureGeometryKHR
        {
            GeometryType = VkGeometryTypeKHR.Instances,
            Flags = VkGeometryFlagsKHR.None,
            Geometry = new VkAccelerationStructureGeometryDataKHR
            {
                Instances = new VkAccelerationStructureGeometryInstancesDataKHR
                {
                    ArrayOfPointers = false,
                    Data = new VkDeviceOrHostAddressConstKHR
                    {
                        DeviceAddress = new VkDeviceAddress(instanceDeviceAddress)
                    },
                }
            },
        };

        var buildInfo = new VkAccelerationStructureBuildGeometryInfoKHR
        {
            Type = VkAccelerationStructureTypeKHR.TopLevel,
            Flags = VkBuildAccelerationStructureFlagsKHR.PreferFastTrace,
            GeometryCount = 1,
            Geometries = &geometry,
        };

        // For a top-level build the primitive count is the number of instances.
        VkAccelerationStructureBuildSizesInfoKHR buildSizesInfo = new();
        {
            const int instanceCount = 1;
            renderer.Device.GetAccelerationStructureBuildSizesKHR(
                VkAccelerationStructureBuildTypeKHR.Device, 
                ref buildInfo,
                maxPrimitiveCounts: [instanceCount],
                ref buildSizesInfo
            );
        }

        AccelerationStructure accelerationStructure = new();
        CreateAccelerationStructureBuffer(allocator, ref accelerationStructure, buildSizesInfo);

        // Create Acceleration Structure Handle
        var createInfo = new VkAccelerationStructureCreateInfoKHR
        {
            Buffer = accelerationStructure.Buffer.VkBuffer,
            Size = buildSizesInfo.AccelerationStructureSize,
            Type = VkAccelerationStructureTypeKHR.TopLevel
        };
        // The handle is again placed at offset zero of the storage buffer sized from the query.
        accelerationStructure.Handle = renderer.Device.CreateAccelerationStructureKHR(ref createInfo, allocator.VkAllocator);

        // Create Scratch Buffer
        var scratchBuffer = CreateScratchBuffer(renderer, allocator, ByteSize.Of((int)buildSizesInfo.BuildScratchSize));

        // Actual Build
        buildInfo = buildInfo with
        {
            Type = VkAccelerationStructureTypeKHR.TopLevel,
            DstAccelerationStructure = accelerationStructure.Handle,
            ScratchData = new VkDeviceOrHostAddressKHR { DeviceAddress = new VkDeviceAddress(scratchBuffer.DeviceAddress) }
        };
        // PrimitiveCount 1 matches the single instance written into the instance buffer.
        var rangeInfo = new VkAccelerationStructureBuildRangeInfoKHR
        {
            PrimitiveCount = 1,
            PrimitiveOffset = 0,
            FirstVertex = 0,
            TransformOffset = 0
        };
        var pRangeInfo = &rangeInfo;
        using var stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute, 1, VkCommandBufferLevel.Primary);
        {
            var commandBuffer = stagingPool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            // buildInfo already holds the destination handle and scratch address set above.
            commandBuffer.BuildAccelerationStructuresKHR([buildInfo], [pRangeInfo]);
            commandBuffer.End();
            // The build must finish before the scratch and instance buffers are disposed below.
            stagingPool.Submit().Wait();
        }

        // Get DeviceAddress
        var accelerationStructureDeviceAddressInfo = new VkAccelerationStructureDeviceAddressInfoKHR
        {
            AccelerationStructure = accelerationStructure.Handle
        };
        var deviceAddress =
            (long)renderer.Device.GetAccelerationStructureDeviceAddressKHR(ref accelerationStructureDeviceAddressInfo).Value;

        accelerationStructure.DeviceAddress = deviceAddress;

        // Cleanup
        scratchBuffer.Buffer.Dispose();
        // Disposed only after the wait, because the build reads the instance data from this
        // buffer.
        instanceBuffer.Dispose();
        
        return accelerationStructure;
    }

    /// <summary>
    /// Returns the GPU virtual address of the buffer; the buffer must have been created with
    /// ShaderDeviceAddress usage.
    /// </summary>
    private static ulong GetBufferDeviceAddress(DeviceEx device, VkBuffer buffer)
    {
        VkBufferDeviceAddressInfo info = new() { Buffer = buffer };
        return device.GetBufferDeviceAddress(ref info).Value;
    }

    /// <summary>
    /// Allocates device-local storage of exactly AccelerationStructureSize bytes and assigns it to
    /// the caller's value through the ref parameter.
    /// </summary>
    private static void CreateAccelerationStructureBuffer(
        AccelerationStructureAllocator allocator,
        ref AccelerationStructure accelerationStructure,
        VkAccelerationStructureBuildSizesInfoKHR buildSizesInfo
    )
    {
        accelerationStructure.Buffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
            Name = "RayQuery.AccelerationStructureBuffer",
            BufferUsage = VkBufferUsageFlags.AccelerationStructureStorageKHR | VkBufferUsageFlags.ShaderDeviceAddress,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
            BufferSize = (ByteSize)buildSizesInfo.AccelerationStructureSize,
            AllocPreference = MemoryPreference.PreferGpu,
        });
    }
    
    /// <summary>
    /// Rounds up to the next multiple of alignment, which must be a power of two for the mask to
    /// work; value 1000 with alignment 256 gives 1255 masked to 1024, and an already aligned 1024
    /// stays 1024.
    /// </summary>
    private static ulong AlignUp(ulong value, ulong alignment)
    {
        return (value + alignment - 1) & ~(alignment - 1);
    }

    private static RayTracingScratchBuffer CreateScratchBuffer(Core.Renderer renderer, AccelerationStructureAllocator allocator, ByteSize size)
    {
        // Extra safety margin
        var alignment = renderer.ScratchBufferOffsetAlignment;
        // Rounding the start address up moves it by at most alignment - 1 bytes, so the extra
        // alignment bytes keep the requested size available; 4096 bytes with alignment 128
        // allocates 4224.
        size += alignment;
        
        // StorageBuffer and ShaderDeviceAddress usage let the build write scratch data through a
        // raw address.
        RayTracingScratchBuffer buffer = new()
        {
            Buffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
                Name = "RayQuery.ScratchBuffer",
                BufferSize = size,
                BufferUsage = VkBufferUsageFlags.ShaderDeviceAddress | VkBufferUsageFlags.StorageBuffer,
                AllocPreference = MemoryPreference.PreferGpu,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            })
        };

        // Actual aligned Device Address
        var rawAddress = GetBufferDeviceAddress(allocator.Device, buffer.Buffer.VkBuffer);
        // The stored address may lie a few bytes past the buffer's start; builders pass this
        // aligned value as ScratchData, not the raw address.
        buffer.DeviceAddress = AlignUp(rawAddress, (ulong)alignment);
        return buffer;
    }
}
