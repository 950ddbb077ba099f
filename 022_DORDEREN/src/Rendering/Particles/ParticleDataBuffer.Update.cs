using System;
using System.Runtime.InteropServices;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Particles;

public partial class ParticleDataBuffer<TUpdate, TRender>
{
    /// <summary>
    /// Writes the queued spawns into this frame's staging buffer and records their copy into the
    /// state buffer, one region per run of consecutive particles, then makes the copy visible to
    /// the update shaders.
    /// </summary>
    public void Update(CommandBuffer commandBuffer, int frameIndex)
    {
        if (_pendingSpawns.Count == 0) return;

        _pendingSpawns.Sort(_spawnSlotOrder);
        var staging = _stagingMaps[frameIndex].AsSpan<TUpdate>();
        _copyRegions.Clear();
        int runStart = -1, runCount = 0;
        foreach (var spawn in _pendingSpawns)
        {
            int index = spawn.EmitterIndex * MaxParticlesPerEmitter + spawn.ParticleIndex;
            staging[index] = spawn.Data;
            // A duplicate for the same particle lands on the same index and only overwrites it.
            if (runCount > 0 && index == runStart + runCount - 1) continue;
            if (runCount > 0 && index == runStart + runCount)
            {
                runCount++;
                continue;
            }
            if (runCount > 0) AddCopyRegion(runStart, runCount);
            runStart = index;
            runCount = 1;
        }
        AddCopyRegion(runStart, runCount);
        _pendingSpawns.Clear();

        commandBuffer.CopyBuffer(_stagingBuffers[frameIndex].VkBuffer, ParticleStateBuffer.VkBuffer, CollectionsMarshal.AsSpan(_copyRegions));
        var barrier = Utils.CreateBarrier(ParticleStateBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: [barrier]);
    }

    public void Dispose()
    {
        ParticleStateBuffer.Dispose();
        for (int i = 0; i < ParticleRenderBuffers.Length; i++)
        {
            ParticleRenderBuffers[i].Dispose();
            // Maps are released before the buffers behind them.
            _emitterParamsMaps[i].Unmap();
            EmitterParamsBuffers[i].Dispose();
            _stagingMaps[i].Unmap();
            _stagingBuffers[i].Dispose();
        }
    }
}
