/*
 * Builds and caches bottom-level acceleration structures for meshes. RaytraceBlasRef wraps one
 * structure as a loaded asset and disposes it when the asset is destroyed. RaytraceAllocator wraps
 * another allocator and adds the buffer usages and device-address memory flag that
 * acceleration-structure building needs. RaytraceBlasSystem is an asset manager keyed by asset
 * name. It builds each structure from the mesh system's shared vertex and index buffer addresses
 * and the mesh's offsets, or from addresses the caller supplies.
 */
using Ellatix;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using DORDEREN.Rendering;

namespace DORDEREN.Rendering.Raytracing;

public class RaytraceBlasRef : LoadedAssetRef
{
    protected readonly Ellatix.VulkanApi.Device Device;
    public readonly RaytracingRendererUtils.AccelerationStructure AccelerationStructure;
    public Ellatix.VulkanApi.VkDeviceAddress DeviceAddress => AccelerationStructure.DeviceAddress;
    public Ellatix.VulkanApi.VkAccelerationStructureKHR Handle => AccelerationStructure.Handle;

    public RaytraceBlasRef(Core.AssetName name, Ellatix.VulkanApi.Device device, RaytracingRendererUtils.AccelerationStructure accelerationStructure)
    {
        Id = name;
        Device = device;
        AccelerationStructure = accelerationStructure;
    }

    protected override void Destroy()
    {
        AccelerationStructure.Dispose();
    }
}

/// <summary>
/// Every call except AllocateBuffer goes straight to Parent, so the only change it makes is to the
/// buffer and memory create info.
/// </summary>
public class RaytraceAllocator(IBufferAllocator sourceAllocator) : IBufferAllocator
{
    public readonly IBufferAllocator Parent = sourceAllocator;

    public unsafe BufferAllocationInfo AllocateBuffer(
        in string name,
        in Ellatix.VulkanApi.VkBufferCreateInfo bufferCreateInfo,
        in AllocationInfo.CreateInfo allocateCreateInfo)
    {
        var createInfo = bufferCreateInfo;
        // Acceleration-structure builds read geometry through device addresses, so the buffer
        // needs address and build-input usages on top of whatever the caller asked for.
        createInfo.Usage |= VkBufferUsageFlags.StorageBuffer;
        createInfo.Usage |= VkBufferUsageFlags.ShaderDeviceAddress;
        createInfo.Usage |= VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR;
        // In Vulkan, memory bound to a ShaderDeviceAddress buffer has to be allocated with the
        // DeviceAddress flag, given here through a chained VkMemoryAllocateFlagsInfo.
        var flags = new Ellatix.VulkanApi.VkMemoryAllocateFlagsInfo()
        {
            Flags = VkMemoryAllocateFlags.DeviceAddress
        };

        AllocationInfo.CreateInfo allocInfo = allocateCreateInfo;
        // Next is replaced by a pointer to the stack-local flags. It is only valid until this
        // method returns, which the Parent call below stays within. Any Next the caller set is not
        // kept.
        allocInfo.Next = (Ellatix.Pointers.Ptr)(void*)(&flags);

        return Parent.AllocateBuffer(in name, in createInfo, in allocInfo);
    }

    public Ellatix.VulkanApi.Device GetDevice() => Parent.GetDevice();

    public Ellatix.Pointers.Ptr MapMemory(in AllocationMapInfo allocationMapInfo) =>
        Parent.MapMemory(in allocationMapInfo);

    public void UnmapMemory(in AllocationMapInfo allocationMapInfo) =>
        Parent.UnmapMemory(in allocationMapInfo);

    public void FreeAllocation(in BufferAllocationInfo inAllocation) =>
        Parent.FreeAllocation(in inAllocation);

