using Ellatix.VulkanApi;

namespace DORDEREN.Rendering;

/// <summary>
/// An image rendered into or sampled that tracks its own layout and access state, so barriers are
/// made from the state it was last left in.
/// </summary>
public interface IRenderImage
{
    string Name { get; }

    bool IsColor { get; }

    bool IsDepth { get; }

    bool HasStencil { get; }

    VkImageView GetRenderView(int inLayer = 0, int inMipLevel = 0);

    /// <summary>
    /// Makes the barrier from the layer's saved state to the new one; false when none is needed.
    /// With inSyncState the new state is saved.
    /// </summary>
    bool CreateBarrier(ImageBarrierInfo inNewState, out VkImageMemoryBarrier2 outBarrier, int inLayer = 0, bool inForceBarrier = false, bool inSyncState = true);
}
