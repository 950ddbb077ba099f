/*
 * Vulkan ray tracing helpers: a 4x4 transform becomes the 3x4 matrix Vulkan takes, and
 * acceleration structures and shader binding tables are wrapped together with their backing
 * buffers. Each wrapper creates its buffer through an IBufferAllocator, reads the buffer's device
 * address, and frees in reverse order on Dispose. RaytraceAllocator forwards everything to a
 * parent allocator. It only changes buffer allocation, adding usage flags and a device-address
 * allocation flag. ShaderBindingTablesData groups the three tables used when tracing rays.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Raytracing;

public static partial class RaytracingRendererUtils {
    /// <summary>
    /// Copies members X, Y and Z of the transposed input. Vulkan receives the transpose of the
    /// input's first three members, and the fourth member of the transposed matrix is dropped.
    /// </summary>
    public static VkTransformMatrixKHR GetRtMatrix(in float4x4 transform) {
        float4x4 transposed = float4x4.Transpose(transform);
        return new VkTransformMatrixKHR {
            X = transposed.X,
            Y = transposed.Y,
            Z = transposed.Z,
        };
    }

    public readonly partial struct AccelerationStructure : IDisposable {
        public readonly VkAccelerationStructureKHR Handle;
        /// <summary>
        /// Read from the backing buffer after the structure is created, not queried from the
        /// structure handle.
        /// </summary>
        public readonly VkDeviceAddress DeviceAddress;
        public readonly BufferEx Buffer;
        private readonly Device _device;

        /// <summary>
        /// The buffer is sized from the build-size query's AccelerationStructureSize and is
        /// device-local. The structure is then created over that buffer with the same size, so both
        /// must exist before the address is read.
        /// </summary>
        public AccelerationStructure(
            string name,
            Device device,
            IBufferAllocator allocator,
            VkAccelerationStructureTypeKHR type,
            in VkAccelerationStructureBuildSizesInfoKHR buildSizeInfo
        ) {
            // An empty name is rejected in the same way as a null one.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException($"Name cannot be null or empty. Name is {nameof(name)}");
            }
            
            this._device = device;

            Buffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
                Name = name,
                BufferSize = buildSizeInfo.AccelerationStructureSize,
                BufferUsage = VkBufferUsageFlags.ShaderDeviceAddress | VkBufferUsageFlags.AccelerationStructureStorageKHR,
                AllocPreference = MemoryPreference.None,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            });

            this.Handle = device.CreateAccelerationStructureKHR(
                new VkAccelerationStructureCreateInfoKHR {
                    Type = type,
                    Buffer =Buffer.VkBuffer,
                    Size = buildSizeInfo.AccelerationStructureSize
                });

            this.DeviceAddress = device.GetBufferDeviceAddress(new VkBufferDeviceAddressInfo { Buffer = Buffer.VkBuffer });
        }

        public void Dispose() {
            // The structure lives in the buffer, so it is destroyed before the buffer is freed.
            _device.DestroyAccelerationStructureKHR(Handle);
            Buffer.Dispose();
        }
    }

    /// <summary>
    /// A mutable struct: copies share the same buffer and mapping, so only one copy should be
    /// disposed.
    /// </summary>
    public struct ShaderBindingTable : IDisposable {
        public BufferEx Buffer;
        public MappedMemory MappedMemory;
        public VkStridedDeviceAddressRegionKHR StridedDeviceAddressRegion;

        public ShaderBindingTable(string name, Device device, IBufferAllocator allocator, in VkPhysicalDeviceRayTracingPipelinePropertiesKHR pipelineProperties, int handleCount) {
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException($"Name cannot be null or empty. Name is {nameof(name)}");
            }
            
            // With a handle size of 32 and an alignment of 64, each slot is 64 bytes, so 3 handles
            // need a 192-byte buffer.
            ByteSize handleSizeAligned = pipelineProperties.ShaderGroupHandleSize.AlignTo(pipelineProperties.ShaderGroupHandleAlignment);

            this.Buffer = allocator.CreateBuffer(new BufferEx.CreateInfo {
                Name = name,
                BufferSize = (handleCount * handleSizeAligned),
                BufferUsage = VkBufferUsageFlags.ShaderBindingTableKHR | VkBufferUsageFlags.ShaderDeviceAddress,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });

            // Stays mapped for the table's whole lifetime so callers can copy group handles into
            // it.
            this.MappedMemory = this.Buffer.Map();
            
            // Stride and size use the aligned slot size, matching the buffer layout computed
            // above.
            this.StridedDeviceAddressRegion = new VkStridedDeviceAddressRegionKHR {
                DeviceAddress = device.GetBufferDeviceAddress(new VkBufferDeviceAddressInfo {
                    Buffer = Buffer.VkBuffer
                }),
                Stride = handleSizeAligned,
                Size = (handleCount * handleSizeAligned)
            };
        }

        /// <summary>
        /// Unmaps before the buffer that owns the memory is freed.
        /// </summary>
        public void Dispose() {
            this.MappedMemory.Dispose();
            this.Buffer.Dispose();
        }
    }

    public class RaytraceAllocator : IBufferAllocator {
        public readonly IBufferAllocator Parent;

        public RaytraceAllocator(RenderCore.IGlobalRenderSystem context) {
            this.Parent = context.Globals.Allocator;
        }

        /// <summary>
        /// The empty primary constructor lets the RefCount initializer run for new
        /// RtBufferAllocationHandle().
        /// </summary>
        public struct RtBufferAllocationHandle() {
            public int RefCount = 0;
            public AllocationMapInfo.MapKey Key;
        }

        public Device GetDevice() => Parent.GetDevice();

        public Ptr MapMemory(in AllocationMapInfo allocationMapInfo) => Parent.MapMemory(allocationMapInfo);

        public void UnmapMemory(in AllocationMapInfo allocationMapInfo) => Parent.UnmapMemory(allocationMapInfo);

        public VkAllocator VkAllocator => Parent.VkAllocator;

        /// <summary>
        /// The in parameters are read-only, so they are copied before being changed. Every buffer
        /// from this allocator can then be a storage buffer, have its address queried, and be read
        /// as acceleration-structure build input.
        /// </summary>
        public unsafe BufferAllocationInfo AllocateBuffer(in string name, in VkBufferCreateInfo bufferCreateInfo, in AllocationInfo.CreateInfo allocateCreateInfo) {
            var createInfo = bufferCreateInfo;
            createInfo.Usage |= VkBufferUsageFlags.StorageBuffer;
            createInfo.Usage |= VkBufferUsageFlags.ShaderDeviceAddress;
            createInfo.Usage |= VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR;

            var flagsInfo = new VkMemoryAllocateFlagsInfo {
                Flags = VkMemoryAllocateFlags.DeviceAddress
            };
            var allocInfo = allocateCreateInfo;
            // Next points at a local, so it is valid only until this method returns;
            // Parent.AllocateBuffer has to use it during the call.
            allocInfo.Next = &flagsInfo;

            return Parent.AllocateBuffer(in name, in createInfo, allocInfo);
        }

        public void FreeAllocation(in BufferAllocationInfo inAllocation) => Parent.FreeAllocation(inAllocation);
    }

    /// <summary>
    /// Raygen, miss and hit regions, the set a trace-rays call takes.
    /// </summary>
    public struct ShaderBindingTablesData {
        public ShaderBindingTable Raygen;
        public ShaderBindingTable Miss;
        public ShaderBindingTable Hit;
    }
}
