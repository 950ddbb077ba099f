using System;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Vma;
using Core;

namespace DORDEREN;

/// <summary>
/// A named profiler tag with a color derived from its name; registers itself with the profiler.
/// </summary>
public class ProfilerTag {
	public const int MAX_NAME_LENGTH = 128;

	private static readonly byte4[] PALETTE = [
		byte4.Rgb(78, 159, 232),	// steel blue
		byte4.Rgb(232, 120, 62),	// orange
		byte4.Rgb(95, 201, 138),	// green
		byte4.Rgb(232, 93, 110),	// red
		byte4.Rgb(169, 139, 232),	// violet
		byte4.Rgb(232, 195, 78),	// amber
		byte4.Rgb(78, 201, 201),	// teal
		byte4.Rgb(232, 111, 184),	// pink
		byte4.Rgb(143, 191, 78),	// olive
		byte4.Rgb(110, 139, 232),	// periwinkle
		byte4.Rgb(232, 155, 110),	// coral
		byte4.Rgb(78, 168, 143),	// sea green
		byte4.Rgb(201, 125, 232),	// orchid
		byte4.Rgb(191, 169, 110),	// khaki
		byte4.Rgb(110, 201, 232),	// sky
		byte4.Rgb(176, 196, 143),	// sage
	];
	
	private readonly byte[] _data;
	public uint Flags { get; }
	public int Index { get; set; }
	public ImString Id => new ImString(_data);
	public ReadOnlySpan<byte> RawBytes => _data;
	public byte4 Color { get; }
	public float4 ColorF4 { get; }
	public KeyHash KeyHash;

	public ProfilerTag(ReadOnlySpan<byte> value, uint flags = 0) {
		// Names longer than MAX_NAME_LENGTH bytes are cut at that byte count, which can split a
		// multi-byte UTF-8 character; the char buffer below still fits because UTF-8 never decodes
		// to more chars than bytes.
		_data = value.Length > MAX_NAME_LENGTH ? value[..MAX_NAME_LENGTH].ToArray() : value.ToArray();
		Span<char> chars = stackalloc char[MAX_NAME_LENGTH];
		var len = Encoding.UTF8.GetChars(_data, chars);
		KeyHash = KeyHash.Make(chars[..len]);
		Flags = flags;
		// The color depends only on the name's hash, so the same tag name keeps the same palette
		// entry across runs and instances.
		Color = PALETTE[KeyHash.Code % PALETTE.Length];
		ColorF4 = new float4(Color.X / 255f, Color.Y / 255f, Color.Z / 255f, 1.0f);

		// Registration happens last so the profiler sees a fully built tag, with hash, flags and
		// colors already set.
		Profiler.Register(this);
	}
}

public class ProfilerException(string message) : Exception(message);

/// <summary>
/// Complete sample recordings for a single frame.
/// </summary>
public class ProfilerFrame {
	public const int DEFAULT_FRAME_SIZE = 1024;
	/// <summary>
	/// Kept below ushort.MaxValue because sample positions are stored as ushort and ushort.MaxValue
	/// marks "no parent" and Sample.INVALID.
	/// </summary>
	public const int MAX_SIZE = ushort.MaxValue - 1;
	/// <summary>
	/// Grows by one DEFAULT_FRAME_SIZE step per call, e.g. 1024 -&gt; 2048 -&gt; 3072, capped at
	/// MAX_SIZE; only frames initialised afterwards pick it up.
	/// </summary>
	public static void GrowFrameSize()
		=> _frameSize = Math.Min(MAX_SIZE, _frameSize + DEFAULT_FRAME_SIZE);

	private static int _frameSize = DEFAULT_FRAME_SIZE;
	private Sample[] _samples;
	private ushort _pos = 0;

	public readonly int Index;
	public uint Flags { get; private set; } = 0;
	public int SampleCount => _pos;
	public long WallTimestamp { get; private set; }

	public ProfilerFrame(int index) => Index = index;

