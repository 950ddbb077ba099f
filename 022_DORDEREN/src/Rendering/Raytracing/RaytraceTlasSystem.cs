/*
 * Keeps one top-level ray tracing acceleration structure per frame in flight, built from instance
 * records passed in each frame, alongside a parallel array of per-instance values of T that
 * shaders can read. UpdateInstanceData steps to the next frame index, writes both arrays through
 * two transient buffers, and records either a full build or an in-place update of that frame's
 * structure. It then writes a small uniform with the frame index and the data offset into the
 * shared transient uniform buffer, and records a barrier. One descriptor set exposes every frame's
 * structure at binding 0 and that uniform at binding 1 through a dynamic offset. When more
 * instances arrive than the capacity allows, the device is waited idle and every
 * capacity-dependent resource is recreated.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RenderCore;
using RenderCore.Systems;
using Ellatix;
using Ellatix.Memory;
using Ellatix.Pointers;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN.Rendering.Raytracing;

unsafe public abstract class RaytraceTlasSystem
{
    /// <summary>
    /// In the generic subclass this returns the buffer holding the per-instance T values, not the
    /// instance records.
    /// </summary>
    public abstract VkBuffer GetInstanceBuffer();

    /// <summary>
    /// Sequential layout keeps the two ints in this order, 8 bytes in all, matching the range given
    /// to descriptor binding 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    protected struct UniformData
    {
        /// <summary>
        /// Selects which element of binding 0's structure array is this frame's.
        /// </summary>
        public int CurrentTlasIndex;
        /// <summary>
        /// Position, counted in elements of T rather than bytes, where this frame's instance data
        /// starts in the instance data buffer.
        /// </summary>
        public int InstanceOffset;
    }
}

unsafe public partial class RaytraceTlasSystem<T> : RaytraceTlasSystem, IDisposable, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper where T : unmanaged
{
    /// <summary>
    /// A one-element array so the offset can change after construction while the field stays
    /// readonly; it holds the uniform offset from the latest UpdateInstanceData.
    /// </summary>
    protected readonly ByteSize32[] DescriptorDynamicOffset = [ default ];

    public readonly int MaxFramesInFlight;

    /// <summary>
    /// Per frame: whether the structure has had a full build since it was created, and the instance
    /// count of that build; an update is only recorded when both still match.
    /// </summary>
    protected bool[] isBuilt;
    protected int[] builtPrimitiveCount;

    public TransientVkBuffer InstanceTlasBuffer { get; private set; } = null!;
    public TransientVkBuffer InstanceDataBuffer { get; private set; } = null!;
    public int MaxInstances { get; private set; }
    public RaytracingRendererUtils.AccelerationStructure[] AccelerationStructures { get; private set; }

    /// <summary>
    /// One scratch buffer is shared by every frame's builds and updates.
    /// </summary>
    protected BufferEx ScratchBuffer;
    /// <summary>
    /// Starts at 0 and is advanced before use, so with 3 frames in flight the first call uses frame
    /// 1, then 2, then 0.
    /// </summary>
    protected int CurrentFrameIndex;
    /// <summary>
    /// Owned so the geometry description stays at a fixed address; each build info points at it.
    /// </summary>
    protected PtrOwner<VkAccelerationStructureGeometryKHR> GeomInfo;

    protected readonly DescriptorSetLayoutEx DescriptorSetLayout;
    protected readonly VkDescriptorSet DescriptorSet;

    protected IGlobalRenderSystem RenderSystem;

    public override VkBuffer GetInstanceBuffer() => InstanceDataBuffer.Buffer;

    public RaytraceTlasSystem(
        IGlobalRenderSystem renderSystem,
        DescriptorPoolEx descriptorPool,
        int maxInstances = 2048
    )
    {
        RenderSystem = renderSystem;
        var device = renderSystem.DeviceContext.Device;

        // The frame count sizes the per-frame arrays and the descriptor count of binding 0.
        MaxFramesInFlight = renderSystem.DeviceContext.RenderContext.FramesInFlight;

        isBuilt = new bool[MaxFramesInFlight];
        builtPrimitiveCount = new int[MaxFramesInFlight];
        AccelerationStructures = new RaytracingRendererUtils.AccelerationStructure[MaxFramesInFlight];

        // Binding 0 is an array of MaxFramesInFlight structures indexed by CurrentTlasIndex;
        // binding 1 also reaches miss shaders.
        var bindings = stackalloc VkDescriptorSetLayoutBinding[2];
        bindings[0] = new VkDescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = VkDescriptorType.AccelerationStructureKHR,
            DescriptorCount = MaxFramesInFlight,
            StageFlags = VkShaderStageFlags.RaygenKHR | VkShaderStageFlags.AnyHitKHR | VkShaderStageFlags.ClosestHitKHR,
        };
        bindings[1] = new VkDescriptorSetLayoutBinding
        {
            Binding = 1,
            DescriptorType = VkDescriptorType.UniformBufferDynamic,
            DescriptorCount = 1,
            StageFlags = VkShaderStageFlags.RaygenKHR | VkShaderStageFlags.AnyHitKHR | VkShaderStageFlags.ClosestHitKHR | VkShaderStageFlags.MissKHR,
        };
        DescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = new Span<VkDescriptorSetLayoutBinding>(bindings, 2),
            Flags = VkDescriptorSetLayoutCreateFlags.None
        });

        DescriptorSet = device.AllocateDescriptorSet(descriptorPool, DescriptorSetLayout);

        // Runs last because it writes descriptors into the set allocated just above.
        AllocateCapacityResources(maxInstances);
    }

    /// <summary>
    /// Makes what depends on the instance capacity: per frame in flight a region of the instance
    /// buffers and a top-level structure sized for capacity instances, one scratch buffer large
    /// enough to build or update any of them, the geometry reading instances from the instance
    /// buffer, and the descriptors (binding 0: the frames' structures, binding 1: the uniform in
    /// the transient uniform buffer).
    /// </summary>
    private void AllocateCapacityResources(int capacity)
    {
        MaxInstances = capacity;
        var vk = RenderSystem.DeviceContext;
        var device = vk.Device;
        var allocator = new RaytracingRendererUtils.RaytraceAllocator(RenderSystem);

        // Instance records must start on 16 bytes; instance data is indexed in elements of T.
        InstanceTlasBuffer = new TransientVkBuffer(vk, ByteSize.Of<VkAccelerationStructureInstanceKHR>((ElementCount)(capacity * MaxFramesInFlight)),
            (ByteSize)16, allocator, VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR | VkBufferUsageFlags.ShaderDeviceAddress);
        InstanceDataBuffer = new TransientVkBuffer(vk, ByteSize.Of<T>((ElementCount)(capacity * MaxFramesInFlight)),
            ByteSize.Of<T>(), allocator, VkBufferUsageFlags.StorageBuffer);

        // Points at the start of the whole instance buffer; each frame's region is picked later
        // through PrimitiveOffset in the build range.
        GeomInfo = new PtrOwner<VkAccelerationStructureGeometryKHR>(new VkAccelerationStructureGeometryKHR
        {
            GeometryType = VkGeometryTypeKHR.Instances,
            Geometry = new VkAccelerationStructureGeometryDataKHR
            {
                Instances = new VkAccelerationStructureGeometryInstancesDataKHR
                {
                    Data = new VkDeviceOrHostAddressConstKHR { DeviceAddress = Utils.GetDeviceAddress(InstanceTlasBuffer.AllocatedBuffer) }
                }
            }
        });

        // Used only to query sizes, with the same type, flags and mode as the real builds so the
        // results fit them.
        var buildInfo = new VkAccelerationStructureBuildGeometryInfoKHR
        {
            Type = VkAccelerationStructureTypeKHR.TopLevel,
            Flags = VkBuildAccelerationStructureFlagsKHR.AllowUpdate | VkBuildAccelerationStructureFlagsKHR.PreferFastTrace,
            Mode = VkBuildAccelerationStructureModeKHR.Build,
            GeometryCount = 1,
            Geometries = GeomInfo,
        };
        var sizes = new VkAccelerationStructureBuildSizesInfoKHR();
        // Sizes for capacity instances, so any build of up to MaxInstances primitives fits the
        // structures and scratch.
        device.GetAccelerationStructureBuildSizesKHR(VkAccelerationStructureBuildTypeKHR.Device, buildInfo, [capacity], ref sizes);

        // Stack storage for the handles; it stays valid until UpdateDescriptorSets below reads it.
        Span<VkAccelerationStructureKHR> handles = stackalloc VkAccelerationStructureKHR[MaxFramesInFlight];
        for (int i = 0; i < MaxFramesInFlight; i++)
        {
            AccelerationStructures[i] = new RaytracingRendererUtils.AccelerationStructure($"RaytraceTlas.Frame{i}", device, allocator, VkAccelerationStructureTypeKHR.TopLevel, sizes);
            handles[i] = AccelerationStructures[i].Handle;
        }

        ScratchBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "RaytraceTlas.Scratch",
            BufferSize = (ByteSize)Math.Max(sizes.BuildScratchSize, sizes.UpdateScratchSize),
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.ShaderDeviceAddress,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });

        var structuresWrite = new VkWriteDescriptorSetAccelerationStructureKHR
        {
            AccelerationStructureCount = MaxFramesInFlight,
            AccelerationStructures = (VkAccelerationStructureKHR*)Unsafe.AsPointer(ref handles[0]),
        };
        var uniformInfo = new VkDescriptorBufferInfo
        {
            Buffer = RenderSystem.Globals.TransientUniformBuffer.Buffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<UniformData>(),
        };
        device.UpdateDescriptorSets([
            new VkWriteDescriptorSet
            {
                // The acceleration structure write is chained through Next; Vulkan takes the
                // handles from there.
                Next = &structuresWrite,
                DstSet = DescriptorSet,
                DstBinding = 0,
                DescriptorCount = MaxFramesInFlight,
                DescriptorType = VkDescriptorType.AccelerationStructureKHR,
            },
            new VkWriteDescriptorSet
            {
                DstSet = DescriptorSet,
                DstBinding = 1,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                BufferInfo = &uniformInfo,
            }
        ]);
    }

    /// <summary>
    /// The descriptor set and its layout are not freed here, so AllocateCapacityResources can
    /// rewrite the same set after a resize.
    /// </summary>
    private void FreeCapacityResources()
    {
        ScratchBuffer.Dispose();
        InstanceTlasBuffer.Dispose();
        InstanceDataBuffer.Dispose();
        GeomInfo.Dispose();
        foreach (var accelStructure in AccelerationStructures)
            accelStructure.Dispose();
    }

    private void Resize(int neededInstances)
    {
        // Grows to the larger of the need and double the capacity: with 2048, needing 3000 gives
        // 4096, and needing 5000 gives 5000.
        int newCapacity = int.Max(neededInstances, MaxInstances * 2);
        // Waits for the GPU so that no frame still in flight uses the buffers or structures about
        // to be freed.
        RenderSystem.DeviceContext.Device.WaitIdle();
        FreeCapacityResources();
        AllocateCapacityResources(newCapacity);
        // The new structures hold nothing yet, so each frame's next use must be a full build.
        for (int i = 0; i < MaxFramesInFlight; i++)
        {
            isBuilt[i] = false;
            builtPrimitiveCount[i] = 0;
        }
    }

    public void UpdateInstanceData(
        CommandBuffer commandBuffer,
        ReadOnlySpan<T> instancesCustom,
        ReadOnlySpan<VkAccelerationStructureInstanceKHR> instancesTlas,
        out bool resized
    )
    {

        // Capacity only grows, and only from the instance record count; resized tells the caller
        // that the buffers and structures are now new objects.
        if (instancesTlas.Length > MaxInstances)
        {
            resized = true;
            Resize(instancesTlas.Length);
        } else
        {
            resized = false;
        }

        // Wraps back to 0 after the last frame in flight.
        CurrentFrameIndex = (CurrentFrameIndex + 1) % MaxFramesInFlight;

        InstanceTlasBuffer.ResetForSwapchain(CurrentFrameIndex, MaxFramesInFlight);
        // tlasOffset is the byte position of this frame's records and becomes the build's
        // PrimitiveOffset.
        InstanceTlasBuffer.Write(instancesTlas, out ByteSize tlasOffset);

        InstanceDataBuffer.ResetForSwapchain(CurrentFrameIndex, MaxFramesInFlight);
        InstanceDataBuffer.Write(instancesCustom, out ByteSize dataOffset);

        var tlasStructure = AccelerationStructures[CurrentFrameIndex];

        var buildRange = new VkAccelerationStructureBuildRangeInfoKHR
        {
            PrimitiveCount = instancesTlas.Length,
            PrimitiveOffset = (int)tlasOffset,
            FirstVertex = 0,
            TransformOffset = 0
        };

        // An update needs a structure already built with the same primitive count: last built with
        // 100 and now 100 gives an update, while 101 gives a rebuild.
        bool needsFullRebuild = !isBuilt[CurrentFrameIndex] || instancesTlas.Length != builtPrimitiveCount[CurrentFrameIndex];

        if (needsFullRebuild)
        {
            var buildInfo = new VkAccelerationStructureBuildGeometryInfoKHR
            {
                Type = VkAccelerationStructureTypeKHR.TopLevel,
                Flags = VkBuildAccelerationStructureFlagsKHR.AllowUpdate | VkBuildAccelerationStructureFlagsKHR.PreferFastTrace,
                Mode = VkBuildAccelerationStructureModeKHR.Build,
                DstAccelerationStructure = tlasStructure.Handle,
                GeometryCount = 1,
                Geometries = GeomInfo,
                ScratchData = new VkDeviceOrHostAddressKHR
                {
                    DeviceAddress = Utils.GetDeviceAddress(ScratchBuffer)
                }
            };
            // Points at the stack local buildRange, which stays alive for the recording call.
            var offsets = new Ptr<VkAccelerationStructureBuildRangeInfoKHR>(&buildRange);
            commandBuffer.BuildAccelerationStructuresKHR(new ReadOnlySpan<VkAccelerationStructureBuildGeometryInfoKHR>(in buildInfo), new ReadOnlySpan<Ptr<VkAccelerationStructureBuildRangeInfoKHR>>(in offsets));

            isBuilt[CurrentFrameIndex] = true;
            builtPrimitiveCount[CurrentFrameIndex] = instancesTlas.Length;
        }
        else
        {
            // Source and destination are the same structure, an in-place refit that is allowed
            // because the structure was built with AllowUpdate.
            var updateInfo = new VkAccelerationStructureBuildGeometryInfoKHR
            {
                Type = VkAccelerationStructureTypeKHR.TopLevel,
                Flags = VkBuildAccelerationStructureFlagsKHR.AllowUpdate | VkBuildAccelerationStructureFlagsKHR.PreferFastTrace,
                Mode = VkBuildAccelerationStructureModeKHR.Update,
                SrcAccelerationStructure = tlasStructure.Handle,
                DstAccelerationStructure = tlasStructure.Handle,
                GeometryCount = 1,
                Geometries = GeomInfo,
                ScratchData = new VkDeviceOrHostAddressKHR
                {
                    DeviceAddress = Utils.GetDeviceAddress(ScratchBuffer)
                }
            };
            var offsets = new Ptr<VkAccelerationStructureBuildRangeInfoKHR>(&buildRange);
            commandBuffer.BuildAccelerationStructuresKHR(new ReadOnlySpan<VkAccelerationStructureBuildGeometryInfoKHR>(in updateInfo), new ReadOnlySpan<Ptr<VkAccelerationStructureBuildRangeInfoKHR>>(in offsets));
        }

        // Converts the byte offset to elements: with a 32-byte T and dataOffset 65536,
        // InstanceOffset is 2048.
        var uniform = new UniformData { CurrentTlasIndex = CurrentFrameIndex, InstanceOffset = (int)(dataOffset / (ByteSize)sizeof(T)) };
        RenderSystem.Globals.TransientUniformBuffer.Write(uniform, out var tuniformOffset);
        // Consumed as the dynamic offset of binding 1 whenever the set is bound.
        DescriptorDynamicOffset[0] = (ByteSize32)tuniformOffset;

        // Makes this build's writes visible to ray tracing shaders and orders them before later
        // acceleration structure builds.
        var memoryBarrier = new VkMemoryBarrier2
        {
            SrcStageMask = VkPipelineStageFlags2.AccelerationStructureBuildKHR,
            SrcAccessMask = VkAccessFlags2.AccelerationStructureWriteKHR,
            DstStageMask = VkPipelineStageFlags2.RayTracingShaderKHR | VkPipelineStageFlags2.AccelerationStructureBuildKHR,
            DstAccessMask = VkAccessFlags2.AccelerationStructureReadKHR | VkAccessFlags2.AccelerationStructureWriteKHR
        };
        var depInfo = new VkDependencyInfo
        {
            MemoryBarrierCount = 1,
            MemoryBarriers = &memoryBarrier
        };

        commandBuffer.PipelineBarrier2(ref depInfo);
    }
    /// <summary>
    /// Frees the capacity resources, then the layout; the descriptor set itself is not freed here.
    /// </summary>
    public void Dispose()
    {
        FreeCapacityResources();
        DescriptorSetLayout.Dispose();
    }

    VkDescriptorSetLayout IDescriptorSetLayoutWrapper.DescriptorSetLayout => DescriptorSetLayout;
    VkDescriptorSet IDescriptorSetWrapper.DescriptorSet => DescriptorSet;
    /// <summary>
    /// Reports the offset of the uniform written by the most recent UpdateInstanceData.
    /// </summary>
    ByteSize? IDescriptorSetWrapper.DescriptorDynamicOffset => (ByteSize)DescriptorDynamicOffset[0];

}
