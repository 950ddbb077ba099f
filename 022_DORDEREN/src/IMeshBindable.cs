/*
 * Binds into a command buffer at the given position and attribute binding indices.
 */
using Ellatix.VulkanApi;

namespace DORDEREN;

public interface IMeshBindable
{
    void Bind(in CommandBuffer cmd, int positionBindingIndex, int attribBindingIndex);
}
