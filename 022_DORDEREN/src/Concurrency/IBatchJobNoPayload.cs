namespace DORDEREN.Concurrency;

/// <summary>
/// A batch job that needs only its target. It runs as a batch job whose payload slot is a null
/// reference, never read.
/// </summary>
public interface IBatchJobNoPayload<T, TTarget> : IBatchJob<T, TTarget>
    where T : unmanaged, IBatchJobNoPayload<T, TTarget> where TTarget : class
{
    static abstract void Execute(TTarget target);

    static void IBatchJob<T, TTarget>.Execute(TTarget target, ref T payload) => T.Execute(target);
}
