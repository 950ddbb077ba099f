using System;
using System.Collections.Generic;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;

namespace DORDEREN;

/// <summary>
/// GPU timestamp profiler for the GaugeBundle render path. A per-frame query-pool
/// slab of <c>2 * bundle capacity</c> slots is reset at the start of <see
/// cref="CanvasRenderer.Render"/>, each bundle is bracketed by a pair of
/// bottom-of-pipe timestamp writes inside the HUD swapchain pass, and the prior
/// frame's slab is read back the next time that frame-index slot is reused.
///
/// <para>
/// Profiling is gated on <see cref="GaugeHierarchy.IsOpen"/>.
/// </para>
/// </summary>
public class GaugeBundleProfiler : IDisposable
{
    private readonly Renderer _renderer;
    private readonly int _maxFramesInFlight;
    private readonly float _timestampPeriod;
    private readonly bool _timestampsSupported;

    private VkQueryPool _pool = default;
    private int _capacityBundles = 0;
    private readonly bool[] _frameSlotWritten;

    // Latest configured bundle set. Held so the readback path can map slots back
    // to bundles without indexing into a ReadOnlySpan that has gone out of scope.
    private IReadOnlyList<GaugeBundle>? _bundles;

    /// <summary>
    /// Each bundle uses two slots, start at even and end at odd. Frame f's slab begins at f *
    /// SlotsPerFrame. With capacity 3 and 2 frames in flight, the pool has 12 slots, and frame 1
    /// bundle 2 uses slots 10 and 11.
    /// </summary>
    private int SlotsPerFrame => _capacityBundles * 2;
    private int TotalSlots => SlotsPerFrame * _maxFramesInFlight;
    public bool IsPoolCreated => !_pool.IsNull();

    public GaugeBundleProfiler(Renderer renderer, int maxFramesInFlight)
    {
        _renderer = renderer;
        _maxFramesInFlight = maxFramesInFlight;

        // TimestampComputeAndGraphics is optional; cache the support here so the
        // gauge profiler degrades to a silent no-op when it is missing.
        var limits = (VkInstanceExtensions.GetProperties(_renderer.PhysicalDevice)).Limits;
        _timestampPeriod = limits.TimestampPeriod;
        _timestampsSupported = limits.TimestampComputeAndGraphics;
        _frameSlotWritten = new bool[maxFramesInFlight];

        if (!_timestampsSupported)
            DefaultCategory.Log.Warning(
                "GaugeBundleProfiler: device reports TimestampComputeAndGraphics=false; bundle GPU timing disabled");
    }

    /// <summary>
    /// Updates the bundle snapshot and grows the query pool if the new bundle
    /// count exceeds the existing slab. The pool is sized to <see
    /// cref="TotalSlots"/> across all frames-in-flight, so growth disposes and
    /// recreates rather than thrashing on transient bundle-count dips.
    /// </summary>
    public void Configure(ReadOnlySpan<GaugeBundle> bundles)
    {
        // Without timestamp support the pool is never created, so every other method returns
        // early.
        if (!_timestampsSupported) return;

        // Copied so the snapshot outlives the caller's span.
        _bundles = bundles.ToArray();

        // The pool only grows. Smaller bundle counts reuse the larger slab. Math.Max keeps the
        // query count above zero for an empty set, as Vulkan requires.
        if (bundles.Length > _capacityBundles)
        {
            DisposePool();
            _capacityBundles = Math.Max(bundles.Length, 1);

            var ci = new VkQueryPoolCreateInfo
            {
                QueryType = VkQueryType.Timestamp,
                QueryCount = TotalSlots,
            };
            _pool = _renderer.Device.CreateQueryPool(ci);
            // A new pool holds no results, so no slab may be read until it is written again.
            Array.Clear(_frameSlotWritten);
        }
    }

    public void BeginFrame(CommandBuffer commandBuffer, int frameIndex)
    {
        if (!IsPoolCreated) return;

        // Readback prior frame's writes (frameIndex slot was last used
        // MaxFramesInFlight ago — fence-bounded, so the GPU has retired them).
        ReadbackSlotRange(frameIndex);

        var firstSlot = frameIndex * SlotsPerFrame;
        commandBuffer.ResetQueryPool(_pool, firstSlot, SlotsPerFrame);
    }

    public void Begin(CommandBuffer commandBuffer, int frameIndex, int bundleIdx)
    {
        if (!IsPoolCreated) return;
        var slot = frameIndex * SlotsPerFrame + bundleIdx * 2;
        commandBuffer.WriteTimestamp(VkPipelineStageFlags.BottomOfPipe, _pool, slot);
    }

    public void End(CommandBuffer commandBuffer, int frameIndex, int bundleIdx)
    {
        if (!IsPoolCreated) return;
        var slot = frameIndex * SlotsPerFrame + bundleIdx * 2 + 1;
        commandBuffer.WriteTimestamp(VkPipelineStageFlags.BottomOfPipe, _pool, slot);
        // Marks the slab as holding results worth reading back.
        _frameSlotWritten[frameIndex] = true;
    }

    private void ReadbackSlotRange(int frameIndex)
    {
        if (!_frameSlotWritten[frameIndex]) return;
        if (_bundles is null) return;

        var firstSlot = frameIndex * SlotsPerFrame;
        // Only the slots of the current bundle set are written; the rest of the slab stays reset.
        var slotCount = Math.Min(_bundles.Count, _capacityBundles) * 2;
        if (slotCount == 0) return;

        // Sized at 8 bytes per slot. For example, 64 bundles need 1 KiB of stack.
        Span<ulong> timestamps = stackalloc ulong[slotCount];
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(timestamps);

        var result = _renderer.Device.GetQueryPoolResults(
            _pool, firstSlot, slotCount, bytes,
            stride: 8UL,
            flags: VkQueryResultFlags.Bit64);

        // On any other result, such as NotReady, this sample is dropped. The caller resets the
        // slab right afterwards anyway.
        if (result != VkResult.Success) return;

        var n = Math.Min(_bundles.Count, _capacityBundles);
        for (var i = 0; i < n; i++)
        {
            var start = timestamps[i * 2];
            var end = timestamps[i * 2 + 1];
            // The subtraction is unsigned, so pairs that would be zero or negative are skipped.
            if (end <= start) continue;
            // timestamp ticks → μs: ticks × period(ns/tick) / 1000.
            var micros = (float)((float)(end - start) * _timestampPeriod / 1000.0);
            _bundles[i].RecordGpuMicros(micros);
        }

        _frameSlotWritten[frameIndex] = false;
    }

    public void Dispose() => DisposePool();

    private void DisposePool()
    {
        if (_pool.IsNull()) return;
        _renderer.Device.DestroyQueryPool(_pool);
        // A null pool makes IsPoolCreated false, turning Begin and End into no-ops.
        _pool = default;
        Array.Clear(_frameSlotWritten);
    }
}
