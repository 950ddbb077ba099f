/*
 * Ages out, merges and wind-advects the plume segments held in a PlumeSegmentStore, once per Run
 * call. Run first removes segments whose endpoints are both past their retirement age, then drops
 * empty buckets, then walks a bounded number of segments per bucket. Each walked segment has its
 * vertices moved by tangential noise wind and is then merged with its next segment when the two
 * are closed, contiguous, share flags and are short enough. A per-bucket cursor carries the walk
 * over to later frames, so large buckets are covered gradually. SegmentsSavedByMerging counts
 * merges until ResetStats is called.
 */
using System;

using Ellatix.Numerics;

using static DORDEREN.NoiseFunctions;

namespace DORDEREN
{
    public class PlumeSegmentMaintenance(PlumeSegmentStore store, PlumeTrailSettings settings)
    {
        /// <summary>
        /// A merged segment may be at most this fraction of the merge tolerance radius long.
        /// </summary>
        private const float SEGMENT_SIMPLIFICATION_MAX_LENGTH_RADIUS_FRACTION = 0.5f;

        private readonly PlumeSegmentStore _store = store;
        private readonly PlumeTrailSettings _settings = settings;

        public int SegmentsSavedByMerging { get; private set; }

        public void Run(in PlumeTimingProfile timingProfile)
        {
            // Aging runs before empty buckets are removed, so a bucket emptied here is dropped in
            // the same frame.
            ApplySegmentsAge(in timingProfile);
            _store.RemoveEmptyBuckets();
            MergeSegmentsAndApplyWind(in timingProfile);
        }

        public void ResetStats()
        {
            SegmentsSavedByMerging = 0;
        }

        private void ApplySegmentsAge(in PlumeTimingProfile timingProfile)
        {
            foreach (SegmentBucket bucket in _store.SegmentsByParent.Values)
            {
                // Expansion-only segments retire at the individual handoff age, all others at the segment lifetime.
                // A segment stays while either of its endpoints is still young enough.
                int i = 0;
                while (i < bucket.Count)
                {
                    PlumeSegment segment = bucket[i];
                    float retirementAgeSeconds = segment.IsExpansionOnly ? timingProfile.IndividualHandoffEndTimeSeconds : timingProfile.SegmentLifetimeSeconds;
                    if (segment.Start.GetAgeSeconds(timingProfile.Now) <= retirementAgeSeconds ||
                        segment.End.GetAgeSeconds(timingProfile.Now) <= retirementAgeSeconds)
                    {
                        i++;
                    }
                    else
                    {
                        // Swap-back removal moves the last segment into slot i, so i is not
                        // advanced and that moved segment is checked next.
                        _store.RemoveSegmentAt(bucket, i);
                    }
                }
            }
        }

        private void MergeSegmentsAndApplyWind(in PlumeTimingProfile timingProfile)
        {
            // Count buckets once per frame so every nonempty bucket receives a bounded maintenance budget.
            int populatedBucketCount = 0;
            foreach (SegmentBucket bucket in _store.SegmentsByParent.Values)
            {
                if (bucket.Count > 0) { populatedBucketCount++; }
            }

            if (populatedBucketCount == 0) { return; }

            // Integer division with a floor of 1, for example 100 junctions over 3 populated
            // buckets gives 33 each, and 100 over 200 buckets still gives 1 each.
            int maintenanceJunctionBudgetPerBucket = Math.Max(1, _settings.MaintenanceJunctionsPerFrame / populatedBucketCount);

            foreach ((Celestial parent, SegmentBucket bucket) in _store.SegmentsByParent)
            {
                if (bucket.Count == 0)
                {
                    continue;
                }

                // Merge only at complete junctions, and continue that cursor on later frames.
                int scanIndex = bucket.MaintenanceScanIndex;
                int inspectedSegmentCount = 0;
                // Limiting by bucket.Count keeps a small bucket from having the same segment
                // visited twice in one frame.
                while (inspectedSegmentCount < maintenanceJunctionBudgetPerBucket && inspectedSegmentCount < bucket.Count && bucket.Count > 0)
                {
                    // The cursor wraps to the start, because removals may shrink the bucket below
                    // the stored index.
                    if (scanIndex >= bucket.Count) { scanIndex = 0; }

                    PlumeSegment firstSegment = bucket[scanIndex];
                    inspectedSegmentCount++;

                    // Advection runs before the merge check, so the merge length test sees this
                    // frame's positions.
                    AdvectSegmentVertices(firstSegment, parent, in timingProfile);

                    if (TryMergeWithNextSegment(bucket, firstSegment, in timingProfile))
                    {
                        // Keep the surviving first segment in place so the same junction can merge again.
                        SegmentsSavedByMerging++;
                        // Removing the second segment can swap-back move the first segment, so the
                        // cursor is read again from its BucketIndex.
                        scanIndex = firstSegment.BucketIndex;
                    }
                    else
                    {
                        scanIndex++;
                    }
                }

                // Stores the cursor modulo the current count, so the next frame resumes at a valid
                // index.
                bucket.MaintenanceScanIndex = bucket.Count > 0 ? scanIndex % bucket.Count : 0;
            }
        }

