/*
 * Holds a render pass handle together with its clear values. Dispose releases only the clear-value
 * list.
 */
using System;
using Ellatix.Collections;
using Ellatix.VulkanApi;

namespace Core;

public class SwapchainPassState : IDisposable
{
    public VkRenderPass Pass;
    public NativeList<VkClearValue> ClearValues;

    public void Dispose()
    {
        ClearValues?.Dispose();
    }
}
