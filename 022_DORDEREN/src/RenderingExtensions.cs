using System;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public static class RenderingExtensions
{
    /// <summary>
    /// Names the buffer for graphics debuggers.
    /// </summary>
    public static void SetName(this BufferEx buffer, ReadOnlySpan<byte> name) =>
        Program.GetRenderer().Device.SetDebugName(buffer.VkBuffer, name);
}
