/*
 * Records per-frame CPU time and allocation samples into a ring of 300 ProfilerFrame objects.
 * BeginFrame moves to the next slot, records the calling thread, restarts the stopwatch and pushes
 * a root sample. Each Begin adds a sample whose parent is the index on top of the depth stack, and
 * each End pops that index and finalizes the sample with end ticks and bytes allocated since the
 * frame started. Every call after BeginFrame must come from the same thread. If the frame becomes
 * invalid, later samples are skipped and EndFrame calls ProfilerFrame.GrowFrameSize.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// Zero-allocation CPU profiler
/// </summary>
public class CpuProfiler : IProfilerSource
{
    public const int DEFAULT_SAMPLE_COUNT = 300;

    public ProfilerFrame[] Frames => _frames;
    public int CurrentFrameIndex => _currentFrameIndex;
    /// <summary>
    /// This is the slot just before the current one, with wraparound: a current index of 0 gives (0
    /// - 1 + 300) % 300 = 299. It is -1 before the first frame.
    /// </summary>
    public int LastCompleteFrameIndex => _currentFrameIndex >= 0
        ? (_currentFrameIndex - 1 + _frames.Length) % _frames.Length
        : -1;

    public ProfilerFrame CurrentFrame => _frames[_currentFrameIndex];
    int _currentFrameIndex = -1;

    public ImString ImDisplayName => _parentTag.Id;
    public int TagIndex => _parentTag.Index;

    public string Name { get; }

    private Stopwatch _stopwatch = new();

    private bool _frameInitialized;
    private ProfilerFrame[] _frames;
    private long _frameBaseAlloc;
    private int _threadId;

    private readonly Stack<ushort> _depthStack = new(128);
    private readonly ProfilerTag _parentTag;

    public bool IsActive { get; set; }
    public bool Paused { get; set; }

    public CpuProfiler(ReadOnlySpan<byte> id)
    {
        Name = Encoding.UTF8.GetString(id);
        _parentTag = new(id);
        InitFrames();
    }

    [MemberNotNull(nameof(_frames))]
    private void InitFrames()
    {
        if (_frames != null)
        {
            foreach (var frame in _frames)
                frame?.Clear();

            Array.Clear(_frames);
        }

        _frames = new ProfilerFrame[DEFAULT_SAMPLE_COUNT];

        for (var ix = 0; ix < _frames.Length; ix++)
            _frames[ix] = new ProfilerFrame(ix);
    }

    /// <summary>
    /// Start the capture of profiler frame data
    /// </summary>
    public void BeginFrame()
    {
        // Clearing the flag turns Begin, End and EndFrame into no-ops for the rest of this frame.
        if (!IsActive || Paused)
        {
            _frameInitialized = false;
            return;
        }

        _currentFrameIndex++;

        if (_currentFrameIndex >= _frames.Length)
            _currentFrameIndex = 0;

        _frames[_currentFrameIndex].Clear();
        _frames[_currentFrameIndex].Init();

        _threadId = Environment.CurrentManagedThreadId;
        _depthStack.Clear();
        // Allocation figures are stored as offsets from this baseline, so each frame starts at
        // zero bytes.
        _frameBaseAlloc = GC.GetAllocatedBytesForCurrentThread();
        _stopwatch.Restart();
        // Parent 0xFFFF marks the root as having no parent. Its pushed index becomes the parent of
        // the first Begin.
        Add(0xFFFF, _parentTag, (uint)_stopwatch.ElapsedTicks, 0);
        _frameInitialized = true;
    }

    /// <summary>
    /// Stop the capture of profiler frame data
    /// </summary>
    public void EndFrame()
    {
        if (!IsActive || !_frameInitialized)
            // Skip remaining calls for frame
            return;

        if (Environment.CurrentManagedThreadId != _threadId)
            throw new ProfilerException($"{nameof(EndFrame)} called from other thread");

        // This closes the root sample pushed by BeginFrame. In a balanced frame the stack is empty
        // afterwards.
        End();

        // The check only runs on valid frames, because Begin and End stop touching the stack once
        // the frame is invalid.
        if (CurrentFrame.IsValid && _depthStack.Count > 0)
            throw new ProfilerException($"Profiler did not fully exit scope. Missing {_depthStack.Count} end calls");

        _frameInitialized = false;

        if (!CurrentFrame.IsValid)
            ProfilerFrame.GrowFrameSize();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Begin(ProfilerTag tag)
    {
        if (IsActive && _frameInitialized)
            BeginActive(tag);
    }

    private void BeginActive(ProfilerTag tag)
    {
        if (!CurrentFrame.IsValid)
            return; // Profiler will grow on next frame

        if (Environment.CurrentManagedThreadId != _threadId)
            throw new ProfilerException($"{nameof(Begin)} called from other thread");

        // The stack is never empty here while Begin/End calls stay balanced, because BeginFrame
        // pushes the root first.
        var parentDepth = _depthStack.Peek();

        Add(parentDepth, tag, (uint)_stopwatch.ElapsedTicks,
            (ulong)(GC.GetAllocatedBytesForCurrentThread() - _frameBaseAlloc));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End()
    {
        if (IsActive && _frameInitialized)
            EndActive();
    }

    private void EndActive()
    {
        if (!CurrentFrame.IsValid)
            return; // Profiler will grow on next frame

        if (Environment.CurrentManagedThreadId != _threadId)
            throw new ProfilerException($"{nameof(End)} called from other thread");

        // The popped index identifies the sample that the matching Begin opened. The finalized
        // value is written back with Set.
        var depth = _depthStack.Pop();
        var sample = CurrentFrame.Get(depth)
            .Finalize((uint)_stopwatch.ElapsedTicks,
                (ulong)(GC.GetAllocatedBytesForCurrentThread() - _frameBaseAlloc));
        CurrentFrame.Set(sample);
    }

    private void Add(ushort parentIndex, ProfilerTag tag, uint elapsed, ulong allocatedBytes)
    {
        CurrentFrame.Add(parentIndex, tag, elapsed, allocatedBytes);
        _depthStack.Push(CurrentFrame.GetLast().Index);
    }
}
