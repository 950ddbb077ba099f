/*
 * Packs each mesh's positions, optional normals and UVs into one interleaved layout, and gives
 * every mesh a slice of two device buffers that all instances share: one for vertices, one for
 * indices. Each constructor reserves its byte ranges by advancing the shared running sizes. The
 * first Bind builds the shared buffers at the size reached by then, so every mesh has to be
 * constructed before any mesh is bound. Bind then writes the mesh's vertex and index bytes into a
 * staging buffer and records copies into its reserved slices. Rebuild reallocates the shared
 * buffers when the ray-tracing setting no longer matches their usage flags.
 */
using System;
using System.Threading;
using Ellatix.Numerics;
using Ellatix.Render.Mesh;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering.Raytracing;

namespace DORDEREN;

/// <summary><see cref="DeviceMeshInterleaved" /> represents a device-bound mesh.</summary>
/// <remarks>This mesh uses interleaved vertex data: all attributes are packed per vertex so each vertex’s data occupies one contiguous memory block.</remarks>
public class DeviceMeshInterleaved
{
    /// <summary>The CPU-side interleaved mesh.</summary>
    public RenderCore.MeshAsset HostMesh;

    /// <summary>All device meshes share buffers. This class simplifies load management.</summary>
    public static class Shared
    {
        /// <summary>
        /// Created in BuildBuffers and replaced by Rebuild; every instance's Vertices and Indices
        /// properties read these two buffers.
        /// </summary>
        public static BufferEx VertexAllocation;
        public static BufferEx IndexAllocation;
        /// <summary>
        /// Byte totals reserved so far by constructed meshes. Each new mesh takes the current value
        /// as its offset, and BuildBuffers uses the final totals as the buffer sizes.
        /// </summary>
        public static uint RunningVertexBufferSize;
        public static uint RunningIndexBufferSize;
        /// <summary>
        /// Every index is stored as 32 bits in the shared buffer, because Bind widens 16-bit
        /// indices. This type must stay Uint32 to match.
        /// </summary>
        public static VkIndexType UniversalIndexType = VkIndexType.Uint32;
        /// <summary>
        /// IsBuilding lets exactly one caller run the build, and IsBuilt releases the callers
        /// spinning in Bind.
        /// </summary>
        public static bool IsBuilding;
        public static bool IsBuilt;

        /// <summary>
        /// The compare-exchange flips IsBuilding from false to true for the first caller only.
        /// Later callers return at once, and Bind makes them wait on IsBuilt.
        /// </summary>
        public static void Build()
        {
            if (Interlocked.CompareExchange(ref IsBuilding, true, false)) return;
            BuildBuffers();
            Interlocked.Exchange(ref IsBuilt, true);
        }

        private static void BuildBuffers()
        {
            var renderer = Program.GetRenderer();
            var extraUsage = default(VkBufferUsageFlags);

            IBufferAllocator currentAllocator = renderer.Allocator;
            // With ray tracing on, the buffers come from a separate allocator and also get the
            // usage flags needed for acceleration-structure input and device-address access.
            if (GameSettings.Current.Graphics.IVARayTracing)
            {
                currentAllocator = new RaytraceAllocator(renderer.Device);
                extraUsage = VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR |
                             VkBufferUsageFlags.ShaderDeviceAddress |
                             VkBufferUsageFlags.StorageBuffer;
            }

            VertexAllocation = currentAllocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "DeviceMeshInterleaved Shared Vertices Buffer",
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = RunningVertexBufferSize,
                BufferUsage = VkBufferUsageFlags.TransferSrc |
                              VkBufferUsageFlags.TransferDst |
                              VkBufferUsageFlags.VertexBuffer |
                              extraUsage,
                BufferSharingMode = VkSharingMode.Exclusive
            });

