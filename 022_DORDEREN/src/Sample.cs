/*
 * Immutable record of one timed region. Create stores the start tick count and start allocation
 * counter with Ticks zero. Finalize returns a copy whose Ticks and AllocatedBytes are the
 * differences from those starts. IdIndex points into Profiler's tag list.
 */
using Ellatix.ImGuiApi;

namespace DORDEREN
{
    public readonly struct Sample
    {
        public readonly uint  Ticks;
        public readonly uint  StartTicks;
        public readonly uint  AllocatedBytes;
        public readonly int   IdIndex;
        public readonly uint  Flags;
        public readonly ushort Index;
        public readonly ushort ParentIndex;

        /// <summary>
        /// Uses 65535 for Index, ParentIndex and IdIndex and zero for the other fields. CpuFrame
        /// returns it when it has no sample to give.
        /// </summary>
        public static Sample INVALID = new(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, 0, 0, 0, 0);

        public static Sample Create(ushort index, ushort parentIndex, int idIndex, uint flags, uint startTicks,
            uint allocatedBytes)
        {
            return new Sample(
                index,
                parentIndex,
                idIndex,
                flags,
                startTicks,
                0,
                allocatedBytes
            );
        }

        /// <summary>
        /// uint subtraction wraps in unchecked code, so a counter that rolled over once still gives
        /// the right delta: a start of 4294967290 and an end of 10 yield 16.
        /// </summary>
        public Sample Finalize(uint endTicks, uint endAllocatedBytes) => new(
            Index,
            ParentIndex,
            IdIndex,
            Flags,
            StartTicks,
            endTicks - StartTicks,
            endAllocatedBytes - AllocatedBytes
        );

        private Sample(ushort index, ushort parentIndex, int idIndex, uint flags, uint startTicks, uint ticks, uint allocatedBytes)
        {
            Index          = index;
            ParentIndex    = parentIndex;
            IdIndex        = idIndex;
            Flags          = flags;
            StartTicks     = startTicks;
            Ticks          = ticks;
            AllocatedBytes = allocatedBytes;
        }

        public ImString Id => Profiler.GetId(IdIndex);
    }
}
