/*
 * Models one piece of a plume trail as two vertices joined into a doubly linked chain.
 * Neighbouring segments share a PlumeVertex object, so moving that vertex moves both segments. A
 * segment counts as tracked only while a SegmentBucket gives it a nonnegative index. The neighbour
 * lookups return a segment only when it is tracked and still shares the junction vertex. Direction
 * is a cached unit vector and must be recomputed whenever an endpoint changes.
 */
using Ellatix.Numerics;

using static DORDEREN.NoiseFunctions;

namespace DORDEREN
{
    public class PlumeSegment(PlumeVertex start, PlumeVertex end, ulong createdFrame)
    {
        public PlumeVertex Start { get; private set; } = start;
        public PlumeVertex End { get; private set; } = end;
        public readonly ulong CreatedFrame = createdFrame;
        public ulong LastUpdatedFrame = createdFrame;

        /// <summary>
        /// Set by SegmentBucket to the segment's slot in its list, and reset to -1 when the segment
        /// is removed.
        /// </summary>
        internal int BucketIndex = -1;

        public bool IsTracked => BucketIndex >= 0;

        /// <summary>
        /// Open segments have an end that is still moving with the emitter; Close clears this flag.
        /// </summary>
        public bool IsOpen = true;

        /// <summary>
        /// True when this segment belongs to a plume group.
        /// </summary>
        public bool IsGroupOwned = false;

        /// <summary>
        /// True when this segment retires on the individual handoff schedule instead of the normal segment lifetime.
        /// </summary>
        public bool IsExpansionOnly = false;

        public PlumeSegment PreviousSegment = null;

        public PlumeSegment NextSegment = null;

        /// <summary>
        /// NormalizeOrZero is used, so a segment whose two endpoints coincide gets a zero
        /// direction.
        /// </summary>
        public double3 Direction { get; private set; } = Double3Ex.NormalizeOrZero(end.PositionCcf - start.PositionCcf);

        /// <summary>
        /// Returns null unless the previous link is tracked and its End is the same vertex object
        /// as this Start, so stale or split links are ignored.
        /// </summary>
        public PlumeSegment GetPreviousSegmentSharingStart()
        {
            if (PreviousSegment is not { IsTracked: true } previousSegment || !ReferenceEquals(previousSegment.End, Start))
            {
                return null;
            }

            return previousSegment;
        }

        public PlumeSegment GetNextSegmentSharingEnd()
        {
            if (NextSegment is not { IsTracked: true } nextSegment || !ReferenceEquals(nextSegment.Start, End))
            {
                return null;
            }

            return nextSegment;
        }

        /// <summary>
        /// Mutates the shared vertex in place, so a next segment that uses it as Start sees the new
        /// position as well.
        /// </summary>
        public void SetEndPositionCcf(double3 endPositionCcf)
        {
            End.PositionCcf = endPositionCcf;
            RefreshDirection();
        }

        public void SetEnd(PlumeVertex end)
        {
            End = end;
            RefreshDirection();
        }

        /// <summary>
        /// Setting WindUpdateTime makes the next wind advection count elapsed time only from
        /// updateTime.
        /// </summary>
        public void HoldWind(double updateTime)
        {
            Start.WindUpdateTime = updateTime;
            End.WindUpdateTime = updateTime;
        }

        /// <summary>
        /// Copies the end's current radii into its previous radii.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            End.SnapshotPreviousRadii();
        }

        /// <summary>
        /// Does nothing when previousSegment is null or untracked, leaving this segment unlinked
        /// and keeping its own Start. Otherwise it inserts itself between previousSegment and that
        /// segment's old successor, and takes previousSegment.End as its Start, so both segments
        /// share that vertex.
        /// </summary>
        public void LinkAfter(PlumeSegment previousSegment)
        {
            if (previousSegment is not { IsTracked: true }) { return; }

            PreviousSegment = previousSegment;
            NextSegment = previousSegment.NextSegment;
            previousSegment.NextSegment = this;
            Start = previousSegment.End;
            RefreshDirection();

            if (NextSegment is not null)
            {
                NextSegment.PreviousSegment = this;
            }
        }

        /// <summary>
        /// Joins the two neighbours to each other and clears both links on this segment.
        /// </summary>
        public void DetachFromChain()
        {
            if (PreviousSegment is not null)
            {
                PreviousSegment.NextSegment = NextSegment;
            }

            if (NextSegment is not null)
            {
                NextSegment.PreviousSegment = PreviousSegment;
            }

            PreviousSegment = null;
            NextSegment = null;
        }

        private void RefreshDirection()
        {
            Direction = Double3Ex.NormalizeOrZero(End.PositionCcf - Start.PositionCcf);
        }
    }
}
