/*
 * Double-buffers trail LOD frames. Each Advance first finishes and publishes the previous
 * background build, then captures the current bucket into the spare frame and queues its hierarchy
 * build. The published frame therefore lags the latest capture by one Advance, and a counter lets
 * Clear invalidate both frames without waiting.
 */
using Ellatix.Concurrency.Jobs;
using Ellatix.Numerics;

namespace DORDEREN;

public class TrailSegmentLodPipeline
{
    TrailSegmentLodFrame _publishedFrame = new();
    TrailSegmentLodFrame _buildFrame = new();
    readonly TrailSegmentLodBuildJob _buildJob = new();
    bool _hasPublishedFrame;
    bool _buildQueued;
    ulong _frameIdentifier;

    public TrailSegmentLodFrame? GetPublishedFrame(Celestial parent)
    {
        if (!_hasPublishedFrame ||
            _publishedFrame.FrameIdentifier != _frameIdentifier ||
            !ReferenceEquals(_publishedFrame.Parent, parent))
            return null;
        return _publishedFrame;
    }

    public void Advance(Celestial parent, SegmentBucket bucket, bool enabled)
    {
        CompleteBuild();

        if (!enabled || parent == null || bucket == null || bucket.Count == 0)
        {
            _publishedFrame.ReleaseLiveReferences();
            _buildFrame.ReleaseLiveReferences();
            _hasPublishedFrame = false;
            return;
        }

        _buildFrame.Capture(parent, bucket, Program.FrameNumber, _frameIdentifier);
        _buildJob.Frame = _buildFrame;
        JobSystems.PlumeTrailLodBuilder.Queue(_buildJob, 1);
        JobSystems.PlumeTrailLodBuilder.ExecuteJobs();
        _buildQueued = true;
    }

    public void Clear()
    {
        _frameIdentifier++;
        _publishedFrame.ReleaseLiveReferences();
        // The job still reads a queued build frame, so its references are released only once
        // CompleteBuild sees the stale identifier.
        if (!_buildQueued)
            _buildFrame.ReleaseLiveReferences();
        _hasPublishedFrame = false;
    }

    void CompleteBuild()
    {
        if (!_buildQueued)
            return;

        JobSystems.PlumeTrailLodBuilder.Wait();
        _buildQueued = false;

        // A build captured before the last Clear is discarded. Otherwise the frames swap, and the
        // old published frame becomes the next build target.
        if (_buildFrame.FrameIdentifier != _frameIdentifier)
        {
            _buildFrame.ReleaseLiveReferences();
            return;
        }

        (_publishedFrame, _buildFrame) = (_buildFrame, _publishedFrame);
        _hasPublishedFrame = true;
    }
}
