/*
 * Exercises a single job runner and a scheduler over several runners: jobs are queued, started
 * with ExecuteJobs and waited on with Wait, and their outcome arrives through the callback as an
 * ExecutionResult. Jobs count their runs into a shared array, so each test checks which jobs ran
 * and how often. Events let one test hold a job mid-run to show that queuing is refused while busy
 * and that an abort stops the batch between jobs.
 */
using Ellatix.Concurrency.Jobs;
using Xunit;

namespace Tests.Foundation;

public class JobSystemTests
{
    /// <summary>
    /// Signals started, then blocks on gate for at most ten seconds, then counts one run; the
    /// increment is interlocked because jobs run off the test thread.
    /// </summary>
    private sealed class CountingJob(int[] counts, int index, ManualResetEventSlim? started = null, ManualResetEventSlim? gate = null) : IJob
    {
        public void Run()
        {
            started?.Set();
            gate?.Wait(TimeSpan.FromSeconds(10));
            Interlocked.Increment(ref counts[index]);
        }
    }

    private sealed class ThrowingJob : IJob
    {
        public void Run() => throw new InvalidOperationException("job failed");
    }

    [Fact]
    public void AJobThatThrowsAbortsItsBatchAndTheRunnerTurnsIdle()
    {
        var runner = new JobRunner("throws");
        var counts = new int[1];
        runner.Queue(new ThrowingJob());
        // Queued behind the throwing job, so its count staying 0 shows that the failure stops the
        // rest of the batch.
        runner.Queue(new CountingJob(counts, 0));

        var result = ExecutionResult.Success;
        runner.ExecuteJobs((_, r, _) => result = r);
        runner.Wait();

        Assert.Equal(ExecutionResult.Aborted, result);
        Assert.Equal([0], counts);
        Assert.Equal(0, runner.GetMetrics().LastTickTimeMillis);
    }

    [Fact]
    public void SchedulerRunsEveryQueuedJobOnceAndRecordsTimings()
    {
        var scheduler = new JobScheduler(3, "test");
        var counts = new int[10];
        for (var i = 0; i < counts.Length; i++)
            scheduler.Queue(new CountingJob(counts, i), 1 + i % 3);

        scheduler.ExecuteJobs();
        scheduler.Wait();

        Assert.All(counts, c => Assert.Equal(1, c));
        foreach (var runner in scheduler.GetRunners())
            Assert.Equal(JobState.Idle, runner.State);
        Assert.True(scheduler.GetMaxLastTickTime() >= 0);
        var metrics = scheduler.GetMetrics().ToArray();
        Assert.All(metrics, m => Assert.True(m.MaxTickTimeMillis >= m.LastTickTimeMillis && m.LastTickTimeMillis >= 0));

        // The runners are idle again, so a second batch can be queued and runs too.
        scheduler.Queue(new CountingJob(counts, 0), 1);
        scheduler.ExecuteJobs();
        scheduler.Wait();
        Assert.Equal(2, counts[0]);
    }

    [Fact]
    public void RunnerRefusesJobsWhileBusyAndAbortsBetweenJobs()
    {
        var runner = new JobRunner("abort");
        var counts = new int[2];
        using var started = new ManualResetEventSlim(false);
        using var gate = new ManualResetEventSlim(false);
        runner.Queue(new CountingJob(counts, 0, started, gate));
        runner.Queue(new CountingJob(counts, 1));

        var result = ExecutionResult.Success;
        runner.ExecuteJobs((_, r, _) => result = r);
        // ExecuteJobs has returned but the batch is still held at the gate, so the runner counts
        // as busy.
        Assert.Throws<InvalidOperationException>(() => runner.Queue(new CountingJob(counts, 1)));

        // The abort is asked for while the first job runs: that job finishes, the next never starts.
        Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
        runner.RequestAbort();
        // Opening the gate only after RequestAbort makes the abort land while job 0 is running.
        gate.Set();
        runner.Wait();

        Assert.Equal(ExecutionResult.Aborted, result);
        Assert.Equal([1, 0], counts);

        // An empty batch reports NoJobs at once.
        runner.ExecuteJobs((_, r, _) => result = r);
        Assert.Equal(ExecutionResult.NoJobs, result);
    }
}
