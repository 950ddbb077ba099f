using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// Hierarchical GPU-time profiler backed by Vulkan timestamp queries. Implements <see cref="IProfilerSource"/> and
/// publishes its results as <see cref="CpuFrame"/>s, so only intake differs from the CPU profiler.
///
/// <para>It writes two timestamps per scope (top of pipe at the start, bottom of pipe at the end), plus one pair for the whole frame.
/// Recorded frames are queued and read back in submit order once their queries are available.</para>
/// </summary>
public sealed class GpuProfiler : IProfilerSource, IDisposable
{
    private const int MAX_ZONES_PER_FRAME = 256;
    private const int MAX_DEPTH = 32;
    /// <summary>Two queries per zone plus the frame's begin and end markers.</summary>
    private const int QUERIES_PER_FRAME = 2 * (MAX_ZONES_PER_FRAME + 1);
    private const ushort DROPPED = ushort.MaxValue;
    private const int POOL_SLOTS_HEADROOM = 6;
    private const int MIN_POOL_SLOTS = 8;

    private readonly ProfilerTag _parentTag;
    private Slot? _current;
    private readonly Stack<ushort> _depthStack = new(MAX_DEPTH);
    private readonly Queue<int> _pending = new();
    private Slot[] _slots = [];      // recording round-robin
    private CpuFrame[] _frames = []; // published ring
    private uint[] _ticks = [];      // scratch buffer for queries
    private int _head = -1;          // current Slot
    private int _currentFrameIndex = -1; // last published frame
    private bool _frameStarted;      // if we started recording a new frame
    private string? _lastUnbalancedReport; // last unbalanced BeginFrame/EndFrame report

    public GpuProfiler(ReadOnlySpan<byte> id)
    {
        Name = System.Text.Encoding.UTF8.GetString(id);
        _parentTag = new ProfilerTag(id, 0);
    }

    public string Name { get; }
    /// <summary>Display name taken from the parent tag.</summary>
    public Ellatix.ImGuiApi.ImString ImDisplayName => _parentTag.Id;
    /// <summary>The published CPU frame list.</summary>
    public CpuFrame[] Frames => _frames;
    public int CurrentFrameIndex => _currentFrameIndex;
    public int LastCompleteFrameIndex => _currentFrameIndex;
    public bool IsSupported { get; private set; }
    public bool IsActive { get; set; }
    public bool Paused { get; set; }
    /// <summary>Diagnostics: zones dropped because the frame or the nesting depth was full.</summary>
    public int DroppedZones { get; private set; }
    /// <summary>Diagnostics: frames whose timestamps were overwritten before the host thread read back the data.</summary>
    public int DroppedFrames { get; private set; }
    /// <summary>Diagnostics: frames submitted to the GPU but not yet read back.</summary>
    public int PendingFrames => _pending.Count;

    public void Init(Device device, PhysicalDevice physicalDevice, int framesInFlight)
    {
        var period = physicalDevice.GetProperties().Limits.TimestampPeriod;
        // A timestamp period of 0 means the device cannot time queries; every later call then
        // returns early.
        IsSupported = period > 0;
        if (!IsSupported)
            return;

        // One set of queries per recording slot keeps read back independent from the frame being recorded.
        var slotCount = Math.Max(MIN_POOL_SLOTS, framesInFlight + POOL_SLOTS_HEADROOM);
        _slots = new Slot[slotCount];
        for (var i = 0; i < _slots.Length; i++)
            _slots[i] = new Slot { Pool = new TimestampPool(device, period, QUERIES_PER_FRAME, "GPU Profiler Query Pool"u8) };

        _ticks = new uint[QUERIES_PER_FRAME];
        _frames = new CpuFrame[300];
        for (var i = 0; i < _frames.Length; i++)
            _frames[i] = new CpuFrame(i);
    }

