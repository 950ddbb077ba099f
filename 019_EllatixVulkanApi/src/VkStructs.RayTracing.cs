/*
 * Describes acceleration-structure builds and ray tracing pipelines. A build names geometries
 * whose data lives in overlapping unions, selected by GeometryType and by whether the build runs
 * on the device or the host, and it sizes its buffers from
 * VkAccelerationStructureBuildSizesInfoKHR. Instances reach packed fields through masking
 * properties, and VkDeviceAddress wraps the 64-bit GPU addresses that the unions and binding table
 * regions carry. Union members overwrite one another, so the member matching the type in use must
 * be the one written.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.VulkanApi;

// Acceleration structures and ray tracing pipelines, in VkStructs.cs's form.

public unsafe struct VkAccelerationStructureBuildGeometryInfoKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureBuildGeometryInfoKHR;
    public void* Next;
    public VkAccelerationStructureTypeKHR Type;
    public VkBuildAccelerationStructureFlagsKHR Flags;
    public VkBuildAccelerationStructureModeKHR Mode;
    /// <summary>
    /// SrcAccelerationStructure is read only when Mode asks to update an existing structure.
    /// </summary>
    public VkAccelerationStructureKHR SrcAccelerationStructure;
    public VkAccelerationStructureKHR DstAccelerationStructure;
    public int GeometryCount;
    /// <summary>
    /// Exactly one of Geometries and GeometryPointers may be non-null, and either supplies
    /// GeometryCount geometries.
    /// </summary>
    public VkAccelerationStructureGeometryKHR* Geometries;
    public VkAccelerationStructureGeometryKHR** GeometryPointers;
    public VkDeviceOrHostAddressKHR ScratchData;
}

public struct VkAccelerationStructureBuildRangeInfoKHR
{
    /// <summary>
    /// Each range pairs with the geometry at the same index; PrimitiveCount counts triangles, boxes
    /// or instances according to that geometry's type.
    /// </summary>
    public int PrimitiveCount;
    public int PrimitiveOffset;
    public int FirstVertex;
    public int TransformOffset;
}

public unsafe struct VkAccelerationStructureBuildSizesInfoKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureBuildSizesInfoKHR;
    public void* Next;
    /// <summary>
    /// The size query fills these: AccelerationStructureSize sizes the buffer region in
    /// VkAccelerationStructureCreateInfoKHR, and BuildScratchSize or UpdateScratchSize sizes the
    /// scratch memory behind ScratchData for the chosen mode.
    /// </summary>
    public ulong AccelerationStructureSize;
    public ulong UpdateScratchSize;
    public ulong BuildScratchSize;
}

public unsafe struct VkAccelerationStructureCreateInfoKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureCreateInfoKHR;
    public void* Next;
    public VkAccelerationStructureCreateFlagsKHR CreateFlags;
    public VkBuffer Buffer;
    public ulong Offset;
    public ulong Size;
    public VkAccelerationStructureTypeKHR Type;
    public ulong DeviceAddress;
}

public unsafe struct VkAccelerationStructureDeviceAddressInfoKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureDeviceAddressInfoKHR;
    public void* Next;
    public VkAccelerationStructureKHR AccelerationStructure;
}

public unsafe struct VkAccelerationStructureGeometryKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureGeometryKHR;
    public void* Next;
    public VkGeometryTypeKHR GeometryType;
    /// <summary>
    /// The union has no constructor, so the chosen member's SType is set only when a constructed
    /// value is assigned to it.
    /// </summary>
    public VkAccelerationStructureGeometryDataKHR Geometry;
    public VkGeometryFlagsKHR Flags;
}

[StructLayout(LayoutKind.Explicit)]
public struct VkAccelerationStructureGeometryDataKHR
{
    /// <summary>
    /// All three members start at offset 0, so the union is as large as its largest member and
    /// writing one overwrites the others.
    /// </summary>
    [FieldOffset(0)] public VkAccelerationStructureGeometryTrianglesDataKHR Triangles;
    [FieldOffset(0)] public VkAccelerationStructureGeometryAabbsDataKHR Aabbs;
    [FieldOffset(0)] public VkAccelerationStructureGeometryInstancesDataKHR Instances;
}

public unsafe struct VkAccelerationStructureGeometryTrianglesDataKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureGeometryTrianglesDataKHR;
    public void* Next;
    public VkFormat VertexFormat;
    public VkDeviceOrHostAddressConstKHR VertexData;
    /// <summary>
    /// VertexStride is the byte distance between vertices, 12 for tightly packed three-float
    /// positions, and MaxVertex is the highest vertex index the build may read.
    /// </summary>
    public ulong VertexStride;
    public int MaxVertex;
    public VkIndexType IndexType;
    public VkDeviceOrHostAddressConstKHR IndexData;
    public VkDeviceOrHostAddressConstKHR TransformData;
}

public unsafe struct VkAccelerationStructureGeometryInstancesDataKHR()
{
    public VkStructureType SType = VkStructureType.AccelerationStructureGeometryInstancesDataKHR;
    public void* Next;
    /// <summary>
    /// ArrayOfPointers chooses whether Data addresses an array of
    /// VkAccelerationStructureInstanceKHR or an array of addresses of such instances.
    /// </summary>
    public Bool32 ArrayOfPointers;
    public VkDeviceOrHostAddressConstKHR Data;
}

/// <summary>
/// One instance of a top-level structure. The custom index and mask share one 32-bit word (24 and
/// 8 bits), as do the binding table offset and the flags.
/// </summary>
public struct VkAccelerationStructureInstanceKHR
{
    public VkTransformMatrixKHR Transform;
    private uint _instanceCustomIndexAndMask;
    private uint _recordOffsetAndFlags;
    /// <summary>
    /// Holds the device address of the referenced bottom-level structure, as the
    /// VkAccelerationStructureDeviceAddressInfoKHR query returns it.
    /// </summary>
    public VkDeviceAddress AccelerationStructureReference;

    public uint InstanceCustomIndex
    {
        readonly get => _instanceCustomIndexAndMask & 0xFFFFFF;
        // The setter keeps the high byte and stores only the low 24 bits of value, so 0x1234567 is
        // stored as 0x234567.
        set => _instanceCustomIndexAndMask = (_instanceCustomIndexAndMask & 0xFF000000) | (value & 0xFFFFFF);
    }

    public uint Mask
    {
        readonly get => _instanceCustomIndexAndMask >> 24;
        // The value is shifted left 24, so bits above its low eight are lost; Mask 0xFF with
        // InstanceCustomIndex 5 gives the word 0xFF000005, and the getter returns 0xFF.
        set => _instanceCustomIndexAndMask = (_instanceCustomIndexAndMask & 0xFFFFFF) | (value << 24);
    }

    public uint InstanceShaderBindingTableRecordOffset
    {
        readonly get => _recordOffsetAndFlags & 0xFFFFFF;
        set => _recordOffsetAndFlags = (_recordOffsetAndFlags & 0xFF000000) | (value & 0xFFFFFF);
    }

    public VkGeometryInstanceFlagsKHR Flags
    {
        readonly get => (VkGeometryInstanceFlagsKHR)(_recordOffsetAndFlags >> 24);
        // As with Mask, only the low eight bits of the flags survive the shift.
        set => _recordOffsetAndFlags = (_recordOffsetAndFlags & 0xFFFFFF) | ((uint)value << 24);
    }
}

/// <summary>
/// A 3x4 row-major affine transform, one row per field.
/// </summary>
public struct VkTransformMatrixKHR
{
    /// <summary>
    /// The fourth element of each row is the translation along that row's axis.
    /// </summary>
    public float4 X;
    public float4 Y;
    public float4 Z;
}

/// <summary>
/// A GPU virtual address, as vkGetBufferDeviceAddress returns it.
/// </summary>
public readonly struct VkDeviceAddress(ulong value)
{
    /// <summary>
    /// The cast keeps the same 64 bits in an unchecked context, so -1 becomes ulong.MaxValue.
    /// </summary>
    public VkDeviceAddress(long value) : this((ulong)value)
    {
    }

    public ulong Value { get; } = value;

    /// <summary>
    /// Lets an address go straight into plain ulong fields such as
    /// VkStridedDeviceAddressRegionKHR.DeviceAddress.
    /// </summary>
    public static implicit operator ulong(VkDeviceAddress address) => address.Value;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct VkDeviceOrHostAddressKHR
{
    /// <summary>
    /// Device-side builds read DeviceAddress and host-side builds read HostAddress; both share the
    /// same bytes.
    /// </summary>
    [FieldOffset(0)] public VkDeviceAddress DeviceAddress;
    [FieldOffset(0)] public void* HostAddress;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct VkDeviceOrHostAddressConstKHR
{
    [FieldOffset(0)] public VkDeviceAddress DeviceAddress;
    [FieldOffset(0)] public void* HostAddress;
}

public unsafe struct VkRayTracingPipelineCreateInfoKHR()
{
    public VkStructureType SType = VkStructureType.RayTracingPipelineCreateInfoKHR;
    public void* Next;
    public VkPipelineCreateFlags Flags;
    public int StageCount;
    public VkPipelineShaderStageCreateInfo* Stages;
    public int GroupCount;
    public VkRayTracingShaderGroupCreateInfoKHR* Groups;
    /// <summary>
    /// One allows tracing only from ray generation shaders; larger values let hit shaders trace
    /// further rays.
    /// </summary>
    public int MaxPipelineRayRecursionDepth;
    public VkPipelineLibraryCreateInfoKHR* LibraryInfo;
    public VkRayTracingPipelineInterfaceCreateInfoKHR* LibraryInterface;
    public VkPipelineDynamicStateCreateInfo* DynamicState;
    public VkPipelineLayout Layout;
    public VkPipeline BasePipelineHandle;
    public int BasePipelineIndex;
}

public unsafe struct VkRayTracingShaderGroupCreateInfoKHR()
{
    public VkStructureType SType = VkStructureType.RayTracingShaderGroupCreateInfoKHR;
    public void* Next;
    public VkRayTracingShaderGroupTypeKHR Type;
    /// <summary>
    /// Each field indexes Stages, or is uint.MaxValue when the group lacks that shader; general
    /// groups fill GeneralShader, and hit groups fill the other three.
    /// </summary>
    public uint GeneralShader;
    public uint ClosestHitShader;
    public uint AnyHitShader;
    public uint IntersectionShader;
    public void* ShaderGroupCaptureReplayHandle;
}

public struct VkStridedDeviceAddressRegionKHR
{
    /// <summary>
    /// Record i of the shader binding table region sits at DeviceAddress + i * Stride.
    /// </summary>
    public ulong DeviceAddress;
    public ulong Stride;
    public ulong Size;
}
