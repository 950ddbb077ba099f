using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using JetBrains.Annotations;
using static Ellatix.VulkanApi.VkDeviceExtensions;

namespace DORDEREN;

/// <summary>
/// GPU timer-query implementation of <see cref="IProfilerSource"/>.
/// Uses a ring of per-frame query-pool slots, each containing
/// <see cref="MAX_ZONES_PER_FRAME"/> BeginQuery/EndQuery pairs. Queue submission is serial
/// on every supported GPU, so a zone's delta (end - begin) is its occupancy when
/// isolated, and its share of total pipeline occupancy when not.
/// </summary>
public sealed class GpuProfiler : IProfilerSource, IDisposable
{
    /// <summary>
    /// Total QUERIES_PER_FRAME = 256 * 2 + 2 = 514 timestamps per slot.
    /// </summary>
    private const int MAX_ZONES_PER_FRAME = 256;
    private const int MAX_DEPTH = 32;
    private const int QUERIES_PER_FRAME = MAX_ZONES_PER_FRAME * 2 + 2; // +2 frame bookends
    /// <summary>
    /// Depth-stack marker for a zone that got no query; End pops it without writing.
    /// </summary>
    private const ushort DROPPED = 0xFFFF;
    private const int POOL_SLOTS_HEADROOM = 6;
    private const int MIN_POOL_SLOTS = 8;

    public string Name { get; }
    public ImString ImDisplayName => _parentTag.Id;
    public ProfilerFrame[] Frames => _frames;
    public int CurrentFrameIndex => _currentFrameIndex;
    /// <summary>
    /// Frames are published only after GPU readback, so the newest published frame is already
    /// complete.
    /// </summary>
    public int LastCompleteFrameIndex => _currentFrameIndex;

    public bool IsSupported { get; private set; }
    public bool IsActive { get; set; }
    public bool Paused { get; set; }
    public int DroppedZones { get; private set; }
    public int DroppedFrames { get; private set; }
    public int PendingFrames => _pending.Count;

    private readonly ProfilerTag _parentTag;
    private readonly Stack<ushort> _depthStack = new(MAX_DEPTH);
    private readonly Queue<int> _pending = new();

    // The query pools are the driver's per-frame staging memory, between the GPU
    // commands being written and the GPU finishing its work. 'framesInFlight' slots fills
    // cannot recycle any pool (their commands are still running), so never fewer than +6 spare slots.
    private Slot[] _slots = Array.Empty<Slot>();
    private Slot _current;
    private ProfilerFrame[] _frames = Array.Empty<ProfilerFrame>();
    private uint[] _ticks = Array.Empty<uint>();

    private int _currentSlot = -1;
    private int _currentFrameIndex = -1;
    private string _lastUnbalancedReport;
    private bool _frameStarted;

    private sealed class Slot
    {
        public TimestampPool Pool;
        public int RecordCount;
        public readonly Record[] Records = new Record[MAX_ZONES_PER_FRAME];

        // The frame-level parent bookend that closes all zones.
        public int EndQuery = -1;
    }

    private struct Record
    {
        public ProfilerTag Tag;
        public ushort ParentSampleIndex;
        public int BeginQuery;

        // -1: zone did not end and will report as if it had ended on its begin query
        public int EndQuery;
    }

    public GpuProfiler(ReadOnlySpan<byte> id)
    {
        Name = Encoding.UTF8.GetString(id);
        _parentTag = new ProfilerTag(id);
    }

    public void Init(Device device, PhysicalDevice physicalDevice, int framesInFlight)
    {
        var period = physicalDevice.GetProperties().Limits.TimestampPeriod;
        IsSupported = period > 0f;

        if (!IsSupported)
            return;

        // Example: 3 frames in flight gives max(8, 9) = 9 slots.
        var count = Math.Max(MIN_POOL_SLOTS, framesInFlight + POOL_SLOTS_HEADROOM);
        _slots = new Slot[count];

        for (var ix = 0; ix < count; ix++)
            _slots[ix] = new()
            {
                Pool = new(device, period, QUERIES_PER_FRAME, "GPU Profiler Query Pool"u8)
            };

        _ticks = new uint[QUERIES_PER_FRAME];
        _frames = new ProfilerFrame[CpuProfiler.DEFAULT_SAMPLE_COUNT];

        for (var ix = 0; ix < _frames.Length; ix++)
            _frames[ix] = new ProfilerFrame(ix);
    }

