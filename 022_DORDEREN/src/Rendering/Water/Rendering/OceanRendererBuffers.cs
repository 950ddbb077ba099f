/*
 * Creates the GPU buffers for the culling pass: a host-visible uniform buffer with one
 * culling-data slot per frame, one device-local output index buffer per frame, and a single
 * indirect-draw argument buffer. The argument buffer is seeded through a staging upload that is
 * waited on before the method returns.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using static Ellatix.ByteSize;

namespace DORDEREN.Rendering.Water.Rendering;

public partial class OceanRenderer
{
    /// <summary>
    /// The buffer holds frames * stride bytes; for example, 3 frames with a 256-byte stride gives
    /// 768 bytes. It stays mapped for PerformCulling's writes, starts zero-filled, and is unmapped
    /// in Dispose.
    /// </summary>
    private void CreateCullingDataBuffer(Core.Renderer renderer, int inFrameCount)
    {
        _dynamicCullingDataBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "OceanCullingDataBuffer",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = inFrameCount * OceanCullingDataStride,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        _dynamicCullingDataMemory = _dynamicCullingDataBuffer.Map();
        _dynamicCullingDataMemory.AsSpan<float>().Fill(0f);
    }

    private void CreateCullingIndexBuffers(Core.Renderer renderer, int inFrameCount)
    {
        // Every buffer is sized for the largest ocean index count, so any LOD's culled output
        // fits.
        var maxIndices = PlanetMeshLibrary.MaxOceanIndexCount;

        _cullingIndexBuffers = new BufferEx[inFrameCount];

        for (var i = 0; i < inFrameCount; i++)
        {
            _cullingIndexBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "OceanCullingIndexBuffer",
                BufferUsage = VkBufferUsageFlags.IndexBuffer | VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.IndirectBuffer,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = maxIndices * Of<uint>()
            });
        }
    }

    /// <summary>
    /// Uploads one indexed-indirect command with IndexCount 0 and InstanceCount 1, and blocks until
    /// the copy finishes. PerformCulling later clears only IndexCount, so InstanceCount stays 1 for
    /// every draw.
    /// </summary>
    private void InitializeIndirectArgsBuffer()
    {
        _indirectDrawIndexedArgumentBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "OceanIndirectDrawIndexedArgumentBuffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.TransferDst,
            BufferSize = Of<VkDrawIndexedIndirectCommand>(),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        using var pool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1, VkCommandBufferLevel.Primary);

        var command = new VkDrawIndexedIndirectCommand
        {
            IndexCount = 0,
            InstanceCount = 1,
            FirstIndex = 0,
            VertexOffset = 0,
            FirstInstance = 0,
        };

        var srcBuffer = pool.AddStagingBuffer<VkDrawIndexedIndirectCommand>([command]);
        var transferBuffer = pool.NextCommandBuffer();

        transferBuffer.Begin();
        transferBuffer.CopyBuffer(srcBuffer.VkBuffer, _indirectDrawIndexedArgumentBuffer.VkBuffer, [new VkBufferCopy(ByteSize.Zero, ByteSize.Zero, Of<VkDrawIndexedIndirectCommand>())]);
        transferBuffer.End();

        pool.Submit().Wait();
    }
}