	public ReadOnlySpan<Sample> AsSpan() => _samples.AsSpan(0, _pos);

	[MemberNotNull(nameof(_samples))]
	public void Init() => Init(_frameSize);

	[MemberNotNull(nameof(_samples))]
	public void Init(int capacity) {
		// The pool may hand back an array larger than capacity, so FrameSizeTooSmall tests against
		// the rented length, not the requested one.
		_samples = ArrayPool<Sample>.Shared.Rent(capacity);
		_pos = 0;
		Flags = 0;
		WallTimestamp = Stopwatch.GetTimestamp();
	}

	/// <summary>
	/// False while no array is rented. A frame is also full once the next index would be
	/// ushort.MaxValue, even when the rented array is larger.
	/// </summary>
	public bool FrameSizeTooSmall => _samples != null && _pos >= Math.Min(_samples.Length, ushort.MaxValue);
	public bool IsValid => _samples != null && !FrameSizeTooSmall;

	public void Clear() {
		if (_samples == null)
			return;

		// The returned array must not be used again; nulling _samples makes Get and GetLast report
		// Sample.INVALID instead.
		ArrayPool<Sample>.Shared.Return(_samples);
		_pos = 0;
		_samples = null;
	}

	public Sample Get(Index i)
		=> _samples is { } samples ? samples[i] : Sample.INVALID;

	public Sample GetLast() => _pos <= 0 ? Sample.INVALID : _samples?[_pos - 1] ?? Sample.INVALID;

	/// <summary>
	/// No bounds check: callers must test FrameSizeTooSmall before adding, or the write throws once
	/// the rented array is full.
	/// </summary>
	public void Add(ushort parentIndex, ProfilerTag tag, uint elapsed, ulong allocatedBytes) {
		_samples[_pos] = Sample.Create(_pos, parentIndex, tag.Index, tag.Flags, elapsed, allocatedBytes);
		Flags |= tag.Flags;
		++_pos;
	}

	public void Set(Sample sample) => _samples[sample.Index] = sample;
}

public readonly struct Sample {
	public readonly ulong AllocatedBytes;
	public readonly uint Ticks;
	public readonly uint StartTicks;
	public readonly int IdIndex;
	public readonly uint Flags;
	public readonly ushort Index, ParentIndex;

	public static Sample Create(ushort index, ushort parentIndex, int idIndex, uint flags, uint startTicks, ulong allocatedBytes)
		=> new(index, parentIndex, idIndex, flags, startTicks, 0, allocatedBytes);

	public Sample Finalize(uint endTicks, ulong endAllocatedBytes)
		=> new(Index, ParentIndex, IdIndex, Flags, StartTicks, endTicks - StartTicks, endAllocatedBytes - AllocatedBytes);

	public static Sample INVALID = new(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, default, default, default, default);

	private Sample(ushort index, ushort parentIndex, int idIndex, uint flags, uint startTicks, uint ticks, ulong allocatedBytes) {
		Index = index;
		ParentIndex = parentIndex;
		IdIndex = idIndex;
		Flags = flags;
		StartTicks = startTicks;
		Ticks = ticks;
		AllocatedBytes = allocatedBytes;
	}

	public ImString Id => Profiler.GetId(IdIndex);
}

