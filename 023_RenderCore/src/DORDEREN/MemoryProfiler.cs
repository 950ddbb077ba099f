using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// Host-memory source for the profiler. Each frame has a small fixed tag set with children:
/// managed heap, allocator reserve, and process memory outside the managed heaps. Unlike <see cref="CpuProfiler"/>
/// it is sampled once per frame rather than measuring elapsed time, and has no thread-affinity requirement at all.
/// </summary>
public sealed class MemoryProfiler : IProfilerSource
{
    /// <summary>
    /// The costly GC info query runs once every 60 recorded frames.
    /// </summary>
    private const int GC_INFO_REFRESH_FRAMES = 60;

    /// <summary>
    /// <see cref="GC.GetGCMemoryInfo"/> is the one memory query that is not a cheap accessor. GCs
    /// might overlap in the middle of a frame - the resulting sub-second inaccuracy is invisible to a human looking at this view.
    /// </summary>
    private int _gcInfoCountdown;
    private ProfilerFrame[] _frames;
    private long _committedBytes;
    private readonly ProfilerTag _parentTag;

    public string Name { get; }
    public ImString ImDisplayName => _parentTag.Id;
    public ProfilerFrame[] Frames => _frames;

    public int CurrentFrameIndex => _currentFrameIndex;
    public int LastCompleteFrameIndex => _currentFrameIndex;

    public bool IsActive { get; set; }
    public bool Paused { get; set; }

    // Extra detail used by the memory view, alongside the tree readouts.
    public double FragmentedMb;

    public double PausePercent;
    public int Gen0Count;
    public int Gen1Count;
    public int Gen2Count;

    private int _currentFrameIndex = -1;

    public MemoryProfiler(ReadOnlySpan<byte> id)
    {
        Name = Encoding.UTF8.GetString(id);
        _parentTag = new ProfilerTag(id);
        InitFrames();
    }

    /// <summary>
    /// Records one sample frame. Call once per frame.
    /// </summary>
    public void OnFrame()
    {
        if (!IsActive || Paused)
            return;

        // Starts at 0, so the first recorded frame queries immediately.
        if (_gcInfoCountdown <= 0)
        {
            var info = GC.GetGCMemoryInfo();
            _committedBytes = info.TotalCommittedBytes;
            FragmentedMb = info.FragmentedBytes / 1024.0 / 1024.0;
            PausePercent = info.PauseTimePercentage;
            _gcInfoCountdown = GC_INFO_REFRESH_FRAMES;
        }

        _gcInfoCountdown--;

        var managed = GC.GetTotalMemory(forceFullCollection: false);
        var workingSet = Environment.WorkingSet;
        // Committed is kept within managed..max(workingSet, managed), so heapReserve is never
        // negative and heapReserve + managed never overshoots.
        var committed = Math.Clamp(_committedBytes, managed, Math.Max(workingSet, managed));
        var heapReserve = committed - managed;
        // Example: working set 500 MB, committed 300 MB, managed 200 MB gives reserve 100 MB and
        // other 200 MB.
        var processOther = Math.Max(0L, workingSet - committed);

        Gen0Count = GC.CollectionCount(0);
        Gen1Count = GC.CollectionCount(1);
        Gen2Count = GC.CollectionCount(2);

        _currentFrameIndex = _currentFrameIndex + 1 >= _frames.Length ? 0 : _currentFrameIndex + 1;

        var frame = _frames[_currentFrameIndex];
        frame.Clear();
        // Capacity 8 covers the root and its three children.
        frame.Init(8);

        // Root carries the value so aggregate views can still use the source as one value.
        frame.Add(0xFFFF, _parentTag, 0, (ulong)workingSet);
        frame.Add(0, Profiler.RamTag.HeapUsed, 0, (ulong)managed);
        frame.Add(0, Profiler.RamTag.HeapReserve, 0, (ulong)heapReserve);
        frame.Add(0, Profiler.RamTag.ProcessOther, 0, (ulong)processOther);
    }

    [MemberNotNull(nameof(_frames))]
    private void InitFrames()
    {
        _frames = new ProfilerFrame[CpuProfiler.DEFAULT_SAMPLE_COUNT];

        for (var ix = 0; ix < _frames.Length; ix++)
            _frames[ix] = new ProfilerFrame(ix);
    }
}