    /// <summary>
    /// The explicit interface members forward to the public ones, so calls through either interface
    /// go through the usage and flag additions.
    /// </summary>
    BufferAllocationInfo IBufferAllocator.AllocateBuffer(
        in string name,
        in Ellatix.VulkanApi.VkBufferCreateInfo bufferCreateInfo,
        in AllocationInfo.CreateInfo allocateCreateInfo) =>
        AllocateBuffer(in name, in bufferCreateInfo, in allocateCreateInfo);

    void IBufferAllocator.FreeAllocation(in BufferAllocationInfo inAllocation) =>
        FreeAllocation(in inAllocation);

    Ellatix.Pointers.Ptr IAllocator.MapMemory(in AllocationMapInfo allocationMapInfo) => MapMemory(in allocationMapInfo);
    void IAllocator.UnmapMemory(in AllocationMapInfo allocationMapInfo) => UnmapMemory(in allocationMapInfo);

    public Ellatix.VulkanApi.VkAllocator VkAllocator =>
        Parent.VkAllocator;
}

public class RaytraceBlasSystem<TVertex>(IGlobalRenderSystem vkCtx, MeshIndirectSystem<TVertex> meshSystem, IBufferAllocator allocator)
    : AssetManager<RaytraceBlasRef>(1024), IDisposable
    where TVertex : unmanaged, IInterleavedVertex
{
    protected readonly IVulkanContext DeviceCtx = vkCtx.DeviceContext;
    /// <summary>
    /// A null allocator falls back to the global allocator from the render system.
    /// </summary>
    protected readonly IBufferAllocator Allocator = allocator ?? vkCtx.Globals.Allocator;
    protected readonly MeshIndirectSystem<TVertex> MeshSystem = meshSystem;

    /// <summary>
    /// The vertex and index buffer addresses are read once, when the system is constructed, and
    /// every structure from CreateAsset uses them with its own mesh offsets.
    /// </summary>
    protected readonly Ellatix.VulkanApi.VkDeviceAddress VertexBufferAddress =
        VkDeviceExtensions.GetBufferDeviceAddress(vkCtx.DeviceContext.Device, new() { Buffer = meshSystem.VertexPosBuffer });

    protected readonly Ellatix.VulkanApi.VkDeviceAddress IndexBufferAddress =
        VkDeviceExtensions.GetBufferDeviceAddress(vkCtx.DeviceContext.Device, new() { Buffer = meshSystem.IndexBuffer });

    protected override RaytraceBlasRef CreateAsset(Core.AssetName name)
    {
        // The mesh is loaded or fetched under the same name, and its offset data locates this mesh
        // inside the shared buffers.
        var meshRef = MeshSystem.GetOrLoad(name);
        var vertexBufferAddress = VertexBufferAddress;
        var indexBufferAddress = IndexBufferAddress;

        return RaytraceBlasUtils.CreateBLAS(
            DeviceCtx,
            Allocator,
            name,
            vertexBufferAddress,
            indexBufferAddress,
            MeshSystem.IndexType,
            ByteSize.Of<TVertex>(),
            meshRef.Data);
    }

    /// <summary>
    /// Builds a structure from caller-supplied buffers, for geometry the mesh system does not hold.
    /// </summary>
    public RaytraceBlasRef CreateCustom(
        Core.AssetName name,
        Ellatix.VulkanApi.VkDeviceAddress vertexBufferDeviceAddress,
        Ellatix.VulkanApi.VkDeviceAddress indexBufferDeviceAddress,
        VkIndexType indexType,
        ByteSize vertexStride,
        MeshOffsetData meshOffsetData)
    {
        var accelerationStructure = RaytraceBlasUtils.CreateBLAS(
            DeviceCtx,
            Allocator,
            name,
            vertexBufferDeviceAddress,
            indexBufferDeviceAddress,
            indexType,
            vertexStride,
            meshOffsetData);
        // TryAdd's result is not checked; the new structure is returned whether or not it was
        // added.
        TryAdd(accelerationStructure);

        return accelerationStructure;
    }

    /// <summary>
    /// Disposal is left to the base manager's DisposeAll.
    /// </summary>
    public void Dispose() => DisposeAll();
}
