/*
 * Binds itself to a Core.Renderer using a StagingPool.
 */
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public interface IBinder
{
    void Bind(Core.Renderer renderer, StagingPool stagingPool);
}