    /// <summary>
    /// Recycle the open command buffer and write its opening parent bookend
    /// </summary>
    public void BeginFrame(CommandBuffer commandBuffer)
    {
        if (!IsSupported || !IsActive || Paused)
            return;

        // Slots are reused in round-robin order.
        _currentSlot = (_currentSlot + 1) % _slots.Length;
        DroppedFrames = 0;

        // If the slot about to be reused still has unread results, they are discarded and counted
        // as a dropped frame.
        if (_pending.Count > 0 && _pending.Peek() == _currentSlot)
        {
            // The oldest slot with results not yet read back is being reused.
            _pending.Dequeue();
            DroppedFrames++;
        }

        _current = _slots[_currentSlot];
        _current.RecordCount = 0;
        _current.EndQuery = -1;

        // The pool must be reset before the opening bookend is written into it.
        _current.Pool.Reset(commandBuffer);
        _current.Pool.Write(commandBuffer, VkPipelineStageFlags.TopOfPipe);

        _depthStack.Clear();
        // Root index 0 matches the bookend sample that Publish adds first.
        _depthStack.Push(0); // root: the frame-level parent
        DroppedZones = 0;
        _frameStarted = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Begin(ProfilerTag tag, CommandBuffer commandBuffer)
    {
        if (_frameStarted)
            BeginActive(tag, commandBuffer);
    }

    private void BeginActive(ProfilerTag tag, CommandBuffer commandBuffer)
    {
        if (_current == null)
            return; // BeginFrame never ran (paused)

        var slot = _current;

        // Over budget or too deep: a marker is still pushed so the matching End stays balanced.
        if (slot.RecordCount >= MAX_ZONES_PER_FRAME || _depthStack.Count >= MAX_DEPTH)
        {
            DroppedZones++;
            _depthStack.Push(DROPPED);
            return;
        }

        var query = slot.Pool.Write(commandBuffer, VkPipelineStageFlags.TopOfPipe);

        if (query < 0)
        {
            DroppedZones++;
            _depthStack.Push(DROPPED);
            return;
        }

        // Records are stored at index n, but their sample index is n + 1 because sample 0 is the
        // frame bookend.
        var recordIndex = (ushort)(slot.RecordCount + 1); // 0 is the frame bookend
        slot.Records[slot.RecordCount++] = new()
        {
            Tag = tag,
            ParentSampleIndex = _depthStack.Peek(),
            BeginQuery = query,
            EndQuery = -1
        };
        _depthStack.Push(recordIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End(CommandBuffer commandBuffer)
    {
        if (_frameStarted)
            EndActive(commandBuffer);
    }

    private void EndActive(CommandBuffer commandBuffer)
    {
        // Extra End calls are ignored, so the root stays on the stack.
        if (_current == null || _depthStack.Count <= 1)
            return; // never pop the root

        var depth = _depthStack.Pop();

        if (depth == DROPPED)
            return;

        // The record index is the sample index minus one.
        _current.Records[depth - 1].EndQuery = _current.Pool.Write(commandBuffer, VkPipelineStageFlags.BottomOfPipe);
    }

    public void EndFrame(CommandBuffer commandBuffer)
    {
        if (!_frameStarted || _current == null)
            return;

        if (_depthStack.Count != 1)
        {
            // Stack at 1 is the normal closed state: the root frame-level parent.
            // A real zone imbalance means an opening wrapper lost its exception-safe
            // pair end, often without ever reaching the query budget.
            var report = DescribeOpenZones();

            // A repeated identical imbalance is logged only once until the frame closes cleanly.
            if (report != _lastUnbalancedReport)
            {
                _lastUnbalancedReport = report;
                DefaultCategory.Log.Error($"GPU profiler did not fully exit scope. Still open: {report}");
            }
        }
        else
        {
            _lastUnbalancedReport = null;
        }

        // The closing bookend is written even when zones are unbalanced, so the frame still gets a
        // total.
        _current.EndQuery = _current.Pool.Write(commandBuffer, VkPipelineStageFlags.BottomOfPipe);

        _pending.Enqueue(_currentSlot);
        _current = null;
        _frameStarted = false;
    }

    private string DescribeOpenZones()
    {
        if (_current == null)
            return "<none>";

        var names = new List<string>();

        // Stack enumeration goes from innermost to outermost, so the report lists the deepest open
        // zone first.
        foreach (var depth in _depthStack)
        {
            if (depth == 0) // root: the frame-level parent
                continue;

            names.Add(depth == DROPPED
                ? "<dropped>"
                : Encoding.UTF8.GetString(_current.Records[depth - 1].Tag.RawBytes));
        }

        return names.Count > 0 ? string.Join(" -> ", names) : "<none>";
    }

    /// <summary>
    /// Read back every completed slot and publish a frame for each
    /// </summary>
    public void Resolve()
    {
        if (!IsSupported)
            return;

        // Slots resolve in submission order; the first slot that is not ready stops the loop so
        // frame order is kept.
        while (_pending.Count > 0)
        {
            var slot = _slots[_pending.Peek()];

            if (!slot.Pool.TryResolve(_ticks))
                break;

            _pending.Dequeue();
            Publish(slot);
        }
    }

    private void Publish(Slot slot)
    {
        _currentFrameIndex = _currentFrameIndex + 1 >= _frames.Length ? 0 : _currentFrameIndex + 1;

        var frame = _frames[_currentFrameIndex];
        frame.Clear();
        frame.Init();

        // The root is added first, so it gets sample index 0, which matches the records'
        // ParentSampleIndex of 0.
        frame.Add(DROPPED, _parentTag, 0, 0);

        for (var ix = 0; ix < slot.RecordCount; ix++)
        {
            // Records that don't fit are dropped for this frame, and capacity grows for later
            // ones.
            if (!frame.IsValid)
            {
                ProfilerFrame.GrowFrameSize();
                break;
            }

            var r = slot.Records[ix];
            frame.Add(r.ParentSampleIndex, r.Tag, _ticks[r.BeginQuery], 0);
        }

        var frameTicks = slot.EndQuery >= 0 ? _ticks[slot.EndQuery] : 0;
        frame.Set(frame.Get(0).Finalize(frameTicks, 0));

        // Only samples that were actually added are finalized, which keeps Get(ix + 1) in range
        // after a truncation.
        var count = Math.Min(slot.RecordCount, frame.SampleCount - 1);

        for (var ix = 0; ix < count; ix++)
        {
            var record = slot.Records[ix];
            // A zone with no end reports zero length.
            var end = record.EndQuery >= 0 ? _ticks[record.EndQuery] : _ticks[record.BeginQuery];
            frame.Set(frame.Get(ix + 1).Finalize(end, 0));
        }
    }

    public void Dispose()
    {
        foreach (var slot in _slots)
            slot.Pool.Dispose();

        _slots = Array.Empty<Slot>();
        _pending.Clear();

        foreach (var frame in _frames)
            frame.Clear();
    }
}

/// <summary>
/// RAII bracket for a GPU timer-query region.
/// </summary>
public readonly struct GpuRegion : IDisposable
{
    private readonly CommandBuffer _commandBuffer;

    [Conditional("DEBUG")]
    private static void BeginDebugLabel(CommandBuffer commandBuffer, ReadOnlySpan<byte> utf8Label, float4 color)
    {
        unsafe
        {
            // Vulkan requires a null-terminated UTF-8 string for debug labels, so we need to copy the span to the stack and null-terminate it
            byte* pLabel = stackalloc byte[utf8Label.Length + 1];
            utf8Label.CopyTo(new Span<byte>(pLabel, utf8Label.Length));
            pLabel[utf8Label.Length] = 0;

            var labelInfo = new VkDebugUtilsLabelEXT()
            {
                Color = color,
                LabelName = pLabel
            };
            commandBuffer.BeginDebugUtilsLabelEXT(ref labelInfo);
        }
    }

    [Conditional("DEBUG")]
    private static void BeginDebugLabelWithDetail(CommandBuffer commandBuffer, ReadOnlySpan<byte> utf8Label, ReadOnlySpan<char> detail, float4 color)
    {
        unsafe
        {
            // Maximum number of UTF-8 bytes written for the detail text
            const int MAX_DETAIL_UTF16_LENGTH = 128;

            var utf16LabelLength = utf8Label.Length;
            var totalLength = utf16LabelLength + 2 + MAX_DETAIL_UTF16_LENGTH + 1;

            byte* pLabel = stackalloc byte[totalLength];
            utf8Label.CopyTo(new Span<byte>(pLabel, utf8Label.Length));

            pLabel[utf8Label.Length] = (byte)':';
            pLabel[utf8Label.Length + 1] = (byte)' ';

            // Detail is cut off at the byte budget and the terminator goes right after the bytes
            // written; the label stack buffer is sized for this worst case.
            System.Text.Unicode.Utf8.FromUtf16(detail, new Span<byte>(pLabel + utf8Label.Length + 2, MAX_DETAIL_UTF16_LENGTH), out _, out var writtenBytes);
            pLabel[utf8Label.Length + 2 + writtenBytes] = 0;

            var labelInfo = new VkDebugUtilsLabelEXT()
            {
                Color = color,
                LabelName = pLabel
            };

            commandBuffer.BeginDebugUtilsLabelEXT(ref labelInfo);
        }
    }

    [Conditional("DEBUG")]
    private static void EndDebugLabel(CommandBuffer commandBuffer)
    {
        commandBuffer.EndDebugUtilsLabelEXT();
    }

    /// <summary>
    /// The detail text is accepted but not used here.
    /// </summary>
    public GpuRegion(CommandBuffer commandBuffer, ProfilerTag tag, ReadOnlySpan<char> detail)
    {
        _commandBuffer = commandBuffer;
        Profiler.Gpu.Begin(tag, commandBuffer);
    }

    public GpuRegion(CommandBuffer commandBuffer, ProfilerTag tag)
    {
        _commandBuffer = commandBuffer;
        Profiler.Gpu.Begin(tag, commandBuffer);
    }

    /// <summary>
    /// Must be disposed on the same command buffer that was passed to Begin.
    /// </summary>
    public void Dispose() => Profiler.Gpu.End(_commandBuffer);
}

public static class GpuRegionExtensions
{
    [MustUseReturnValue]
    public static GpuRegion TagRegion(this CommandBuffer commandBuffer, ProfilerTag tag)
        => new(commandBuffer, tag);

    [MustUseReturnValue]
    public static GpuRegion TagRegion(this CommandBuffer commandBuffer, ProfilerTag tag, ReadOnlySpan<char> detail)
        => new(commandBuffer, tag, detail);
}
