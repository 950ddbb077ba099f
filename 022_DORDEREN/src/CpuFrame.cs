/*
 * Holds one frame's profiler samples in an array rented from the shared ArrayPool. Init rents the
 * array at the static _frameSize and stamps WallTimestamp, Add appends samples whose Index equals
 * their slot, Set overwrites a slot by that Index, and Clear returns the array. _frameSize is
 * shared by all frames and only grows, and a new size takes effect at each frame's next Init.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace DORDEREN
{
    public class CpuFrame
    {
        static           int    _frameSize            = DEFAULT_FRAME_SIZE;
        public const     int    MAX_SIZE              = 65534;
        public const     int    DEFAULT_FRAME_SIZE    = 1024;
        private          Sample[] _samples;
        private          ushort   _pos;
        public readonly  int    Index;
        public uint        Flags { get; private set; }
        public int         SampleCount => _pos;
        public long        WallTimestamp { get; private set; }

        public CpuFrame(int index) => Index = index;

        public static void GrowFrameSize()
        {
            // Grows in steps of 1024 up to 65534; after 64512 the sum 65536 is clamped to 65534.
            _frameSize = Math.Min(MAX_SIZE, _frameSize + DEFAULT_FRAME_SIZE);
        }

        public ReadOnlySpan<Sample> AsSpan() => _samples.AsSpan(0, _pos);

        [MemberNotNull(nameof(_samples))]
        public void Init()
        {
            _samples = ArrayPool<Sample>.Shared.Rent(_frameSize);
            _pos     = 0;
            Flags    = 0;
            
            WallTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// False when no array is rented. A frame is also full once the next index would be
        /// ushort.MaxValue, even when the rented array is larger.
        /// </summary>
        public bool FrameSizeTooSmall => _samples != null && _pos >= Math.Min(_samples.Length, ushort.MaxValue);

        public bool IsValid => _samples != null && !FrameSizeTooSmall;

        public void Clear()
        {
            if (_samples == null) return;

            ArrayPool<Sample>.Shared.Return(_samples);
            _pos     = 0;
            _samples = null;
        }

        /// <summary>
        /// With no array rented, ?. yields null and ?? returns Sample.INVALID.
        /// </summary>
        public Sample Get(Index i) => (_samples?[i] ?? Sample.INVALID);
        public Sample GetLast()  => (_pos > 0 ? _samples?[_pos - 1] ?? Sample.INVALID : Sample.INVALID);

        /// <summary>
        /// There is no capacity check here, so FrameSizeTooSmall is what reports a full frame
        /// before a write would run past the array. Flags collects every added tag's flags by OR.
        /// </summary>
        public void Add(ushort parentIndex, ProfilerTag tag, uint elapsed, uint allocatedBytes)
        {
            _samples[_pos] = Sample.Create(_pos, parentIndex, tag.Index, tag.Flags, elapsed, allocatedBytes);
            Flags          |= tag.Flags;
            _pos++;
        }

        public void Set(Sample sample)
        {
            _samples[sample.Index] = sample;
        }
    }
}