        /// <summary>
        /// The End stays held while either this segment or the open segment that starts at that
        /// shared vertex is still emitting.
        /// </summary>
        private void AdvectSegmentVertices(PlumeSegment segment, Celestial parent, in PlumeTimingProfile timingProfile)
        {
            AdvectVertex(segment.Start, segment.IsOpen, parent, in timingProfile);

            bool isEndHeldByOpenSegment = segment.IsOpen || segment.GetNextSegmentSharingEnd() is { IsOpen: true };
            AdvectVertex(segment.End, isEndHeldByOpenSegment, parent, in timingProfile);
        }

        private void AdvectVertex(PlumeVertex vertex, bool isHeldByOpenSegment, Celestial parent, in PlumeTimingProfile timingProfile)
        {
            // Wind starts only after the vertex has finished growing; the 0.001 floor keeps a zero
            // or negative expansion time from starting it at the creation instant. For example, a
            // vertex created at 10 s with 2 s expansion, last updated at 11 s, at Now 13 s moves
            // for 1 s.
            double growthEndTime = vertex.CreatedTime + Math.Max(timingProfile.ExpansionTimeSeconds, 0.001f);
            double simulationUpdateTime = Math.Max(vertex.WindUpdateTime, growthEndTime);
            double elapsedWindTime = timingProfile.Now - simulationUpdateTime;

            // Open vertices stay held because their direction belongs to an unfinished emitter.
            if (!isHeldByOpenSegment && elapsedWindTime > 0d)
            {
                vertex.PositionCcf += GetWindDisplacement(vertex.PositionCcf, parent.MeanRadius, elapsedWindTime);
            }

            // The update time is set even when the vertex is held, so held time is never made up
            // later. A vertex shared by two segments also moves only once per frame, because the
            // second call sees zero elapsed time.
            vertex.WindUpdateTime = timingProfile.Now;
        }

        /// <summary>
        /// Samples simplex noise at a point along the vertex's up direction and removes the radial
        /// part of the sampled vector, giving a horizontal wind direction. It returns that
        /// direction scaled by WindSpeed times elapsedSeconds. The noise point combines the planet
        /// radius and the altitude above it with separate multipliers, so wind changes with height.
        /// The three components come from the same noise sampled at three offset positions.
        /// </summary>
        private double3 GetWindDisplacement(double3 positionCcf, double parentRadius, double elapsedSeconds)
        {
            double altitudeM = positionCcf.Length();
            double3 upDirection = positionCcf / altitudeM;
            double surfaceDistanceAlongNoiseM = parentRadius * _settings.WindSameAltitudeNoiseMultiplier +
                (altitudeM - parentRadius) * _settings.WindAltitudeNoiseMultiplier;
            double3 noisePosition = upDirection * surfaceDistanceAlongNoiseM * Math.Max(_settings.WindNoiseScale, 1e-8f);

            double3 noiseVector = new(
                NoiseSimplex(noisePosition),
                NoiseSimplex(noisePosition + WindNoiseOffsetY),
                NoiseSimplex(noisePosition + WindNoiseOffsetZ));

            // Subtracting the projection onto up keeps the displacement tangent to the sphere.
            // NormalizeOrZero returns zero wind when the noise points straight up or down.
            double3 tangentNoise = noiseVector - upDirection * double3.Dot(noiseVector, upDirection);
            double3 tangentDirection = Double3Ex.NormalizeOrZero(tangentNoise);
            return tangentDirection * (_settings.WindSpeed * elapsedSeconds);
        }

