using System;
using System.Collections.Generic;
using Ellatix.VulkanApi;
using RenderCore;

namespace DORDEREN.Rendering;

/// <summary>
/// Keeps returned streaming images for reuse by a later request of the same format, size and mip
/// count, so resident sets reuse a few images instead of allocating on every promotion.
/// </summary>
public sealed class FreeImagePool : IDisposable
{
    private readonly Dictionary<(VkFormat Format, int Width, int Height, int MipLevels), Stack<SimpleVkTexture>> _idle = [];

    public int IdleCount { get; private set; }

    /// <summary>
    /// Images made by the pool over its lifetime.
    /// </summary>
    public int CreatedCount { get; private set; }

    /// <summary>
    /// An idle image of the shape, or a new one from create.
    /// </summary>
    public SimpleVkTexture Rent(VkFormat inFormat, int inWidth, int inHeight, int inMipLevels, Func<SimpleVkTexture> inCreate)
    {
        if (_idle.TryGetValue((inFormat, inWidth, inHeight, inMipLevels), out var stack) && stack.TryPop(out var image))
        {
            IdleCount--;
            return image;
        }

        CreatedCount++;
        return inCreate();
    }

    public void Return(SimpleVkTexture inImage)
    {
        var extent = inImage.Extent;
        var key = (inImage.Format, extent.Width, extent.Height, inImage.MipMapCount);
        if (!_idle.TryGetValue(key, out var stack))
        {
            _idle[key] = stack = new Stack<SimpleVkTexture>();
        }

        stack.Push(inImage);
        IdleCount++;
    }

    public void Dispose()
    {
        foreach (var stack in _idle.Values)
        {
            foreach (var image in stack)
            {
                image.Dispose();
            }
        }

        _idle.Clear();
        IdleCount = 0;
    }
}
