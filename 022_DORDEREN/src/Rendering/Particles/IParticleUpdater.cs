/*
 * Contract for a particle updater over one update/render data pair: emitters register and
 * unregister, and UpdateParticles records per-frame work into a command buffer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Particles;

public interface IParticleUpdater<TUpdate, TRender> : IDisposable
    where TUpdate : unmanaged, IParticleUpdateData
    where TRender : unmanaged, IParticleRenderData
{
    void Rebuild();
    void RegisterEmitter(ParticleEmitter<TUpdate, TRender> emitter);
    void UnregisterEmitter(ParticleEmitter<TUpdate, TRender> emitter);
    void UpdateParticles(CommandBuffer commandBuffer, float deltaTime, int frameIndex);
}
