/*
 * Appends particle meshes to one shared vertex buffer and one shared index buffer. For each mesh
 * it records where the data was placed, in a dictionary keyed by the mesh reference's hash. Each
 * upload goes through a one-shot staging pool and waits for the copy to finish. Then the running
 * vertex and index offsets move past the new data, so the next mesh is placed after it. The buffer
 * type decides whether vertices hold positions only or interleaved position, normal and UV data.
 */
using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Particles.MeshBuffers;

public partial class ParticleMeshBuffer
{
    /// <summary>
    /// Copies the mesh into the shared buffers after the meshes already there and records where it
    /// landed. A reference with no host mesh gets an empty, invalid draw info.
    /// </summary>
    private MeshDrawInfo Register(ParticleMeshReference meshRef)
    {
        // The draw info is stored even when there is no mesh, so a missing mesh is recorded as a
        // default, empty entry.
        if (meshRef.Mesh?.Get().HostMesh is not { } mesh)
            return _drawInfos[meshRef.Hash] = default;

        var positions = mesh.GetVertexSpan<float3>(MeshAttribute.Position);
        // The vertex count comes from the position attribute. The normal and UV spans are expected
        // to have at least this many entries.
        int vertexCount = positions.Length;
        int indexCount = mesh.IndexCount;

        // Indices are stored as 32-bit whatever width the mesh holds them in.
        var indices = new uint[indexCount];
        var indexBytes = mesh.IndexBuffer!.AsSpan();
        if (mesh.IndexBuffer.Stride == ByteSize.Of<ushort>())
        {
            var shortIndices = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(indexBytes);
            // 16-bit indices are widened one at a time. Any other stride is read as 32-bit and
            // copied directly.
            for (int i = 0; i < indexCount; i++) indices[i] = shortIndices[i];
        }
        else
        {
            // Only the first indexCount values are copied, so the mesh's buffer may be longer than
            // that.
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(indexBytes)[..indexCount].CopyTo(indices);
        }

        var renderer = Program.GetRenderer();
        // Disposing the pool at the end of the using block frees the staging buffers, which is why
        // the submission is waited on inside the block.
        using (StagingPool stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute, 1))
        {
            CommandBuffer commandBuffer = stagingPool.NextCommandBuffer();
            commandBuffer.Begin();
            BufferEx vertexStaging;
            ByteSize vertexStride;
            if (_meshBufferType == MeshBufferType.Position)
            {
                // Position-only meshes are uploaded as bare float3 values, 12 bytes per vertex.
                vertexStaging = stagingPool.AddStagingBuffer<float3>(positions);
                vertexStride = ByteSize.Of<float3>();
            }
            else
            {
                var normals = mesh.GetVertexSpan<float3>(MeshAttribute.Normal);
                var uvs = mesh.GetVertexSpan<float2>(MeshAttribute.Uv0);
                var vertices = new PositionNormalUvVertex[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                    vertices[i] = new PositionNormalUvVertex { Position = positions[i], Normal = normals[i], UV = uvs[i] };
                // Other mesh types are interleaved into one struct per vertex, so the stride is
                // the size of that struct.
                vertexStaging = stagingPool.AddStagingBuffer<PositionNormalUvVertex>(vertices);
                vertexStride = ByteSize.Of<PositionNormalUvVertex>();
            }
            BufferEx indexStaging = stagingPool.AddStagingBuffer<uint>(indices);

            commandBuffer.CopyBuffer(vertexStaging.VkBuffer, _vertexBuffer.VkBuffer, new VkBufferCopy
            {
                SrcOffset = ByteSize.Zero,
                DstOffset = vertexStride * _nextVertexOffset,
                Size = vertexStride * vertexCount,
            });
            // Indices are copied unchanged, so they stay relative to the mesh's own first vertex.
            // The vertex offset stored in the draw info is what places them in the shared buffer.
            commandBuffer.CopyBuffer(indexStaging.VkBuffer, _indexBuffer.VkBuffer, new VkBufferCopy
            {
                SrcOffset = ByteSize.Zero,
                DstOffset = ByteSize.Of<uint>(_nextIndexOffset),
                Size = ByteSize.Of<uint>(indexCount),
            });
            commandBuffer.End();
            // Waiting here blocks the calling thread until the GPU copy is done. That keeps the
            // staging buffers alive for the whole copy.
            stagingPool.Submit().Wait();
        }

        // The draw info records the offsets from before this mesh was added, which is where its
        // data begins.
        var info = new MeshDrawInfo(_nextIndexOffset, _nextVertexOffset, indexCount);
        _nextVertexOffset += vertexCount;
        _nextIndexOffset += indexCount;
        return _drawInfos[meshRef.Hash] = info;
    }

    /// <summary>
    /// Binds the shared vertex buffer at binding 0 and the index buffer.
    /// </summary>
    public void Bind(CommandBuffer commandBuffer)
    {
        commandBuffer.BindVertexBuffer(0, _vertexBuffer.VkBuffer);
        // The index buffer is bound from offset zero. Each draw picks its range with the first
        // index from its draw info.
        commandBuffer.BindIndexBuffer(_indexBuffer.VkBuffer, ByteSize.Zero, IndexType);
    }

    public void Dispose()
    {
        _vertexBuffer.Dispose();
        _indexBuffer.Dispose();
    }
}
