using System;
using System.Diagnostics;

namespace DORDEREN;

/**
 * <summary>
 * Builds one synthesized, time-averaged <see cref="ProfilerFrame"/> over the most recent
 * window of pose-ended-in profiler frames. Every sample keeps its structural
 * parent path from the newest frame; only timing and allocation counts are averaged.
 * Only one averaged frame is returned to the dashboard. Call from the main thread, once per displayed frame.
 * </summary>
 */
public sealed class AveragedFrameBuilder
{
	private readonly ProfilerFrame _frame = new(-1);
	private uint[] _ticks = Array.Empty<uint>();
	private ulong[] _alloc = Array.Empty<ulong>();
	private uint[] _start = Array.Empty<uint>();
	private uint[] _cursor = Array.Empty<uint>();
	private int[] _counts = Array.Empty<int>();
	private bool _open;

	/// <summary>
	/// Number of source frames averaged into the most recent frame built.
	/// </summary>
	public int SourceFrameCount { get; private set; }

	public ProfilerFrame? Build(IProfilerSource source, int endRingIndex, float seconds)
	{
		SourceFrameCount = 0;

		var frames = source.Frames;
		int ringSize = frames.Length;
		// Returns null for an empty ring or an index outside it.
		if (ringSize == 0 || endRingIndex < 0 || endRingIndex >= ringSize) return null;

		var end = frames[endRingIndex];
		if (!end.IsValid || end.SampleCount == 0) return null;

		int samples = end.SampleCount;
		EnsureCapacity(samples);
		// Only the first `samples` slots are cleared. The arrays may be longer from earlier,
		// larger frames.
		Array.Clear(_ticks, 0, samples);
		Array.Clear(_alloc, 0, samples);
		Array.Clear(_counts, 0, samples);

		// Walk backward from the newest frame until the requested wall-clock window is
		// fully contributed. Never reach into history that did not exist at the end.
		long windowTicks = (long)(seconds * Stopwatch.Frequency);
		var endSamples = end.AsSpan();

		// The newest frame always counts, since its age is 0. The walk stops at the first empty or
		// invalid frame, once frames are older than the window, or after one full lap of the ring.
		for (int step = 0; step < ringSize; step++)
		{
			var sourceFrame = frames[(endRingIndex - step + ringSize) % ringSize];
			if (!sourceFrame.IsValid || sourceFrame.SampleCount == 0) break;
			if (end.WallTimestamp - sourceFrame.WallTimestamp > windowTicks) break;

			var sample = sourceFrame.AsSpan();
			int comparable = Math.Min(samples, sample.Length);
			for (int i = 0; i < comparable; i++)
			{
				// Samples are matched by slot position. An older frame contributes to a slot only
				// when its id there equals the newest frame's, so counts can differ per slot.
				if (sample[i].IdIndex != endSamples[i].IdIndex) continue;
				_ticks[i] += sample[i].Ticks;
				_alloc[i] += sample[i].AllocatedBytes;
				_counts[i]++;
			}

			SourceFrameCount++;
		}

		if (SourceFrameCount == 0) return null;

		for (int i = 0; i < samples; i++)
		{
			int c = _counts[i];
			// Example: ticks of 100, 120 and 110 over 3 matches average to 110.
			_ticks[i] = c > 0 ? _ticks[i] / (uint)c : 0;
			_alloc[i] = c > 0 ? _alloc[i] / (uint)c : 0;
		}

		const uint ROOT_PARENT = 0xFFFFu;
		// Rebuilds start times by placing children back to back from their parent's start.
		// Children of 30 and 50 ticks start at 0 and 30. Roots, and parents that do not come
		// before the child, start at 0.
		for (int i = 0; i < samples; i++)
		{
			ushort parent = endSamples[i].ParentIndex;
			if (parent == ROOT_PARENT || parent >= i)
			{
				_start[i] = 0u;
			}
			else
			{
				_start[i] = _cursor[parent];
				_cursor[parent] += _ticks[i];
			}

			_cursor[i] = _start[i];
		}

		// The same frame object is reused, so each Build overwrites the frame returned by the
		// previous one.
		if (_open) _frame.Clear();

		_frame.Init();
		_open = true;

		for (int i = 0; i < samples; i++)
		{
			// When the frame fills up, a larger size is requested for later frames and this frame
			// is truncated. count below uses the truncated size.
			if (!_frame.IsValid)
			{
				ProfilerFrame.GrowFrameSize();
				break;
			}

			_frame.Add(endSamples[i].ParentIndex, Profiler.GetTag(endSamples[i].IdIndex), _start[i], 0u);
		}

		int count = Math.Min(samples, _frame.SampleCount);

		for (int i = 0; i < count; i++)
			_frame.Set(_frame.Get(i).Finalize(_start[i] + _ticks[i], _alloc[i]));

		return _frame;
	}

	private void EnsureCapacity(int samples)
	{
		if (_ticks.Length >= samples) return;

		// Capacity is at least 1024 to avoid reallocating for small growth. Old contents are
		// dropped, which is harmless because callers clear before use.
		int capacity = Math.Max(samples, 1024);
		_ticks = new uint[capacity];
		_alloc = new ulong[capacity];
		_start = new uint[capacity];
		_cursor = new uint[capacity];
		_counts = new int[capacity];
	}
}
