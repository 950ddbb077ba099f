/*
 * Spreads jobs over a fixed set of JobRunners and runs them together. Queue gives each job to the
 * runner with the smallest summed cost estimate, and ExecuteJobs starts every runner. Each runner
 * reports back through OnRunnerFinished from its worker thread. All runners share the scheduler's
 * Lock, which also guards a per-runner metrics cache. The largest batch time of the current run is
 * kept with a compare-and-swap loop. Queueing and starting are refused while any runner is not
 * Idle.
 */
using Ellatix.Concurrency.Statistics;
using System.Threading;

namespace Ellatix.Concurrency.Jobs;

public class JobScheduler
{
    private readonly JobRunner[] _runners;
    /// <summary>
    /// Summed cost estimates per runner for jobs queued since the last ExecuteJobs. The sums are
    /// cleared when a run starts.
    /// </summary>
    private readonly int[] _runnerWorkloads;
    /// <summary>
    /// Entry i holds runner i's metrics as of its last successful run.
    /// </summary>
    private readonly JobRunnerMetrics[] _metricsCache;
    private readonly Lock _lock = new();
    /// <summary>
    /// Longest batch time among the runners that succeeded in the current run; ExecuteJobs sets it
    /// back to zero.
    /// </summary>
    private double _maxLastTickTime;
    private readonly JobRunner.JobCompletedDelegate _jobCompletedDelegate;

    public JobScheduler(uint jobRunnerCount, string debugName = "")
    {
        if (jobRunnerCount == 0) {
            throw new ArgumentOutOfRangeException(nameof(jobRunnerCount), "Minimum number of job runners is 1");
        }

        _runnerWorkloads = new int[(int)jobRunnerCount];
        _runners = new JobRunner[(int)jobRunnerCount];
        for (var i = 0; i < _runners.Length; ++i) {
            // Each runner is named debugName followed by its index, so "io" gives io0, io1 and so
            // on.
            _runners[i] = new JobRunner($"{debugName}{i}", JobRunner.DEFAULT_THREAD_PRIORITY,
                JobRunner.DEFAULT_CAPACITY, _lock);
        }

        _metricsCache = new JobRunnerMetrics[(int)jobRunnerCount];
        _maxLastTickTime = 0;
        Name = debugName;
        _jobCompletedDelegate = OnRunnerFinished;
    }

    public void Queue(IJob job, int timeCostEstimate)
    {
        if (!IsAllRunnersIdle()) {
            throw new InvalidOperationException("Jobs in progress");
        }

        // Example: loads 5, 3, 3 and a cost of 4 send the job to runner 1, and the loads become 5,
        // 7, 3.
        var indexOfLeastBurdenedTaskRunner = LeastBurdenedRunner();
        _runnerWorkloads[indexOfLeastBurdenedTaskRunner] += timeCostEstimate;
        _runners[indexOfLeastBurdenedTaskRunner].Queue(job);
    }

    public void Wait()
    {
        for (var i = 0; i < _runners.Length; ++i) {
            _runners[i].Wait();
        }
    }

    public void ExecuteJobs()
    {
        if (!IsAllRunnersIdle()) {
            throw new InvalidOperationException("Jobs already in progress.");
        }

        ResetWorkloadCosts();
        Interlocked.Exchange(ref _maxLastTickTime, 0);
        foreach (var runner in _runners) {
            // A runner with no queued jobs reports NoJobs at once and stays Idle.
            runner.ExecuteJobs(_jobCompletedDelegate);
        }
    }

    public void AbortJobs(bool waitForCompletion = false)
    {
        foreach (var runner in _runners) {
            runner.RequestAbort();
        }

        // Without waiting, runners may still be finishing their current job when this returns.
        if (waitForCompletion) {
            Wait();
        }
    }

    public ReadOnlySpan<JobRunnerMetrics> GetMetrics()
    {
        using (_lock.EnterScope()) {
            // The span views the cache array directly, without copying.
            return new ReadOnlySpan<JobRunnerMetrics>(_metricsCache);
        }
    }

