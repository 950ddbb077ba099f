/*
 * Lets a frame's BuildHierarchy run on the job system; Frame must be set before the job is queued.
 */
using Ellatix.Concurrency.Jobs;

namespace DORDEREN;

public class TrailSegmentLodBuildJob : IJob
{
    public TrailSegmentLodFrame? Frame;

    public void Run() => Frame!.BuildHierarchy();
}