            IndexAllocation = currentAllocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "DeviceMeshInterleaved Indices Buffer",
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = RunningIndexBufferSize,
                BufferUsage = VkBufferUsageFlags.TransferSrc |
                              VkBufferUsageFlags.TransferDst |
                              VkBufferUsageFlags.IndexBuffer |
                              extraUsage,
                BufferSharingMode = VkSharingMode.Exclusive
            });
        }

        /// <summary>
        /// Only acts when the ray-tracing setting and the vertex buffer's usage flags disagree. It
        /// allocates new buffers, copies the old contents across on the GPU, and disposes the old
        /// ones.
        /// </summary>
        public static void Rebuild()
        {
            var renderer = Program.GetRenderer();
            var neededUsage = VkBufferUsageFlags.AccelerationStructureBuildInputReadOnlyKHR |
                              VkBufferUsageFlags.ShaderDeviceAddress |
                              VkBufferUsageFlags.StorageBuffer;

            // The XOR is true when ray tracing is on but the buffer lacks the flags, or when it is
            // off but the buffer has them.
            var usageDifference = GameSettings.Current.Graphics.IVARayTracing ^
                                  ((VertexAllocation.BufferAllocationInfo.Usage & neededUsage) == neededUsage);

            if (usageDifference)
            {
                using var pool = renderer.Allocator.CreateStagingPool(renderer.Graphics, 1);
                var oldVertexBuffer = VertexAllocation;
                var oldIndexBuffer = IndexAllocation;

                // Replaces the shared fields with new buffers sized from the running totals. The
                // old handles are kept in locals so their contents can still be copied.
                BuildBuffers();

                var cmd = pool.NextCommandBuffer();
                cmd.Begin();
                cmd.CopyBuffer(oldVertexBuffer.VkBuffer, VertexAllocation.VkBuffer,
                    oldVertexBuffer.BufferSize);
                cmd.CopyBuffer(
                    oldIndexBuffer.VkBuffer, IndexAllocation.VkBuffer,
                    oldIndexBuffer.BufferSize);
                cmd.End();
                // Waiting for the submitted copy to finish keeps the old buffers alive until the
                // GPU has read them.
                pool.Submit().Wait();

                oldVertexBuffer.Dispose();
                oldIndexBuffer.Dispose();
            }
        }

        /// <summary>
        /// Both shared buffers are bound from byte zero, so a mesh's data sits at its own
        /// VerticesOffset and IndicesOffset inside them.
        /// </summary>
        public static void BindBuffers(CommandBuffer commandBuffer)
        {
            commandBuffer.BindIndexBuffer(IndexAllocation.VkBuffer, ByteSize.Zero, UniversalIndexType);
            commandBuffer.BindVertexBuffer(0, VertexAllocation.VkBuffer, ByteSize.Zero);
        }

        public static void Destroy()
        {
            VertexAllocation.Dispose();
            IndexAllocation.Dispose();
        }
    }

    public VkBuffer Vertices => Shared.VertexAllocation.VkBuffer;
    public VkBuffer Indices => Shared.IndexAllocation.VkBuffer;

    /// <summary>Whether this mesh has normals or not</summary>
    public bool HasNormal = false;

    /// <summary>Whether this mesh has UVs or not.</summary>
    public bool HasUV = false;

    // Vertex Buffer
    public ByteSize VertexStride;

    /// <summary>
    /// Byte ranges this mesh reserved in the shared vertex buffer. They are fixed in the
    /// constructor and used as copy targets in Bind.
    /// </summary>
    public ByteSize VerticesOffset;
    public ByteSize VerticesSize;

    public int IndexCount;
    public VkIndexType IndexType = VkIndexType.Uint16;
    public ByteSize IndicesStride;
    public ByteSize IndicesOffset;
    public ByteSize IndicesSize;

    /// <summary>
    /// Requires index and position data and throws otherwise. Normals and UVs are optional, and
    /// each one present makes the per-vertex stride longer.
    /// </summary>
    public DeviceMeshInterleaved(RenderCore.MeshAsset hostMesh)
    {
        HostMesh = hostMesh;

        if (hostMesh.IndexBuffer == null! || hostMesh.IndexBuffer.IsEmpty)
            throw new Exception("Function contract violated. MeshAsset must have index data.");

        var verticesSpan = hostMesh.GetVertexSpan<float3>(RenderCore.MeshAttribute.Position);
        if (verticesSpan.IsEmpty) throw new Exception("Function contract violated. MeshAsset must have position data.");

        // Example: a mesh with positions, normals and UVs has a stride of 12 + 12 + 8 = 32 bytes,
        // so 100 vertices need 3200 bytes.
        VertexStride = ByteSize.Of<float3>();
        if (!hostMesh.GetVertexSpan<float3>(RenderCore.MeshAttribute.Normal).IsEmpty)
        {
            HasNormal = true;
            VertexStride += ByteSize.Of<float3>();
        }

        if (!hostMesh.GetVertexSpan<float2>(RenderCore.MeshAttribute.Uv0).IsEmpty)
        {
            HasUV = true;
            VertexStride += ByteSize.Of<float2>();
        }

        VerticesSize = verticesSpan.Length * VertexStride;

        // Lock-free reservation. The loop reads the running size and tries to advance it by this
        // mesh's size. If another thread changed it in between, the exchange fails and the loop
        // tries again, so no two meshes get overlapping ranges.
        while (true)
        {
            var currentFilledSize = Shared.RunningVertexBufferSize;
            if (Interlocked.CompareExchange(ref Shared.RunningVertexBufferSize,
                    currentFilledSize + (uint)VerticesSize,
                    currentFilledSize) == currentFilledSize)
            {
                VerticesOffset = currentFilledSize;
                break;
            }
        }

        // A stride of 1 throws. A stride of 2 or 4 sets the source index type, and any other
        // stride leaves the default of Uint16.
        switch (hostMesh.IndexBuffer.Stride)
        {
            case 1: throw new NotImplementedException("No support for 8 bit mesh indices");
            case 2:
                IndexType = VkIndexType.Uint16;
                break;
            case 4:
                IndexType = VkIndexType.Uint32;
                break;
        }

        IndexCount = (int)hostMesh.IndexBuffer.Count;
        // The stored stride is 4 for every source index type because indices are widened to 32
        // bits. For example, 300 sixteen-bit indices reserve 1200 bytes.
        IndicesStride = 4;
        IndicesSize = IndicesStride * hostMesh.IndexBuffer.Count;

        while (true)
        {
            var currentFilledSize = Shared.RunningIndexBufferSize;
            if (Interlocked.CompareExchange(ref Shared.RunningIndexBufferSize,
                    currentFilledSize + (uint)IndicesSize,
                    currentFilledSize) == currentFilledSize)
            {
                IndicesOffset = currentFilledSize;
                break;
            }
        }
    }

    /// <summary>Binds the buffers of this mesh to the command buffer (shares buffers with other DeviceMeshInterleaved meshes for per-frame performance reasons).</summary>
    public void Bind()
    {
        // Bind triggers the one-time build of the shared buffers, then spins until IsBuilt is set,
        // even when another thread started the build.
        var renderer = Program.GetRenderer();
        Shared.Build();

        // Spin until build.
        while (!Interlocked.CompareExchange(ref Shared.IsBuilt, false, false)) { }

        // Get Attributes
        var indices = HostMesh.IndexBuffer!;
        var vertices = HostMesh.GetVertexSpan<float3>(RenderCore.MeshAttribute.Position);
        var normals = HostMesh.GetVertexSpan<float3>(RenderCore.MeshAttribute.Normal);
        var uvs = HostMesh.GetVertexSpan<float2>(RenderCore.MeshAttribute.Uv0);

        using var pool = renderer.Allocator.CreateStagingPool(renderer.Graphics, 1);
        // The staging buffer holds this mesh's vertex bytes first, and its index bytes follow at
        // byte VerticesSize.
        var staging = pool.AddStagingBuffer(VerticesSize + IndicesSize);

        using var map = staging.Map();
        var data = map.AsSpan();
        int offset = 0;
        // Writes each vertex's position, then its normal, then its UV, skipping any attribute this
        // mesh lacks. After the loop, offset equals VerticesSize.
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i].AsSpan().AsBytes().CopyTo(data[offset..]);
            offset += (int)ByteSize.Of<float3>();

            if (HasNormal)
            {
                normals[i].AsSpan().AsBytes().CopyTo(data[offset..]);
                offset += (int)ByteSize.Of<float3>();
            }

            if (HasUV)
            {
                uvs[i].AsSpan().AsBytes().CopyTo(data[offset..]);
                offset += (int)ByteSize.Of<float2>();
            }
        }

        // 16-bit indices are copied into a uint array before being written, to match the Uint32
        // index type bound for all meshes. 32-bit indices are copied as raw bytes.
        if (IndexType != VkIndexType.Uint32)
        {
            var shortLists = indices.AsSpan<ushort>();
            var intList = new uint[IndexCount];
            for (int i = 0; i < IndexCount; ++i) intList[i] = shortLists[i];
            intList.AsSpan().AsBytes().CopyTo(data[offset..]);
        }
        else
            indices.AsSpan<byte>().CopyTo(data[offset..]);

        var cmd = pool.NextCommandBuffer();

        cmd.Begin();

        // The first copy moves staging bytes 0 up to VerticesSize into the vertex buffer at this
        // mesh's VerticesOffset.
        var copyCmd = new VkBufferCopy
        {
            SrcOffset = 0,
            DstOffset = VerticesOffset,
            Size = VerticesSize
        };
        cmd.CopyBuffer(staging.VkBuffer, Vertices, copyCmd);

        // The second copy reuses the region struct to move the index bytes, which start right
        // after the vertices in staging, to IndicesOffset.
        copyCmd.SrcOffset = VerticesSize;
        copyCmd.DstOffset = IndicesOffset;
        copyCmd.Size = IndicesSize;
        cmd.CopyBuffer(staging.VkBuffer, Indices, copyCmd);

        cmd.End();
    }
}
