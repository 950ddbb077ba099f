/*
 * Records the particle update compute pass for one frame and builds the descriptor set it reads.
 * UpdateParticles fills the frame's CPU-visible active-slot list from the registered emitters. It
 * then dispatches one workgroup row per listed slot and records a barrier so that later compute
 * and vertex work sees the writes. WriteDescriptorSet must have run for a frame index before that
 * frame is dispatched, because the dispatch binds DescriptorSets[frameIndex] with that frame's
 * four buffers.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Particles;

public partial class ParticleUpdater<TUpdate, TRender>
{
    /// <summary>
    /// Runs the compute shader over the registered emitters that have live particles: this frame's
    /// active-slot list names their slots, and each workgroup row covers one slot's particles.
    /// </summary>
    public void UpdateParticles(CommandBuffer commandBuffer, float deltaTime, int frameIndex)
    {
        // The CPU writes this span directly. It must hold one entry for every emitter that can be
        // live at once, because an index past the span's end throws.
        var activeSlots = _activeSlotsMaps[frameIndex].AsSpan<uint>();
        int activeCount = 0;
        foreach (var emitter in RegisteredEmitters)
        {
            if (emitter.ActiveParticles == 0) continue;
            // Slots are packed in registration order, so row Y of the dispatch handles the slot in
            // activeSlots[Y]. Emitters with no live particles take no row.
            activeSlots[activeCount++] = (uint)emitter.BufferIndex;
        }
        // With no live emitter nothing is recorded at all, not even the barriers below.
        if (activeCount == 0) return;

        PreDispatch(commandBuffer, frameIndex);
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _pipeline);
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, PipelineLayout, 0, [DescriptorSets[frameIndex]], []);
        WritePushConstants(commandBuffer);
        // Ceiling division, so a last partial group is still launched. For example, 1000 particles
        // with a group size of 64 gives (1000 + 63) / 64 = 16 groups.
        int groupsPerSlot = (Pool.MaxParticlesPerEmitter + THREAD_GROUP_SIZE - 1) / THREAD_GROUP_SIZE;
        commandBuffer.Dispatch(groupsPerSlot, activeCount, 1);
        PostDispatch(commandBuffer, frameIndex);

        // The next updater reads what this one wrote.
        var stateBarrier = Utils.CreateBarrier(Pool.ParticleStateBuffer.VkBuffer, VkAccessFlags.ShaderWrite, VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite);
        var renderBarrier = Utils.CreateBarrier(Pool.ParticleRenderBuffers[frameIndex].VkBuffer, VkAccessFlags.ShaderWrite, VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite);
        // The state buffer is one buffer shared by all frames, while the render buffer is per
        // frame. The vertex stage is among the destinations, so vertex shaders after this point
        // see the render buffer's contents.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.VertexShader, bufferMemoryBarriers: [stateBarrier, renderBarrier]);
    }

    /// <summary>
    /// Binds the four fixed storage buffers of a frame's set: particle state, this frame's render
    /// output, this frame's emitter parameters and this frame's active-slot list.
    /// </summary>
    private unsafe void WriteDescriptorSet(Device device, int frameIndex)
    {
        // Entry i becomes binding i below, so this order is the shader's binding order. Each range
        // covers the whole buffer from offset zero.
        Span<VkDescriptorBufferInfo> infos = stackalloc VkDescriptorBufferInfo[4];
        infos[0] = new VkDescriptorBufferInfo { Buffer = Pool.ParticleStateBuffer.VkBuffer, Offset = ByteSize.Zero, Range = Pool.ParticleStateBuffer.BufferSize };
        infos[1] = new VkDescriptorBufferInfo { Buffer = Pool.ParticleRenderBuffers[frameIndex].VkBuffer, Offset = ByteSize.Zero, Range = Pool.ParticleRenderBuffers[frameIndex].BufferSize };
        infos[2] = new VkDescriptorBufferInfo { Buffer = Pool.EmitterParamsBuffers[frameIndex].VkBuffer, Offset = ByteSize.Zero, Range = Pool.EmitterParamsBuffers[frameIndex].BufferSize };
        infos[3] = new VkDescriptorBufferInfo { Buffer = _activeSlotsBuffers[frameIndex].VkBuffer, Offset = ByteSize.Zero, Range = _activeSlotsBuffers[frameIndex].BufferSize };

        Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[4];
        // BufferInfo holds raw pointers into infos, so the descriptor update has to happen inside
        // this fixed block while those pointers are valid.
        fixed (VkDescriptorBufferInfo* infoPointer = infos)
        {
            for (int binding = 0; binding < 4; binding++)
            {
                writes[binding] = new VkWriteDescriptorSet
                {
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DstBinding = binding,
                    DescriptorCount = 1,
                    DstSet = DescriptorSets[frameIndex],
                    BufferInfo = infoPointer + binding,
                };
            }
            device.UpdateDescriptorSets(writes);
        }
    }
}
