using System;
using System.Runtime.InteropServices;
using Ellatix.VulkanApi;
using Core;

namespace DORDEREN;

/// <summary>
/// GPU timing probes for the profiled passes. Each pass writes a begin /
/// end timestamp pair into a query-pool sub-range owned by its frame slot;
/// the previous frame's results are read back at <see cref="BeginFrame"/>,
/// convert ticks -> milliseconds via the physical device's timestamp period
/// and feed an exponentially smoothed average for the debug panel.
/// Costs two queries per pass per frame; only created when the debug panel
/// is open (zero overhead otherwise).
/// </summary>
public class UiCullingProfiler : IDisposable
{
    public enum Section
    {
        MaskGeneration    = 0,
        PrePass           = 1,
        AmbientOcclusion  = 2,
        SceneOpaque       = 3,
        AtmosphereAndClouds = 4
    }

    /// <summary>
    /// Must equal the number of Section values and the length of SectionNames, since sections index
    /// both the name table and the query slots.
    /// </summary>
    public const int SECTION_COUNT = 5;

    /// <summary>Human readable labels, indexed by <see cref="Section"/>.</summary>
    public static readonly string[] SectionNames =
    {
        "Mask generation",
        "Depth/normal pre-pass",
        "Ambient occlusion",
        "Scene opaque pass",
        "Atmosphere + clouds"
    };

    private readonly Renderer _renderer;
    private readonly int _maxFramesInFlight;
    private readonly float _timestampPeriod;
    private readonly bool _timestampsSupported;

    private VkQueryPool _pool;

    /// <summary>
    /// Per frame slot: true once end timestamps of the last recording have
    /// been written (read back only when true, so an inactive profiler /
    /// never-written slot never produces bogus deltas).
    /// </summary>
    private readonly bool[] _frameSlotWritten;

    private bool _recordingThisFrame;

    /// <summary>Exponentially smoothed per-pass time in ms (0 = no data yet).</summary>
    public readonly float[] AverageMillis = new float[SECTION_COUNT];

    /// <summary>
    /// Each verified frame moves the average 5% toward the new sample, e.g. an average of 2 ms and
    /// a sample of 4 ms give 2.1 ms.
    /// </summary>
    private const float AVERAGE_SMOOTHING = 0.05f; // per-verified-frame blend factor

    /// <summary>
    /// One begin and one end query per section: 5 sections give 10 queries, and frame slot k owns
    /// queries [k*10, k*10+10).
    /// </summary>
    private int SlotsPerFrame => SECTION_COUNT * 2;

    public UiCullingProfiler(Renderer renderer)
    {
        _renderer = renderer;
        _maxFramesInFlight = renderer.MaxFramesInFlight;

        var limits = renderer.PhysicalDevice.GetProperties().Limits;
        _timestampPeriod = limits.TimestampPeriod;
        _timestampsSupported = limits.TimestampComputeAndGraphics;

        _frameSlotWritten = new bool[_maxFramesInFlight];
    }

    /// <summary>
    /// Called once per frame right after the frame command buffer begins.
    /// Reads back the previous recording of this slot (skipped when the
    /// results are not ready yet) and resets the slot range for the new
    /// recording.
    /// </summary>
    public void BeginFrame(CommandBuffer commandBuffer, int frameIndex)
    {
        // Decided once per frame, so Begin/End calls later in the same frame do nothing while the
        // panel is closed.
        _recordingThisFrame = UiCoverageMaskSystem.DebugVisualize
                              && _timestampsSupported;
        if (!_recordingThisFrame)
            return;

        if (_pool.IsNull())
        {
            // Created lazily on the first recorded frame and sized for every frame slot, e.g. 10
            // queries x 3 frames in flight = 30.
            _pool = _renderer.Device.CreateQueryPool(new VkQueryPoolCreateInfo
            {
                QueryType  = VkQueryType.Timestamp,
                QueryCount = SlotsPerFrame * _maxFramesInFlight
            });
        }

        // Must run before the reset below, which would discard the previous recording this slot
        // still holds.
        ReadbackSlotRange(frameIndex);
        commandBuffer.ResetQueryPool(_pool, frameIndex * SlotsPerFrame, SlotsPerFrame);
    }

    public void Begin(CommandBuffer commandBuffer, int frameIndex, Section section)
    {
        if (!_recordingThisFrame)
            return;

        // Begin goes at the even index and end at the odd one, e.g. frame 1, AmbientOcclusion (2):
        // begin 14, end 15.
        int slot = frameIndex * SlotsPerFrame + (int)section * 2;
        commandBuffer.WriteTimestamp(VkPipelineStageFlags.BottomOfPipe, _pool, slot);
    }

    public void End(CommandBuffer commandBuffer, int frameIndex, Section section)
    {
        if (!_recordingThisFrame)
            return;

        int slot = frameIndex * SlotsPerFrame + (int)section * 2 + 1;
        commandBuffer.WriteTimestamp(VkPipelineStageFlags.BottomOfPipe, _pool, slot);
        _frameSlotWritten[frameIndex] = true;
    }

    private void ReadbackSlotRange(int frameIndex)
    {
        if (!_frameSlotWritten[frameIndex])
            return;

        Span<ulong> results = stackalloc ulong[SlotsPerFrame];
        VkResult result = _renderer.Device.GetQueryPoolResults(
            _pool,
            frameIndex * SlotsPerFrame,
            SlotsPerFrame,
            MemoryMarshal.AsBytes(results),
            sizeof(ulong),
            VkQueryResultFlags.Bit64);

        if (result != VkResult.Success)
            return; // slot still unavailable -> keep previous averages this round

        for (int section = 0; section < SECTION_COUNT; section++)
        {
            ulong begin = results[section * 2];
            ulong end   = results[section * 2 + 1];
            // Skips sections with no elapsed ticks and prevents the unsigned subtraction below
            // from wrapping.
            if (end <= begin)
                continue;

            // Ticks times the period (ns per tick) gives ns, and /1e6 gives ms, e.g. 2,500,000
            // ticks at 1.0 ns = 2.5 ms.
            float milliseconds = (float)((end - begin) * _timestampPeriod / 1_000_000.0);
            // The first sample is taken as is instead of blending up from zero.
            AverageMillis[section] = AverageMillis[section] <= 0f
                ? milliseconds
                : AverageMillis[section]
                  + (milliseconds - AverageMillis[section]) * AVERAGE_SMOOTHING;
        }

        // Cleared only after a successful read, so a failed read leaves the flag set.
        _frameSlotWritten[frameIndex] = false;
    }

    public void Dispose()
    {
        if (_pool.IsNull())
            return;

        _renderer.Device.DestroyQueryPool(_pool);
        // Resetting to default makes a second Dispose a no-op.
        _pool = default;
    }
}
