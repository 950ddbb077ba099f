/*
 * Owns the render target of one depth-normal pre-pass. Build creates it at the renderer's extent,
 * with an R16G16B16A16 float color image, the renderer's depth format and the sample count from
 * GameSettings. Rebuild resizes and resamples that same target, and Dispose releases it. Target is
 * null until Build runs, so the properties and Rebuild need Build to have run first.
 */
using System;
using Ellatix.VulkanApi;
using DORDEREN.Rendering;

namespace DORDEREN;

//RENDER PASS
public class PrePassData(string debugName) : IDisposable
{
    private readonly string _debugName = debugName;

    public DORDEREN.Rendering.RenderTarget Target = null!;

    public bool MultisamplingEnabled => Target.Samples != VkSampleCountFlags.Count1;

    public DORDEREN.Rendering.RenderImage NormalTextureForSampling => Target.ColorImage;
    public DORDEREN.Rendering.RenderImage DepthTextureForSampling => Target.DepthImage;

    /// <summary>
    /// A multisampled target copies its depth from DepthMsaa, while a single-sample target uses
    /// DepthImage directly.
    /// </summary>
    public DORDEREN.Rendering.RenderImage DepthCopySource => MultisamplingEnabled ? Target.DepthMsaa : Target.DepthImage;

    public void Build()
    {
        var renderer = Program.GetRenderer();

        VkSampleCountFlags samples = GameSettings.GetSampleCount();

        Target = new DORDEREN.Rendering.RenderTarget
        (
            renderer,
            _debugName,
            new VkExtent2D(renderer.Extent.Width, renderer.Extent.Height),
            VkFormat.R16G16B16A16Sfloat,
            renderer.DepthFormat,
            1,
            samples
        );
    }
    
    /// <summary>
    /// The target resized and resampled in place, at the renderer's extent and the settings' sample
    /// count.
    /// </summary>
    public void Rebuild()
    {
        var renderer = Program.GetRenderer();
        Target.Rebuild(renderer.Extent.Width, renderer.Extent.Height, GameSettings.GetSampleCount());
    }

    public void Dispose()
    {
        Target.Dispose();
    }
}
//RENDER PASS END