// Averaging + resampling math shared by the frame-time and VRAM profiler
// charts: averaging a ring window, and snapping inclusive per-sample values
// onto self-time-ordered child ticks (assigns cursor[] in place). All
// scratch buffers are caller-owned and reused; no shared state.
public static class ProfilerAverage {
	/// Averages the window of the most recent <paramref name="seconds"/> wall time,
	/// ending at slot <paramref name="endSlot"/>. Writes averaged ticks,
	/// allocated bytes, and contribution counts into the provided buffers. Returns
	/// the number of contributing slots (0 if nothing is valid).
	public static int Build(IProfilerSource source, int endSlot, float seconds, Span<uint> starts, Span<uint> ticks, Span<uint> cursor, Span<ulong> alloc, Span<int> counts) {
		// Averages each sample slot only over frames whose tag at that slot matches the end
		// frame's, so a changed tree layout does not mix unrelated timings.
		var frames = source.Frames;
		var endPoint = ProfilerRing.Point(source, endSlot);
		// Slots at or past Count are not navigable, e.g. the slot right after the newest frame.
		if (endPoint >= ProfilerRing.Count(source))
			return 0;

		var end = frames[endSlot];
		if (!end.IsValid)
			return 0;

		var endSpan = end.AsSpan();
		var n = Math.Min(endSpan.Length, ticks.Length);
		if (n == 0)
			return 0;

		ticks.Clear();
		alloc.Clear();
		counts.Clear();

		var spanTicks = (long)(seconds * Stopwatch.Frequency);
		var contributions = 0;

		// Walks from endPoint back towards point 0, stopping at the first invalid or empty frame
		// or one older than the window.
		for (var p = endPoint; p >= 0; --p) {
			var frame = frames[ProfilerRing.Slot(source, p)];
			if (!frame.IsValid || frame.SampleCount == 0 || end.WallTimestamp - frame.WallTimestamp > spanTicks)
				break;

			var span = frame.AsSpan();
			var m = Math.Min(n, span.Length);
			for (var i = 0; i < m; i++) {
				if (span[i].IdIndex == endSpan[i].IdIndex) {
					ticks[i] += span[i].Ticks;
					alloc[i] += span[i].AllocatedBytes;
					++counts[i];
				}
			}

			++contributions;
		}

		for (var i = 0; i < n; i++) {
			var v = counts[i];
			// Integer division truncates: a total of 10 ticks over 3 frames averages to 3.
			ticks[i] = v > 0 ? ticks[i] / (uint)v : 0;
			alloc[i] = v > 0 ? alloc[i] / (uint)v : 0;
		}

		// Lays children end to end inside their parent: each child starts where the previous
		// sibling ended, using the parent's cursor. A parent index that is not earlier than the
		// child is treated as a root, which keeps the lookup inside what was already written.
		for (var i = 0; i < n; i++) {
			var parent = endSpan[i].ParentIndex;
			if (parent == ushort.MaxValue || parent >= i) {
				starts[i] = 0;
				cursor[i] = 0;
			} else {
				starts[i] = cursor[parent];
				cursor[parent] += ticks[i];
				cursor[i] = starts[i];
			}
		}

		return contributions;
	}
}

// Index math for a profiler's frame ring: slot<->point mapping relative to the
// last complete frame, and the number of navigable points.
public static class ProfilerRing {
	/// Number of navigable points (count back from the ring tip).
	public static int Count(IProfilerSource source)
		=> (source.LastCompleteFrameIndex >= 0 && source.Frames.Length >= 2) ? source.Frames.Length - 1 : 0;

	/// Slot holding point <paramref name="point"/>, where point 0 is the most
	/// recent and each higher point is one frame older (wrapping around the ring).
	public static int Slot(IProfilerSource source, int point)
		=> (source.LastCompleteFrameIndex + 2 + point) % source.Frames.Length;

	/// Inverse of <see cref="Slot"/>: the point index a slot currently holds.
	public static int Point(IProfilerSource source, int slot) {
		var length = source.Frames.Length;
		// Adding length before the second modulo keeps the result non-negative when slot is below
		// the offset.
		return ((slot - source.LastCompleteFrameIndex - 2) % length + length) % length;
	}
}

