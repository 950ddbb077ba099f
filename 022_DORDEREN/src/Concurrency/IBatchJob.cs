namespace DORDEREN.Concurrency;

/// <summary>
/// A job of a <see cref="ParallelBatch"/>: the payload type names the static method a worker runs
/// with the batch's target and the payload's own slot, which the job may write its results to.
/// </summary>
public interface IBatchJob<T, TTarget> where T : unmanaged, IBatchJob<T, TTarget> where TTarget : class
{
    static abstract void Execute(TTarget target, ref T payload);
}
