/*
 * Contracts for objects that record draws into a command buffer, or rebuild when asked.
 */
using Ellatix.VulkanApi;

namespace RenderCore;

public interface IDrawable : IDisposable
{
    void Draw(CommandBuffer commandBuffer);
    void OnRefresh();
}

public interface IRebuildable
{
    void Rebuild();
}
