/*
 * Owns every plume segment, grouped into one SegmentBucket per parent Celestial, and keeps a total
 * count across all buckets. Adding a segment creates its two vertices, links it after an optional
 * predecessor and stores it in the parent's bucket. Each bucket is then trimmed to
 * MAX_SEGMENTS_PER_PARENT by evicting the oldest segments. Every removal goes through
 * CleanupRemovedSegment, which closes the segment, unlinks it and lowers the count, so the removal
 * paths keep the chain and the count consistent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Ellatix.Numerics;

namespace DORDEREN
{
    public class PlumeSegmentStore
    {
        public const int MAX_SEGMENTS_PER_PARENT = 16384;

        private readonly Dictionary<Celestial, SegmentBucket> _segmentsByParent = [];

        private int _segmentCount = 0;

        public int SegmentCount => _segmentCount;

        internal Dictionary<Celestial, SegmentBucket> SegmentsByParent => _segmentsByParent;

        public bool TryGetBucket(Celestial parent, [NotNullWhen(true)] out SegmentBucket bucket)
        {
            return _segmentsByParent.TryGetValue(parent, out bucket);
        }

        internal PlumeSegment AddSegment(
            Celestial parent,
            double3 startPositionCcf,
            double3 endPositionCcf,
            float startInitialRadius,
            float endInitialRadius,
            float startExpandedRadius,
            float endExpandedRadius,
            double startCreatedTime,
            double endCreatedTime,
            PlumeSegment previousSegment = null)
        {
            PlumeVertex startVertex = new(startPositionCcf, startCreatedTime, startInitialRadius, startExpandedRadius);
            // The end vertex starts with its previous radii set to the start radii.
            PlumeVertex endVertex = new(endPositionCcf, endCreatedTime, endInitialRadius, endExpandedRadius)
            {
                PreviousInitialRadius = startInitialRadius,
                PreviousExpandedRadius = startExpandedRadius
            };

            PlumeSegment segment = new(startVertex, endVertex, Program.FrameNumber);
            // When previousSegment is tracked, LinkAfter replaces startVertex with that segment's
            // End, so the new segment shares the junction vertex.
            segment.LinkAfter(previousSegment);

            SegmentBucket bucket = GetOrCreateSegmentBucket(parent);
            bucket.Add(segment);
            _segmentCount++;

            // Respect the per-parent cap by removing the oldest segments in this parent.
            // Swap-back removal invalidates any index cached by previous lookups,
            // so we repeatedly re-scan for the current oldest each iteration.
            // But never evict a segment created on the current frame.
            while (bucket.Count > MAX_SEGMENTS_PER_PARENT)
            {
                PlumeSegment oldest = bucket.FindOldestSegment() ?? throw new InvalidOperationException("A non-empty segment bucket has no oldest segment.");

                // Eviction stops when the oldest segment is from the current frame, so a bucket
                // can stay above the cap within one frame.
                if (oldest.CreatedFrame == Program.FrameNumber) { break; }

                if (!RemoveSegment(bucket, oldest))
                    throw new InvalidOperationException("The oldest segment does not belong to its segment bucket.");
            }

            return segment;
        }

        internal PlumeSegment AddGroupSegment(
            Celestial parent,
            double3 startPositionCcf,
            double3 endPositionCcf,
            float startInitialRadius,
            float endInitialRadius,
            float startExpandedRadius,
            float endExpandedRadius,
            double now,
            PlumeSegment previousSegment)
        {
            // Both endpoints get the same creation time, now.
            PlumeSegment segment = AddSegment(parent, startPositionCcf, endPositionCcf, startInitialRadius, endInitialRadius, startExpandedRadius, endExpandedRadius, now, now, previousSegment);
            segment.IsGroupOwned = true;
            return segment;
        }

        internal void RemoveSegmentAt(SegmentBucket bucket, int index)
        {
            PlumeSegment segment = bucket.RemoveFromStorageAtSwapBack(index);
            CleanupRemovedSegment(segment);
        }

        /// <summary>
        /// Returns false, without cleanup, when the bucket does not hold this segment at its
        /// recorded index.
        /// </summary>
        internal bool RemoveSegment(SegmentBucket bucket, PlumeSegment segment)
        {
            if (!bucket.TryRemoveFromStorage(segment))
            {
                return false;
            }

            CleanupRemovedSegment(segment);
            return true;
        }

        public void ResetForFrame()
        {
            foreach (SegmentBucket segmentBucket in _segmentsByParent.Values)
            {
                segmentBucket.ResetForFrame();
            }
        }

        public void Clear()
        {
            foreach (SegmentBucket bucket in _segmentsByParent.Values)
            {
                while (bucket.Count > 0)
                {
                    // Removing from the end avoids swaps, so each step takes O(1).
                    RemoveSegmentAt(bucket, bucket.Count - 1);
                }
            }

            _segmentsByParent.Clear();
            _segmentCount = 0;
        }


        internal void RemoveEmptyBuckets()
        {
            foreach (var (parent, bucket) in _segmentsByParent)
            {
                if (bucket.Count == 0)
                {
                    _segmentsByParent.Remove(parent);
                }
            }
        }

        private SegmentBucket GetOrCreateSegmentBucket(Celestial parent)
        {
            if (_segmentsByParent.TryGetValue(parent, out SegmentBucket bucket)) { return bucket; }

            bucket = new SegmentBucket();
            _segmentsByParent.Add(parent, bucket);
            return bucket;
        }

        /// <summary>
        /// Closing before detaching snapshots the end radii while the segment is still linked; the
        /// count drops once for each stored segment removed.
        /// </summary>
        private void CleanupRemovedSegment(PlumeSegment segment)
        {
            segment.Close();
            segment.DetachFromChain();
            _segmentCount--;
        }
    }
}
