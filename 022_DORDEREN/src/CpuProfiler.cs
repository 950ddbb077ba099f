using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;

using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// Frame-level CPU profiler.
/// </summary>
public class CpuProfiler : IProfilerSource
{
	public const int DEFAULT_SAMPLE_COUNT = 300;
	private CpuFrame[] _frames;
	public CpuFrame[] Frames => _frames;

	public int CurrentFrameIndex => _currentFrameIndex;
	/// <summary>
	/// The slot before the current one, wrapping around. Returns -1 before the first frame; with
	/// current 0 it gives 299.
	/// </summary>
	public int LastCompleteFrameIndex => _currentFrameIndex < 0 ? -1 : (_currentFrameIndex - 1 + _frames.Length) % _frames.Length;

	public CpuFrame CurrentFrame => _frames[_currentFrameIndex];
	/// <summary>
	/// The name of this profiler.
	/// </summary>
	public string Name { get; }
	/// <summary>
	/// Whether this profiler is being used.
	/// </summary>
	public bool IsActive { get; set; }
	/// <summary>
	/// Whether this profiler should pause new profiling.
	/// </summary>
	public bool Paused { get; set; }

	public ImString ImDisplayName => _parentTag.Id;

	public int TagIndex => _parentTag.Index;

	private bool _frameInitialized = false;
	private int _currentFrameIndex = -1;
	private Stopwatch _stopwatch = new();
	private readonly Stack<ushort> _depthStack = new(128);
	private long _frameBaseAlloc;

	/// <summary>
	/// The identifier of the thread that began the profiling frame. Used to throw an
	/// exception later if End-ing from a different thread.
	/// </summary>
	private int _threadId;

	/// <summary>
	/// The tag to be used for the top level frame sample. Anything that samples inside
	/// this frame will be put under the associated idIndex.
	/// </summary>
	private readonly ProfilerTag _parentTag;

	public CpuProfiler(ReadOnlySpan<byte> id)
	{
		Name = Encoding.UTF8.GetString(id);
		_parentTag = new(id, 0);

		InitFrames();
	}

	[MemberNotNull(nameof(_frames))]
	private void InitFrames()
	{
		if (_frames != null)
		{
			foreach (var frame in _frames)
			{
				if (frame == null) continue;
				frame.Clear();
			}

			Array.Clear(_frames);
		}

		_frames = new CpuFrame[DEFAULT_SAMPLE_COUNT];
		for (int i = 0; i < _frames.Length; i++)
		{
			_frames[i] = new CpuFrame(i);
		}
	}

	/// <summary>
	/// Called on physics update before anything else has run.
	/// </summary>
	public void BeginFrame()
	{
		// While inactive or paused, the frame is marked uninitialized so Begin, End and EndFrame
		// do nothing. The ring does not advance.
		if (!IsActive || Paused)
		{
			_frameInitialized = false;
			return;
		}

		// Advance round-robin
		_currentFrameIndex++;
		if (_currentFrameIndex >= _frames.Length)
		{
			_currentFrameIndex = 0;
		}

		// Reuses the oldest slot, overwriting its samples.
		_frames[_currentFrameIndex].Clear();
		_frames[_currentFrameIndex].Init();
		// Begin, End and EndFrame throw if called from any thread other than this one.
		_threadId = Environment.CurrentManagedThreadId;
		_depthStack.Clear();
		// Allocation counts are stored relative to this baseline and cast to uint.
		_frameBaseAlloc = GC.GetAllocatedBytesForCurrentThread();
		_stopwatch.Restart();
		// The root sample is pushed onto the depth stack, so every Begin has a parent to Peek. End
		// in EndFrame pops it.
		Add(0xFFFF, _parentTag, (uint)_stopwatch.ElapsedTicks, 0);
		_frameInitialized = true;
	}

	/// <summary>
	/// Called on physics update after everything else has run.
	/// </summary>
	/// <exception cref="ProfilerException">Thrown if frame has not exited scope correctly</exception>
	public void EndFrame()
	{
		if (!IsActive || !_frameInitialized) return;

		if (Environment.CurrentManagedThreadId != _threadId)
			throw new ProfilerException($"{nameof(EndFrame)} called from other thread");

		End();
		// Balance is checked only on valid frames. An overflowed frame ignores Begin and End, so
		// its stack is not meaningful.
		if (CurrentFrame.IsValid && _depthStack.Count > 0)
			throw new ProfilerException($"Profiler did not fully exit scope. Missing {_depthStack.Count} end calls");
		_frameInitialized = false;

		// Overflow enlarges later frames. The current frame stays truncated.
		if (!CurrentFrame.IsValid)
		{
			CpuFrame.GrowFrameSize();
		}
	}

	/// <summary>
	/// Begins a new profiler sample.
	/// </summary>
	/// <param name="tag">the tag of the sample</param>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void Begin(ProfilerTag tag)
	{
		if (!IsActive || !_frameInitialized) return;
		BeginActive(tag);
	}

	private void BeginActive(ProfilerTag tag)
	{
		// Once the frame is full, Begin adds nothing. End also ignores the frame, which keeps the
		// stack balanced.
		if (!CurrentFrame.IsValid) return;

		if (Environment.CurrentManagedThreadId != _threadId)
			throw new ProfilerException($"{nameof(Begin)} called from other thread");

		ushort parentIndex = _depthStack.Peek();
		Add(parentIndex, tag, (uint)_stopwatch.ElapsedTicks,
			(uint)(GC.GetAllocatedBytesForCurrentThread() - _frameBaseAlloc));
	}

	/// <summary>
	/// Ends the current profiler sample.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void End()
	{
		if (!IsActive || !_frameInitialized) return;
		EndActive();
	}

	private void EndActive()
	{
		if (!CurrentFrame.IsValid) return;

		if (Environment.CurrentManagedThreadId != _threadId)
			throw new ProfilerException($"{nameof(End)} called from other thread");

		// The top of the stack is the innermost open sample. It is finalized with the current
		// ticks and allocations.
		var lastDepth = _depthStack.Pop();
		CurrentFrame.Set(
			CurrentFrame.Get(lastDepth).Finalize(
				(uint)_stopwatch.ElapsedTicks,
				(uint)(GC.GetAllocatedBytesForCurrentThread() - _frameBaseAlloc))
		);
	}

	private void Add(ushort parentIndex, ProfilerTag tag, uint elapsed, uint allocatedBytes)
	{
		CurrentFrame.Add(parentIndex, tag, elapsed, allocatedBytes);
		// Pushes the new sample's index so the matching End finalizes it.
		_depthStack.Push(CurrentFrame.GetLast().Index);
	}
}