    /// <summary>Resets the recording slot. Must be called before any Begin and before the render passes are recorded.</summary>
    public void BeginFrame(CommandBuffer commandBuffer)
    {
        if (!IsSupported || !IsActive || Paused)
            return;
        // _head starts at -1, so the first frame records into slot 0.
        _head = _head == _slots.Length - 1 ? 0 : _head + 1;
        // Reset every frame, so this counts only the loss caused by this frame.
        DroppedFrames = 0;

        // If readback has not reached the reused slot yet, its previous frame is lost.
        if (_pending.Count > 0 && _pending.Peek() == _head)
        {
            _pending.Dequeue();
            DroppedFrames++;
        }

        _current = _slots[_head];
        _current.RecordCount = 0;
        _current.EndQuery = -1;

        // Frame start timestamp at the top of the pipe.
        _current.Pool.Reset(commandBuffer);
        _current.Pool.Write(commandBuffer, VkPipelineStageFlags.TopOfPipe);

        _depthStack.Clear();
        _depthStack.Push(0);
        DroppedZones = 0;
        _frameStarted = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Begin(ProfilerTag tag, CommandBuffer commandBuffer)
    {
        // _frameStarted is false while inactive or paused, so zone calls cost only this check.
        if (!_frameStarted) return;
        BeginActive(tag, commandBuffer);
    }

    private void BeginActive(ProfilerTag tag, CommandBuffer commandBuffer)
    {
        if (_current == null) { return; }
        var slot = _current;
        if (slot.RecordCount >= MAX_ZONES_PER_FRAME || _depthStack.Count >= MAX_DEPTH)
        {
            DroppedZones++;
            // Pushing DROPPED keeps the stack balanced, so the matching End pops this marker and
            // writes no timestamp.
            _depthStack.Push(DROPPED);
            return;
        }

        var beginQ = slot.Pool.Write(commandBuffer, VkPipelineStageFlags.TopOfPipe);
        // A negative index means no query was written, so the zone is dropped just like one over
        // the limits.
        if (beginQ < 0)
        {
            DroppedZones++;
            _depthStack.Push(DROPPED);
            return;
        }

        // Sample 0 is the frame root, so record i becomes sample i + 1; End and DescribeOpenZones
        // undo this with popped - 1.
        var sampleIndex = (ushort)(slot.RecordCount + 1);
        slot.Records[slot.RecordCount++] = new Record
        {
            Tag = tag,
            ParentSampleIndex = _depthStack.Peek(),
            BeginQuery = beginQ,
            EndQuery = -1,
        };
        _depthStack.Push(sampleIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End(CommandBuffer commandBuffer)
    {
        if (!_frameStarted) return;
        EndActive(commandBuffer);
    }

    private void EndActive(CommandBuffer commandBuffer)
    {
        if (_current == null) return;
        // Only the frame root is left, so an extra End is ignored rather than popping the root.
        if (_depthStack.Count <= 1) return;

        var popped = _depthStack.Pop();
        if (popped == DROPPED)
            return;

        _current.Records[popped - 1].EndQuery = _current.Pool.Write(commandBuffer, VkPipelineStageFlags.BottomOfPipe);
    }

    public void EndFrame(CommandBuffer commandBuffer)
    {
        if (!_frameStarted || _current == null)
            return;
        if (_depthStack.Count != 1)
        {
            var open = DescribeOpenZones();
            // Only logged when the set of open zones changes, so one imbalance repeated every
            // frame is reported once.
            if (open != _lastUnbalancedReport)
            {
                _lastUnbalancedReport = open;
                DefaultCategory.Log.Error($"GPU profiler did not fully exit scope. Still open: {open}");
            }
        }
        else
        {
            _lastUnbalancedReport = null;
        }
        // The frame end is written even when zones are still open; those zones keep EndQuery at
        // -1.
        _current.EndQuery = _current.Pool.Write(commandBuffer, VkPipelineStageFlags.BottomOfPipe);
        _pending.Enqueue(_head);
        _current = null;
        _frameStarted = false;
    }

    /// <summary>Describes unclosed zones without changing the hot BeginActive path.</summary>
    private string DescribeOpenZones()
    {
        if (_current == null) return "<none>";
        var names = new List<string>();
        // Stack enumeration starts at the top, so the innermost open zone is listed first.
        foreach (var sampleIndex in _depthStack)
        {
            // Sample 0 is the frame root, not a user zone.
            if (sampleIndex == 0) continue;
            names.Add(sampleIndex == DROPPED
                ? "<dropped>"
                : System.Text.Encoding.UTF8.GetString(_current.Records[sampleIndex - 1].Tag.RawBytes));
        }
        return names.Count > 0 ? string.Join(" -> ", names) : "<none>";
    }

    /// <summary>Reads back completed frames and publishes them.</summary>
    public void Resolve()
    {
        if (!IsSupported)
            return;

        // Queue order is submit order, so this read back stops at the first incomplete cmb.
        while (_pending.Count > 0)
        {
            var slot = _slots[_pending.Peek()];
            // Not finished yet; the slot stays at the front and is tried again on the next call.
            if (!slot.Pool.TryResolve(_ticks))
                return;
            _pending.Dequeue();
            Publish(slot);
        }
    }

    private void Publish(Slot slot)
    {
        // Publish a frame by filling in a CpuFrame with samples.
        _currentFrameIndex = _currentFrameIndex + 1 >= _frames.Length ? 0 : _currentFrameIndex + 1;

        var frame = _frames[_currentFrameIndex];
        frame.Clear();
        frame.Init();
        // The root carries the frame-wide tag, and its parent is the DROPPED marker.
        frame.Add(DROPPED, _parentTag, 0, 0);

        for (var i = 0; i < slot.RecordCount; i++)
        {
            // Once the frame is full, the size grows for later frames and the remaining records of
            // this one are left out.
            if (!frame.IsValid)
            {
                CpuFrame.GrowFrameSize();
                break;
            }
            var rec = slot.Records[i];
            frame.Add(rec.ParentSampleIndex, rec.Tag, _ticks[rec.BeginQuery], 0);
        }

        // A missing frame end query leaves the root with a zero end time.
        uint completedEnd = slot.EndQuery >= 0 ? _ticks[slot.EndQuery] : 0;
        frame.Set(frame.Get(0).Finalize(completedEnd, 0));

        // Records skipped when the frame filled up get no sample, and SampleCount - 1 leaves out
        // the root.
        var count = Math.Min(slot.RecordCount, frame.SampleCount - 1);
        for (var i = 0; i < count; i++)
        {
            var rec = slot.Records[i];
            // An unclosed zone, or one whose end query failed, ends at its begin time and shows
            // zero duration.
            var ticks = rec.EndQuery >= 0 ? _ticks[rec.EndQuery] : _ticks[rec.BeginQuery];
            frame.Set(frame.Get(i + 1).Finalize(ticks, 0));
        }
    }

    public void Dispose()
    {
        foreach (var slot in _slots)
            slot.Pool.Dispose();
        // Emptied so that a second Dispose does not dispose the pools again.
        _slots = [];
        _pending.Clear();
        foreach (var frame in _frames)
            frame.Clear();
    }

    /// <summary>
    /// Per-frame recording state: the query pool and the zones recorded into it.
    /// </summary>
    private sealed class Slot
    {
        public int RecordCount;
        public TimestampPool Pool = null!;
        public readonly Record[] Records = new Record[MAX_ZONES_PER_FRAME];
        /// <summary>Query index of the frame's end timestamp, or -1 if not written.</summary>
        public int EndQuery = -1;
    }

    /// <summary>
    /// A zone recorded by <c>GpuProfiler.Begin</c>.
    /// </summary>
    private struct Record
    {
        /// <summary>Tag passed on to the published CpuFrame.</summary>
        public ProfilerTag Tag;
        /// <summary>0 for the root, otherwise the sample index of the zone that was open when this one began.</summary>
        public ushort ParentSampleIndex;
        /// <summary>Query index of the begin timestamp.</summary>
        public int BeginQuery;
        /// <summary>Query index of the end timestamp, or -1 if the zone was not closed.</summary>
        public int EndQuery;
    }
}
