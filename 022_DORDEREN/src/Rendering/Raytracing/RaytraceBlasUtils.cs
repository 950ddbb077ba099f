/*
 * Builds a bottom-level ray-tracing acceleration structure for one triangle mesh and blocks until
 * the GPU has finished building it. It first describes the mesh geometry through device addresses
 * and asks the device how large the structure and its scratch memory must be. It then allocates
 * both at those sizes, records the build into a one-off command buffer and submits it. The scratch
 * buffer is disposed when the method returns, so the wait after submitting must come before that.
 */
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Raytracing;

public static class RaytraceBlasUtils
{
    public static unsafe RaytraceBlasRef CreateBLAS(
        IVulkanContext ctx,
        IBufferAllocator allocator, 
        AssetName name,
        VkDeviceAddress vertexBufferDeviceAddress,
        VkDeviceAddress indexBufferDeviceAddress,
        VkIndexType indexType,
        ByteSize vertexStride,
        MeshOffsetData meshOffsetData)
    {
        // Byte size of one index: 2 for Uint16 and 4 otherwise. It is used below to turn the
        // mesh's index offset into a byte offset.
        var oldIndexSize = indexType == VkIndexType.Uint16 ?
            ByteSize.Of<ushort>() :
            ByteSize.Of<uint>();
        // Each triangle takes three indices, so an IndexCount of 300 gives 100 primitives.
        // Leftover indices beyond a multiple of three are dropped by the integer division.
        var primitiveCount = (int)(meshOffsetData.IndexCount / 3);

        // MaxVertex is the highest vertex index the indices may reference, so it is VertexCount
        // minus one. Each vertex is read as three 32-bit floats, one vertex per stride step, and
        // the empty transform address means no per-geometry transform is applied.
        var geometry = new VkAccelerationStructureGeometryKHR
        {
            Flags = 0,
            GeometryType = VkGeometryTypeKHR.Triangles,
            Geometry = new VkAccelerationStructureGeometryDataKHR
            {
                Triangles = new VkAccelerationStructureGeometryTrianglesDataKHR
                {
                    VertexFormat = VkFormat.R32G32B32Sfloat,
                    VertexData = new VkDeviceOrHostAddressConstKHR
                    {
                        DeviceAddress = vertexBufferDeviceAddress
                    },
                    MaxVertex = (int)(meshOffsetData.VertexCount - 1),
                    VertexStride = (ByteSize64)vertexStride,
                    IndexType = indexType,
                    IndexData = new VkDeviceOrHostAddressConstKHR
                    {
                        DeviceAddress = indexBufferDeviceAddress
                    },
                    TransformData = new VkDeviceOrHostAddressConstKHR()
                }
            }
        };

        // This info is used only for the size query, so it has no mode, destination or scratch.
        // Its flags and geometry must match the real build below for the returned sizes to hold.
        var buildInfo = new VkAccelerationStructureBuildGeometryInfoKHR
        {
            Type = VkAccelerationStructureTypeKHR.BottomLevel,
            Flags = VkBuildAccelerationStructureFlagsKHR.PreferFastTrace, 
            GeometryCount = 1,
            Geometries = &geometry
        };

        var sizesInfo = new VkAccelerationStructureBuildSizesInfoKHR();
        // The span gives one maximum primitive count per geometry. sizesInfo receives the
        // structure size and the build scratch size.
        ctx.Device.GetAccelerationStructureBuildSizesKHR(
            VkAccelerationStructureBuildTypeKHR.Device,
            in buildInfo,
            new ReadOnlySpan<int>(in primitiveCount),
            ref sizesInfo);

        var accelerationStructure = new RaytracingRendererUtils.AccelerationStructure(name, ctx.Device, allocator,
            VkAccelerationStructureTypeKHR.BottomLevel, in sizesInfo);

        // The build reaches scratch memory by its device address, which is why ShaderDeviceAddress
        // usage is set.
        using var scratch = allocator
            .CreateBuffer(new()
            {
                Name = $"{name}-Scratch",
                BufferSize = (ByteSize)sizesInfo.BuildScratchSize,
                BufferUsage = VkBufferUsageFlags.ShaderDeviceAddress | VkBufferUsageFlags.StorageBuffer,
                AllocPreference = MemoryPreference.PreferGpu,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
            } );

        using (var bcb = ImGuiPlanet.CreateStagingPool(ctx))
        {
            var scrAddressInfo = new VkBufferDeviceAddressInfo { Buffer = scratch.VkBuffer };
            var scratchDeviceAddress = ctx.Device.GetBufferDeviceAddress(ref scrAddressInfo);

            var buildInfoFinal = new VkAccelerationStructureBuildGeometryInfoKHR
            {
                Type = VkAccelerationStructureTypeKHR.BottomLevel,
                Flags = VkBuildAccelerationStructureFlagsKHR.PreferFastTrace,
                Mode = VkBuildAccelerationStructureModeKHR.Build,
                DstAccelerationStructure = accelerationStructure.Handle,
                GeometryCount = 1,
                Geometries = &geometry,
                ScratchData = new VkDeviceOrHostAddressKHR
                {
                    DeviceAddress = scratchDeviceAddress
                }
            };

            var rangeInfo = new VkAccelerationStructureBuildRangeInfoKHR
            {
                PrimitiveCount = primitiveCount,
                PrimitiveOffset = (int)(meshOffsetData.IndexOffset * oldIndexSize),
                FirstVertex = (int)meshOffsetData.VertexOffset,
                TransformOffset = 0
            };

            var ptrRa = &rangeInfo;
            var block = bcb.NextCommandBuffer();
            block.Begin();
            // Builds one structure from one build info, paired with one range-info pointer.
            block.BuildAccelerationStructuresKHR(new ReadOnlySpan<VkAccelerationStructureBuildGeometryInfoKHR>(in buildInfoFinal), [ptrRa]);
            block.End();
            // Blocking until the build completes lets the scratch buffer be freed safely and the
            // structure be used immediately after return.
            bcb.Submit().Wait();
        }

        return new(name, ctx.Device, accelerationStructure);
    }
}
