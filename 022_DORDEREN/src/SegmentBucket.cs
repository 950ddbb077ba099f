/*
 * Stores one parent's plume segments in a list that allows O(1) swap-back removal, and keeps each
 * segment's BucketIndex equal to its slot. It also keeps a per-frame list of added segments and a
 * maintenance cursor that survives across frames. Removal writes -1 to the segment's index and
 * fixes the index of the segment moved into the freed slot.
 */
using System;
using System.Collections.Generic;

namespace DORDEREN
{
    public class SegmentBucket
    {
        private const int INITIAL_CAPACITY = 4096;

        private readonly List<PlumeSegment> _segments = new(INITIAL_CAPACITY);

        // Persist the maintenance cursor independently from the frame snapshot so every bucket continues
        // examining all of its junctions across successive frames instead of starting from index zero.
        internal int MaintenanceScanIndex = 0;

        private readonly List<PlumeSegment> _createdThisFrame = [];

        public int Count => _segments.Count;

        public PlumeSegment this[int index] => _segments[index];

        public void Add(PlumeSegment segment)
        {
            // A segment with a nonnegative BucketIndex is already stored somewhere, so adding it
            // again would break the index invariant.
            if (segment.IsTracked)
                throw new InvalidOperationException("Cannot add a segment that is already tracked.");

            segment.BucketIndex = _segments.Count;
            _segments.Add(segment);
            // Segments added this frame stay in this list until ResetForFrame clears it.
            _createdThisFrame.Add(segment);
        }

        internal void ResetForFrame() { _createdThisFrame.Clear(); }

        public PlumeSegment FindOldestSegment()
        {
            PlumeSegment oldest = null;

            for (int i = 0; i < _segments.Count; i++)
            {
                PlumeSegment segment = _segments[i];

                // The strict comparison keeps the earliest slot among equal frames; an empty
                // bucket returns null.
                if (oldest == null || segment.CreatedFrame < oldest.CreatedFrame)
                    oldest = segment;
            }

            return oldest;
        }

        public IReadOnlyList<PlumeSegment> GetSegmentsCreatedThisFrame()
        {
            return _createdThisFrame;
        }

        internal bool TryRemoveFromStorage(PlumeSegment segment)
        {
            int index = segment.BucketIndex;

            // Verifies the cached index really points at this segment, so a segment from another
            // bucket or an already removed one is rejected.
            if (index < 0 || index >= _segments.Count || !ReferenceEquals(_segments[index], segment))
                return false;

            RemoveFromStorageAtSwapBack(index);
            return true;
        }

        internal PlumeSegment RemoveFromStorageAtSwapBack(int index)
        {
            PlumeSegment segment = _segments[index];
            int lastIndex = _segments.Count - 1;

            if (index != lastIndex)
            {
                PlumeSegment moved = _segments[lastIndex];
                _segments[index] = moved;
                moved.BucketIndex = index;
            }

            _segments.RemoveAt(lastIndex);
            segment.BucketIndex = -1;

            // Resets the cursor when it falls past the end after shrinking.
            if (MaintenanceScanIndex >= _segments.Count) { MaintenanceScanIndex = 0; }

            return segment;
        }
    }
}