    public void GetMetrics(Span<JobRunnerMetrics> targetMetrics)
    {
        using (_lock.EnterScope()) {
            _metricsCache.AsSpan().CopyTo(targetMetrics);
        }
    }

    public void GetMetricsUnsafe(Span<JobRunnerMetrics> targetMetrics)
    {
        for (var i = 0; i < _runners.Length; i++) {
            // targetMetrics needs one entry per runner, or the indexer throws.
            targetMetrics[i] = _runners[i].GetMetricsUnsafe();
        }
    }

    public ReadOnlySpan<JobRunnerMetrics> GetMetricsUnsafe()
    {
        for (var i = 0; i < _runners.Length; i++) {
            _metricsCache[i] = _runners[i].GetMetricsUnsafe();
        }

        return new ReadOnlySpan<JobRunnerMetrics>(_metricsCache);
    }

    public double GetMaxLastTickTime()
    {
        return Volatile.Read(ref _maxLastTickTime);
    }

    public string Name { get; set; }

    public void ResetMetrics()
    {
        using (_lock.EnterScope()) {
            foreach (var runner in _runners) {
                // The shared lock is taken once for all runners, so each runner's unlocked reset
                // is used.
                runner.ResetMetricsUnsafe();
            }

            _metricsCache.AsSpan().Clear();
        }
    }

    public void ResetMetricsUnsafe()
    {
        foreach (var runner in _runners) {
            runner.ResetMetricsUnsafe();
        }

        _metricsCache.AsSpan().Clear();
    }

    public ReadOnlySpan<JobRunner> GetRunners()
    {
        return new ReadOnlySpan<JobRunner>(_runners);
    }

    public ReadOnlySpan<int> GetWorkLoads()
    {
        return new ReadOnlySpan<int>(_runnerWorkloads);
    }

    private int LeastBurdenedRunner()
    {
        var minIndex = 0;
        for (var i = 0; i < _runners.Length; ++i) {
            // The comparison is strict, so ties go to the lowest index.
            if (_runnerWorkloads[i] < _runnerWorkloads[minIndex]) {
                minIndex = i;
            }
        }

        return minIndex;
    }

    private void ResetWorkloadCosts()
    {
        Array.Clear(_runnerWorkloads, 0, _runners.Length);
    }

    private bool IsAllRunnersIdle()
    {
        for (var i = 0; i < _runners.Length; ++i) {
            if (_runners[i].State != JobState.Idle) {
                return false;
            }
        }

        return true;
    }

    private void OnRunnerFinished(JobRunner runner, ExecutionResult result, double jobQueueRunTime)
    {
        // Aborted and NoJobs results leave both the cache and the max time unchanged.
        if (result != ExecutionResult.Success) {
            return;
        }

        // Update metrics cache.
        for (var i = 0; i < _runners.Length; i++) {
            if (runner == _runners[i]) {
                using (_lock.EnterScope()) {
                    _metricsCache[i] = runner.GetMetricsUnsafe();
                }

                break;
            }
        }

        // Update max tick time.
        var currentValue = Interlocked.Exchange(ref _maxLastTickTime, _maxLastTickTime);
        // The Exchange of the field with its own value acts as an atomic read. The loop stores a
        // new max only when this run took longer. If another runner stored first, the returned
        // value is used to retry. Example: the stored value is 8, this run took 12 and another
        // runner writes 10 first; the swap returns 10, the loop retries and then stores 12.
        while (true) {
            if (jobQueueRunTime <= currentValue) {
                return;
            }

            var incumbentValue = Interlocked.CompareExchange(ref _maxLastTickTime, jobQueueRunTime, currentValue);
            // A prior value equal to the expected one means the swap took effect.
            if (Math.Abs(incumbentValue - currentValue) < double.Epsilon) {
                return;
            }

            currentValue = incumbentValue;
        }
    }
}
