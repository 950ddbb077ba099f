/*
 * A job that carries a settable JobRunnerProfiler.
 */
using Ellatix.Concurrency.Jobs;

namespace DORDEREN;

public interface IProfiledJob : IJob
{
    JobRunnerProfiler RunnerProfiler { get; set; }
}
