using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.VulkanApi;

// A VkQueryPool of Timestamp queries, resolved into Stopwatch ticks relative to the first query.
namespace DORDEREN;

public sealed class TimestampPool : IDisposable
{
    private readonly Device _device;
    private readonly VkQueryPool _pool;
    private readonly ulong[] _results;
    private readonly double _ticksPerTimestamp;

    public TimestampPool(Device device, float timestampPeriodNanos, int capacity, ReadOnlySpan<byte> debugName)
    {
        _device = device;
        _results = new ulong[capacity];

        // timestampPeriod is nanoseconds per device tick, Stopwatch.Frequency is ticks per second, so
        // this is the ratio between the raw timestamps and Stopwatch ticks.
        _ticksPerTimestamp = (timestampPeriodNanos / 1_000_000_000D) * Stopwatch.Frequency;

        var createInfo = new VkQueryPoolCreateInfo
        {
            QueryType = VkQueryType.Timestamp,
            QueryCount = capacity
        };

        _pool = VkDeviceExtensions.CreateQueryPool(device, ref createInfo, null);
    }

    public int Capacity => _results.Length;
    public int Count { get; private set; }

    // Must be recorded outside any render pass.
    public void Reset(CommandBuffer commandBuffer)
    {
        commandBuffer.ResetQueryPool(_pool, 0, Capacity);
        Count = 0;
    }

    public int Write(CommandBuffer commandBuffer, VkPipelineStageFlags stage)
    {
        // When the pool is full, nothing is recorded and -1 is returned. Callers must not resolve
        // that token.
        if (Count >= Capacity)
            return -1;

        int token = Count++;
        commandBuffer.WriteTimestamp(stage, _pool, token);
        return token;
    }

    // Call only after the command buffer writing into the slots has been submitted and has completed.
    public bool TryResolve(Span<uint> ticks)
    {
        // With no writes, ticks is left untouched.
        if (Count == 0)
            return true;

        Span<ulong> results = _results.AsSpan(0, Count);

        // There is no wait flag here, so results that are not yet available give a non-success
        // result and false instead of blocking.
        VkResult result = VkDeviceExtensions.GetQueryPoolResults(
            _device,
            _pool,
            0,
            Count,
            MemoryMarshal.AsBytes(results),
            ByteSize.Of<ulong>(),
            VkQueryResultFlags.Bit64);

        if (result != VkResult.Success)
            return false;

        // Times are taken relative to the first query so they fit in uint. At 10 MHz, that covers
        // about 429 seconds.
        ulong baseline = results[0];

        for (int ii = 0; ii < Count; ii++)
            ticks[ii] = (uint)((results[ii] - baseline) * _ticksPerTimestamp);

        return true;
    }

    // The caller must ensure the device is idle first.
    public void Dispose()
    {
        VkDeviceExtensions.DestroyQueryPool(_device, _pool, null);
    }
}