/// <summary>
/// Pooled GPU timestamp query pool with CPU-side conversion into a common tick timebase.
/// Owns the query pool and its result buffer only; the caller owns the query indices,
/// the submission lifetime, and the <c>timestampComputeAndGraphics</c> feature check.
/// </summary>
public sealed class TimestampPool(Device device, float timestampPeriodNanos, int capacity, ReadOnlySpan<byte> debugName) : IDisposable
{
    private readonly Device _device = device;
    private readonly VkQueryPool _pool = device.CreateQueryPool(new VkQueryPoolCreateInfo {
        QueryType = VkQueryType.Timestamp,
        QueryCount = capacity,
    });
    private readonly ulong[] _results = new ulong[capacity];
    /// <summary>
    /// Converts device timestamp units to Stopwatch ticks, e.g. a 1 ns period with a 10 MHz
    /// Stopwatch gives 0.01 ticks per timestamp.
    /// </summary>
    private readonly double _ticksPerTimestamp = timestampPeriodNanos / 1e9 * Stopwatch.Frequency;

    public int Capacity => _results.Length;
    public int Count { get; private set; }

    /// <summary>Begin a fresh query session. Record before any <see cref="Write"/> of the session.</summary>
    public void Reset(CommandBuffer commandBuffer) {
        // Resets every query, not only the ones used last session, so any index can be written
        // again.
        commandBuffer.ResetQueryPool(_pool, 0, Capacity);
        Count = 0;
    }

    /// <summary>Write a timestamp; returns its index, or -1 when the pool is full.</summary>
    public int Write(CommandBuffer commandBuffer, VkPipelineStageFlags stage) {
        if (Count >= Capacity)
            return -1;

        var index = Count++;
        commandBuffer.WriteTimestamp(stage, _pool, index);
        return index;
    }

    /// <summary>
    /// Read back this session's timestamps and convert them to <see cref="Stopwatch"/>
    /// ticks relative to the first. Fills <paramref name="ticks"/>[0..<see cref="Count"/>) and
    /// returns false if results weren't ready (caller keeps its previous values).
    /// </summary>
    public bool TryResolve(Span<uint> ticks) {
        if (Count == 0)
            return true;

        var results = _results.AsSpan(0, Count);
        // Without a WAIT flag this returns NotReady while the GPU has not finished, and the
        // caller's buffer is left as it was.
        if (_device.GetQueryPoolResults(_pool, 0, Count,
                MemoryMarshal.AsBytes(results), ByteSize.Of<ulong>(),
                VkQueryResultFlags.Bit64) != VkResult.Success)
            return false;

        var base_ = results[0];
        for (var i = 0; i < Count; ++i)
            ticks[i] = (uint)((results[i] - base_) * _ticksPerTimestamp);

        return true;
    }

    public void Dispose() => _device.DestroyQueryPool(_pool);
}

public sealed class VramProfiler : IProfilerSource
{
    public const int MAX_HEAPS = 16;

    private static readonly ProfilerTag HostVisibleTag = new("Host Visible"u8);

    private ProfilerFrame[] _frames;
    int _currentFrameIndex = -1;
    /// <summary>
    /// Stays -1 when no DEVICE_LOCAL heap is found; the budget figures are then left unchanged.
    /// </summary>
    private int _deviceLocalHeap = -1;   // Index of the largest DEVICE_LOCAL heap
    private int _frameCapacity = ProfilerFrame.DEFAULT_FRAME_SIZE;

    public string Name { get; }
    public ImString ImDisplayName => _parentTag.Id;
    private readonly ProfilerTag _parentTag;
    public ProfilerFrame[] Frames => _frames;
    public int CurrentFrameIndex => _currentFrameIndex;
    public int LastCompleteFrameIndex => _currentFrameIndex;
    public bool IsActive { get; set; } = false;
    public bool Paused { get; set; } = false;
    public bool BudgetSupported;    // True if VK_EXT_memory_budget is enabled, false if using a baked estimate
    public double UsageMb;
    public double BudgetMb;
    public double ReservedMb;       // Allocated device memory as told by the driver, includes allocator overhead
    public double AllocatedMb;       // Live VRAM bytes our allocator can attribute
    public DorderenVmaAllocator Allocator;

    public VramProfiler(ReadOnlySpan<byte> id) {
        Name = Encoding.UTF8.GetString(id);
        _parentTag = new(id);
        InitFrames();
    }

