/*
 * Filters a shadow render target on a command buffer, given per-texel world sizes and a
 * world-space filter size, and draws ImGui controls.
 */
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

public interface IPostTextureFilter : IDisposable
{
    void Dispatch(CommandBuffer inCmdBuffer,
        ShadowRenderTarget inTarget,
        ReadOnlySpan<float> inTexelWorldSizes,
        float inFilterSizeWorld);

    void DrawImGui();
}