        /// <summary>
        /// The surviving end and the larger last-updated frame are read before removal, because
        /// removal closes and unlinks the second segment. Unlinking also joins the first segment to
        /// the second one's successor, so SetEnd then only needs to adopt the far vertex.
        /// </summary>
        private bool TryMergeWithNextSegment(SegmentBucket bucket, PlumeSegment firstSegment, in PlumeTimingProfile timingProfile)
        {
            PlumeSegment secondSegment = firstSegment.NextSegment;
            if (secondSegment is null || !CanMergeSegments(firstSegment, secondSegment, in timingProfile)) { return false; }

            PlumeVertex survivingEnd = secondSegment.End;
            ulong maximumLastUpdatedFrame = secondSegment.LastUpdatedFrame;

            if (!_store.RemoveSegment(bucket, secondSegment))
            {
                return false;
            }

            firstSegment.SetEnd(survivingEnd);
            firstSegment.LastUpdatedFrame = Math.Max(firstSegment.LastUpdatedFrame, maximumLastUpdatedFrame);
            return true;
        }

        private bool CanMergeSegments(PlumeSegment firstSegment, PlumeSegment secondSegment, in PlumeTimingProfile timingProfile)
        {
            // Both segments must be tracked and closed, and must meet at the same vertex object.
            if (!firstSegment.IsTracked || !secondSegment.IsTracked || firstSegment.IsOpen || secondSegment.IsOpen || !ReferenceEquals(firstSegment.End, secondSegment.Start))
            {
                return false;
            }

            // A globally visible tube must have identical endpoint ownership in both halves.
            if (firstSegment.IsGroupOwned != secondSegment.IsGroupOwned || firstSegment.IsExpansionOnly != secondSegment.IsExpansionOnly)
            {
                return false;
            }

            float mergeToleranceRadius = Math.Max(0.001f, GetMergeToleranceRadius(firstSegment, secondSegment, in timingProfile));
            double3 mergedDelta = secondSegment.End.PositionCcf - firstSegment.Start.PositionCcf;
            // This holds the squared length, so every bound below is compared squared.
            double mergedLength = mergedDelta.LengthSquared();

            if (mergedLength <= 1e-12d ||
                mergedLength > _settings.MaxSegmentLength * _settings.MaxSegmentLength)
            {
                return false;
            }

            // For example, a tolerance radius of 4 allows a merged length of 2, so the squared
            // limit is 4.
            float maxAllowedMergedLength = mergeToleranceRadius * SEGMENT_SIMPLIFICATION_MAX_LENGTH_RADIUS_FRACTION;
            if (mergedLength > maxAllowedMergedLength * maxAllowedMergedLength) { return false; }

            // Merging is refused when the two halves point at right angles or further apart, so a
            // sharp bend is never straightened.
            if (double3.Dot(firstSegment.Direction, secondSegment.Direction) <= 0d)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the largest safe radius among the three vertices of the merged span.
        /// </summary>
        private static float GetMergeToleranceRadius(PlumeSegment firstSegment, PlumeSegment secondSegment, in PlumeTimingProfile timingProfile)
        {
            return Math.Max(Math.Max(
                GetFutureSafeVertexRadius(firstSegment.Start, firstSegment.IsGroupOwned, in timingProfile),
                GetFutureSafeVertexRadius(firstSegment.End, firstSegment.IsGroupOwned, in timingProfile)),
                GetFutureSafeVertexRadius(secondSegment.End, secondSegment.IsGroupOwned, in timingProfile));
        }

        private static float GetFutureSafeVertexRadius(PlumeVertex vertex, bool isGroupOwned, in PlumeTimingProfile timingProfile)
        {
            float currentRadius = timingProfile.EvaluateEndpointRadius((float)vertex.GetAgeSeconds(timingProfile.Now), isGroupOwned, vertex.InitialRadius, vertex.ExpandedRadius);
            // Caps the radius at the expanded radius, so a vertex still growing or shrinking never
            // allows more merging than its final size.
            return Math.Min(currentRadius, vertex.ExpandedRadius);
        }

        private static readonly double3 WindNoiseOffsetY = new(37.1d, 17.7d, 53.3d);
        private static readonly double3 WindNoiseOffsetZ = new(-29.4d, 43.1d, 11.8d);
    }
}
