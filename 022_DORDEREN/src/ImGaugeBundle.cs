/*
 * Stores one gauge push constant derived from a canvas size and copies a span of gauge instances
 * into the base bundle's instance storage, growing it first when the span exceeds capacity.
 * GetPushConstant returns that stored constant whatever viewport is passed, and the per-frame
 * buffer update does nothing here.
 */
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore;

namespace DORDEREN;

public class ImGaugeBundle : GaugeBundle
{
    GaugePushConstant _pushConstant;
    
    public void SetCanvasSize(float2 sizePixels)
    {

        _pushConstant.Rotation = float4x4.Identity;
        // Scale is half the canvas width, e.g. an 800-pixel-wide canvas gives 400.
        _pushConstant.Scale = sizePixels.X / 2;
        _pushConstant.CanvasSize = sizePixels;
    }
    
    public void WriteInstances(ReadOnlySpan<GaugeInstance> instances)
    {
        // Growth takes the larger of length plus 16 and double capacity: capacity 10 with 30
        // instances grows to Max(46, 20) = 46.
        if (instances.Length > _maxInstances) GrowInstanceBuffer(Math.Max(instances.Length + 16, _maxInstances * 2));

        var dst = InstanceSpan;
        for (var i = 0; i < instances.Length; i++) dst[i] = instances[i];
        InstanceCount = instances.Length;
    }

    public override void UpdateInstanceBuffer(int inFrameIndex)
    {
    }

    protected override GaugePushConstant GetPushConstant(Viewport inViewport)
    {
        return _pushConstant;
    }
}
