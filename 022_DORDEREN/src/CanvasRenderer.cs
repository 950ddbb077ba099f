using System.Collections.Generic;
using Ellatix.VulkanApi;
using Ellatix.Numerics;
using Core;

namespace DORDEREN;

public class CanvasRenderer
{
    // The timestamp profiler for the GaugeBundle path is created lazily on the
    // first Render() that profiles a non-empty bundle set.
    private Renderer Renderer;
    private GaugeCanvas _canvas;
    private GaugeBundleProfiler? _profiler;
    private Viewport? _activeViewport;
    private int _frameIndex;
    private bool _profilingThisFrame;
    /// <summary>
    /// Every constructed renderer is registered so DisposeAll can release its profiler.
    /// </summary>
    private static List<CanvasRenderer> _canvasRenderers = new List<CanvasRenderer>();
    public CanvasRenderer(GaugeCanvas gaugeCanvas, RendererContext context)
    {
        _canvas = gaugeCanvas;
        Renderer = context.Renderer;
        _canvasRenderers.Add(this);
    }

    public void Dispose()
    {

        _profiler?.Dispose();
    }

    public static void DisposeAll()
    {
        foreach (var gaugeRenderer in _canvasRenderers)
        {
            gaugeRenderer.Dispose();
        }
    }
    public void Resize(float2 size) { }

    /// <summary>
    /// Per-frame prep. Updates every bundle's instance buffer and resets the bundle
    /// profiler for this frame's slice of the timestamp pool. The actual draws
    /// happen later, in the HUD's swapchain pass, via <see cref="RenderInImGuiPass"/>.
    /// </summary>
    public void Render(CommandBuffer commandBuffer, Viewport activeViewport, int frameIndex)
    {
        _activeViewport = activeViewport;
        // Kept so the later HUD pass writes into the same slab that BeginFrame reset.
        _frameIndex = frameIndex;

        // Update instance buffers only — single-element writes, no command-buffer
        // recording. The per-instance draws are consumed directly out of the GPU
        // instance buffers inside the HUD render pass.
        var bundles = _canvas.Bundles;
        foreach (var gaugeBundle in bundles)
            gaugeBundle.UpdateInstanceBuffer(frameIndex);

        // Profile only when the GaugeHierarchy panel can actually visualise the
        // numbers — keeps panel-closed HUD frames free of the extra timestamp
        // writes and query pool.
        _profilingThisFrame = GaugeHierarchy.IsOpen && bundles.Length > 0;
        if (_profilingThisFrame)
        {
            // Created on the first profiled frame only.
            _profiler ??= new GaugeBundleProfiler(Renderer, Renderer.MaxFramesInFlight);
            _profiler.Configure(bundles);
            _profiler.BeginFrame(commandBuffer, frameIndex);
        }
    }

    /// <summary>
    /// Replays every bundle's GPU instance buffer directly inside the supplied
    /// swapchain render pass.
    /// </summary>
    internal void RenderInImGuiPass(CommandBuffer commandBuffer,
        VkRenderPass renderPass,
        float2 ndcScale,
        float2 ndcOffset,
        float4 tint)
    {
        // Nothing is drawn before the first Render has supplied a viewport.
        if (_activeViewport == null) return;

        using var region = commandBuffer.TagRegion(Profiler.GpuTag.Gauges);
        var bundles = _canvas.Bundles;
        for (var i = 0; i < bundles.Length; i++)
        {
            var bundle = bundles[i];
            // The loop index doubles as the profiler slot index. _profilingThisFrame is only true
            // once the profiler exists.
            if (_profilingThisFrame) _profiler!.Begin(commandBuffer, _frameIndex, i);
            bundle.RenderInPass(commandBuffer, renderPass, _activeViewport,
                ndcScale, ndcOffset, tint);
            if (_profilingThisFrame) _profiler!.End(commandBuffer, _frameIndex, i);
        }
        // Cleared so a repeat pass without a new Render writes no timestamps.
        _profilingThisFrame = false;
    }
}
