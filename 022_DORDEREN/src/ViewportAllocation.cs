/*
 * Pairs a viewport id with its shader slot, then bundles that pair with the renderer and ImGui
 * sampler into the context that viewport constructors read.
 */
using DORDEREN.Rendering;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;

namespace DORDEREN;

// A slot reservation from which a viewport can be constructed.
internal readonly record struct ViewportAllocation(ViewportId Id, int ShaderSlot);

public readonly struct ViewportCreationContext
{
    public ViewportId Id { get; }

    public int ShaderSlot { get; }

    public Core.Renderer Renderer { get; }

    public Ellatix.VulkanApi.VkSampler ImGuiSampler { get; }

    /// <summary>
    /// Valid means a valid id and a non-null renderer; ViewportBase's constructor throws
    /// ArgumentException when this is false.
    /// </summary>
    public bool IsValid => Id.IsValid && Renderer is not null;

    internal ViewportCreationContext(ViewportAllocation allocation, Core.Renderer renderer, Ellatix.VulkanApi.VkSampler imguiSampler)
    {
        Id = allocation.Id;
        ShaderSlot = allocation.ShaderSlot;
        Renderer = renderer;
        ImGuiSampler = imguiSampler;
    }
}
