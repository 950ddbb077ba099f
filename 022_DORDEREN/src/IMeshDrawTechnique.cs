/*
 * Draw strategy that records into a command buffer from a mesh draw context.
 */
using Ellatix.VulkanApi;

namespace DORDEREN;

public interface IMeshDrawTechnique
{
    void Draw(CommandBuffer commandBuffer, in MeshDrawContext context);
}
