/*
 * Runs a batch of queued jobs, in queue order, on one thread-pool thread and times each batch. A
 * runner moves from Idle to Scheduled, then Running, then back to Idle, and RequestAbort can move
 * it from Scheduled or Running to Abort. The state is an int changed only through Volatile and
 * Interlocked calls. Jobs may be queued only while Idle, ExecuteJobs starts the batch and DoWork
 * runs it. DoWork's finally block records the time, clears the list, calls the completion handler
 * and only then returns to Idle. A Lock, which may be shared with other code, guards the timer and
 * the metrics.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Diagnostics;

namespace Ellatix.Concurrency.Jobs;

public interface IJob
{
    public void Run();
}

/// <summary>
/// Outcome passed to the completion handler: NoJobs when the queue was empty, Aborted when an abort
/// was seen between jobs or a job threw.
/// </summary>
public enum ExecutionResult
{
    Success,
    NoJobs,
    Aborted
}

public enum JobState
{
    Idle,
    Scheduled,
    Running,
    /// <summary>
    /// Set by RequestAbort. DoWork checks for it only before starting each job, so a job that is
    /// already running is not interrupted.
    /// </summary>
    Abort
}

/// <summary>
/// Timings in milliseconds, copied from the runner's timer only after a successful run.
/// </summary>
public struct JobRunnerMetrics
{
    public double AverageTickTimeMillis;
    public double MaxTickTimeMillis;
    public double LastTickTimeMillis;
}

public class JobRunner
{
    /// <summary>
    /// For a real batch this is called on the worker thread after metrics are updated and before
    /// the state returns to Idle. For an empty queue it is called on the caller's thread with 0.
    /// </summary>
    public delegate void JobCompletedDelegate(JobRunner runner, ExecutionResult result, double lastTickTimeMillis);

    public const int DEFAULT_CAPACITY = 1024;
    public const ThreadPriority DEFAULT_THREAD_PRIORITY = ThreadPriority.AboveNormal;
    /// <summary>
    /// Holds a JobState as an int so that Interlocked and Volatile can act on it.
    /// </summary>
    private int _state;
    /// <summary>
    /// Is -1 while no batch runs; during a run it is the index of the next job to start.
    /// </summary>
    private int _nextJobIndexToExecute = -1;

    private readonly List<IJob> _jobs;
    private readonly JobRunnerTimer _timer;
    private JobRunnerMetrics _metrics;
    private readonly Action<JobCompletedDelegate> _doWorkDelegate;
    private readonly Lock _lock;

    public ThreadPriority ThreadPriority { get; set; }

    public string Name { get; set; }

    public JobState State => ReadStateSynchronised();

    public JobRunner(int capacity = DEFAULT_CAPACITY) : this(string.Empty, DEFAULT_THREAD_PRIORITY, capacity)
    {
    }

    public JobRunner(string name) : this(name, DEFAULT_THREAD_PRIORITY, DEFAULT_CAPACITY)
    {
    }

    public JobRunner(string name, int capacity = DEFAULT_CAPACITY) : this(name, DEFAULT_THREAD_PRIORITY, capacity)
    {
    }

    public JobRunner(
        ThreadPriority threadPriority = DEFAULT_THREAD_PRIORITY,
        int capacity = DEFAULT_CAPACITY
    ) : this(string.Empty, threadPriority, capacity)
    {
    }

    public JobRunner(
        string name = "",
        ThreadPriority threadPriority = DEFAULT_THREAD_PRIORITY,
        int capacity = DEFAULT_CAPACITY,
        Lock @lock = null
    )
    {
        if (capacity < 1) {
            throw new ArgumentOutOfRangeException(nameof(capacity), nameof(capacity));
        }

        // A scheduler passes one lock to all its runners, so their metric updates and its metric
        // cache are guarded by the same lock.
        _lock = @lock ?? new Lock();
        _timer = new JobRunnerTimer();
        _state = (int)JobState.Idle;
        _jobs = new List<IJob>(capacity);
        _nextJobIndexToExecute = -1;

        // Cached once, so each ExecuteJobs call reuses the same delegate.
        _doWorkDelegate = DoWork;
        Name = name;
        ThreadPriority = threadPriority;
        _metrics = new JobRunnerMetrics {
            AverageTickTimeMillis = 0,
            MaxTickTimeMillis = 0,
            LastTickTimeMillis = 0
        };
    }

    public void Queue(IJob job)
    {
        // Adding is allowed only while Idle, so that no worker is reading the list at the same
        // time.
        if (ReadStateSynchronised() != JobState.Idle) {
            throw new InvalidOperationException("JobRunner is not idle");
        }

        _jobs.Add(job);
    }

    /// <summary>The jobs queued for the next run, in queue order; the run clears them.</summary>
    public ReadOnlySpan<IJob> GetQueuedJobs() => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_jobs);

    public void ExecuteJobs(JobCompletedDelegate onCompleteHandler = null)
    {
        // Throws unless the runner is Idle. The atomic claim of Scheduled means two concurrent
        // calls cannot both start a batch.
        CheckedTransitionState(JobState.Idle, JobState.Scheduled);

        // An empty queue goes straight back to Idle without timing, and the handler gets NoJobs.
        if (_jobs.Count == 0) {
            Interlocked.Exchange(ref _state, (int)JobState.Idle);
            onCompleteHandler?.Invoke(this, ExecutionResult.NoJobs, 0);
            return;
        }

        // The timer starts on the calling thread, so the recorded time includes the wait for a
        // pool thread.
        SafeStartTimer();
        ThreadPool.QueueUserWorkItem(_doWorkDelegate, onCompleteHandler, false);
    }

    public void RequestAbort()
    {
        JobState readState;
        // Retries when the state changes between the read and the swap. Idle and Abort need no
        // change, so an idle runner ignores the request.
        do {
            readState = ReadStateSynchronised();
            if (readState == JobState.Idle || readState == JobState.Abort) {
                return;
            }
        } while (Interlocked.CompareExchange(ref _state, (int)JobState.Abort, (int)readState) !=
                 (int)readState);
    }

    public JobRunnerMetrics GetMetrics()
    {
        using (_lock.EnterScope()) {
            return _metrics;
        }
    }

    /// <summary>
    /// Reads the fields without the lock, so the values may come from different updates if a run
    /// finishes at the same moment.
    /// </summary>
    public JobRunnerMetrics GetMetricsUnsafe()
    {
        return new JobRunnerMetrics {
            AverageTickTimeMillis = _metrics.AverageTickTimeMillis,
            MaxTickTimeMillis = _metrics.MaxTickTimeMillis,
            LastTickTimeMillis = _metrics.LastTickTimeMillis,
        };
    }

    public void Wait()
    {
        // Spins without yielding until DoWork sets Idle, which happens only after the completion
        // handler has returned.
        while (ReadStateSynchronised() != JobState.Idle)
            ;
    }

    public void ResetMetrics()
    {
        using (_lock.EnterScope()) {
            ResetMetricsUnsafe();
        }
    }

    public void ResetMetricsUnsafe()
    {
        // Also empties the sampler's window, so later averages start with the next run.
        _timer.ResetTimings();
        _metrics.AverageTickTimeMillis = 0.0;
        _metrics.MaxTickTimeMillis = 0.0;
        _metrics.LastTickTimeMillis = 0.0;
    }

    private void SafeStartTimer()
    {
        using (_lock.EnterScope()) {
            _timer.Start();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private JobState ReadStateSynchronised()
    {
        return (JobState)Volatile.Read(in _state);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void WriteStateSynchronised(JobState newState)
    {
        Volatile.Write(ref _state, (int)newState);
    }

    private void CheckedTransitionState(JobState fromState, JobState toState)
    {
        // CompareExchange returns the prior value; a mismatch means the swap did not happen.
        var readState = (JobState)Interlocked.CompareExchange(ref _state, (int)toState, (int)fromState);
        if (readState != fromState) {
            throw new InvalidOperationException($"Unexpected state. Expected:{fromState} Actual:{readState}");
        }
    }

    private void DoWork(JobCompletedDelegate onCompleteHandler)
    {
        var executionResult = ExecutionResult.Success;
        try {
            Thread.CurrentThread.Priority = ThreadPriority;
            // Has no effect if Abort was already set, and the loop then sees Abort before the
            // first job runs.
            Interlocked.CompareExchange(ref _state, (int)JobState.Running, (int)JobState.Scheduled);

            _nextJobIndexToExecute = 0;
            // The index advances before Run is called, so during a job it already points at the
            // next one.
            while (_nextJobIndexToExecute < _jobs.Count) {
                if (ReadStateSynchronised() == JobState.Abort) {
                    executionResult = ExecutionResult.Aborted;
                    return;
                }

                var currentJob = _jobs[_nextJobIndexToExecute++];
                currentJob.Run();
            }
        }
        catch {
            // A throwing job ends the batch, the remaining jobs are skipped and the exception is
            // not rethrown.
            executionResult = ExecutionResult.Aborted;
        }
        finally {
            var lastTickTime = StopTimerAndUpdateMetrics(executionResult);
            // The list is cleared before the state returns to Idle, so jobs from this batch never
            // carry into the next.
            _jobs.Clear();
            _nextJobIndexToExecute = -1;
            onCompleteHandler?.Invoke(this, executionResult, lastTickTime);
            // Idle is set last, so Wait and Queue see the run as finished only after the handler
            // is done.
            WriteStateSynchronised(JobState.Idle);
        }
    }

    private double StopTimerAndUpdateMetrics(ExecutionResult executionResult)
    {
        using (_lock.EnterScope()) {
            _timer.Stop();
            // The timer keeps the sample anyway, so an aborted run's time still counts in later
            // averages and in the maximum. The stored metrics, however, keep the values from the
            // last successful run.
            if (executionResult != ExecutionResult.Success) {
                return _timer.LastMillis;
            }

            _metrics.AverageTickTimeMillis = _timer.AverageMillis;
            _metrics.MaxTickTimeMillis = _timer.MaxMillis;
            _metrics.LastTickTimeMillis = _timer.LastMillis;

            return _timer.LastMillis;
        }
    }
}

/// <summary>
/// Wraps a Stopwatch and a Sampler. Each Start/Stop pair adds one sample, and the Sampler averages
/// over the last 60 samples.
/// </summary>
internal class JobRunnerTimer
{
    private readonly Stopwatch _workerStopwatch = new();
    private readonly Sampler<double> _sampler = new();

    public void Start()
    {
        _workerStopwatch.Restart();
    }

    public void Stop()
    {
        _workerStopwatch.Stop();
        AddSample(_workerStopwatch.Elapsed.TotalMilliseconds);
    }

    public void ResetTimings()
    {
        _sampler.Reset();
    }

    public double AverageMillis => _sampler.Average;
    public double MaxMillis => _sampler.Max;
    public double LastMillis => _sampler.Last;

    private void AddSample(double milliSeconds)
    {
        _sampler.Add(milliSeconds);
    }
}
