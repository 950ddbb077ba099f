/*
 * Contract for a particle renderer: register meshes to get draw ranges, queue indexed indirect
 * draws per frame index, record color commands, reset frames and rebuild.
 */
using System;
using Ellatix.VulkanApi;
using DORDEREN.Rendering.Particles;

namespace DORDEREN.Rendering.Particles;

public interface IParticleRenderer : IDisposable
{
    MeshDrawInfo RegisterMesh(ParticleMeshReference meshRef);
    void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex);
    void Rebuild();
    void AddDrawCommand(int frameIndex, VkDrawIndexedIndirectCommand command);
    void ResetFrame(int frameIndex);
}