    public void Init(Core.Renderer renderer) {
        Allocator = renderer.Allocator;
        BudgetSupported = renderer.MemoryBudgetSupported;
        // find the _deviceLocalHeap (usually it's heap 1, but can change between drivers and platforms)
        var props = new VkPhysicalDeviceMemoryProperties2();
        renderer.Device.PhysicalDevice.GetMemoryProperties2(ref props);

        // Clamped to MAX_HEAPS so indexing matches the fixed-size budget buffer in OnFrame.
        var heapCount = Math.Min(props.MemoryProperties.MemoryHeapCount, MAX_HEAPS);
        long largestSize = 0;
        for (var h = 0; h < heapCount; h++) {
            ref readonly var heap = ref props.MemoryProperties.MemoryHeaps[h];
            if ((heap.Flags & VkMemoryHeapFlags.DeviceLocal) != 0 && (long)heap.Size > largestSize) {
                largestSize = (long)heap.Size;
                _deviceLocalHeap = h;
            }
        }
    }

    [MemberNotNull(nameof(_frames))]
    private void InitFrames() {
        _frames = new ProfilerFrame[300];
        for (var i = 0; i < _frames.Length; ++i)
            _frames[i] = new(i);
    }

    // Called once per frame on the CPU.
    // Takes a snapshot of all currently registered tags with nonzero usage.
    public void OnFrame() {
        if (!IsActive || Paused || Allocator == null) {
            return;
        }

        Span<VmaBudget> budgets = stackalloc VmaBudget[MAX_HEAPS];
        Allocator.GetHeapBudgets(budgets);

        if (_deviceLocalHeap >= 0) {
            var b = budgets[_deviceLocalHeap];
            UsageMb = (double)b.Usage / (1 << 20);
            BudgetMb = (double)b.Budget / (1 << 20);
            ReservedMb = (double)b.Statistics.BlockBytes / (1 << 20);
            AllocatedMb = (double)b.Statistics.AllocationBytes / (1 << 20);

        }

        // Advances the ring slot before writing, so CurrentFrameIndex and LastCompleteFrameIndex
        // both point at the snapshot just finished.
        _currentFrameIndex = _currentFrameIndex + 1 >= _frames.Length ? 0 : _currentFrameIndex + 1;
        var currentFrame = _frames[_currentFrameIndex];
        currentFrame.Clear();
        currentFrame.Init(_frameCapacity);
        // Root sample at index 0, with no parent; its byte total is filled in at the end through
        // Finalize.
        currentFrame.Add(ushort.MaxValue, _parentTag, 0, 0);

        long total = 0;
        var tagCount = Profiler.TagCount;
        for (var i = 0; i < tagCount; ++i) {
            var bytes = Profiler.ReadVramBytes(i);
            if (bytes <= 0) {
                continue;
            }

            if (currentFrame.FrameSizeTooSmall) {
                // Doubles the capacity for the next frame and drops the remaining tags this frame,
                // so this snapshot's total comes up short.
                _frameCapacity = Math.Min(ProfilerFrame.MAX_SIZE, _frameCapacity * 2);
                break;
            }

            total += bytes;
            currentFrame.Add(0, Profiler.GetTag(i), 0, (ulong)bytes);
        }

        // Host-visible GPU resources (VMA_MEMORY_USAGE_AUTO_PREFER_HOST) never reach
        // the regular tags, but they still occupy heap 0. Surface them as a synthetic
        // leaf so the chart's root bar and tree stay in sync with the Budget metric.
        var hostBytes = Profiler.ReadHostVisibleVramBytes();
        if (hostBytes > 0 && !currentFrame.FrameSizeTooSmall) {
            total += hostBytes;
            currentFrame.Add(0, HostVisibleTag, 0, (ulong)hostBytes);
        }

        var root = currentFrame.Get(0);
        // Finalize subtracts the start value, which is 0 here, so the root ends up holding the sum
        // of its children.
        currentFrame.Set(root.Finalize(0, (ulong)total));
    }
}
