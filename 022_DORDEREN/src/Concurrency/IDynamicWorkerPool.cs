namespace DORDEREN.Concurrency;

/// <summary>
/// A worker pool as the thread listings show it: its workers by index, with their names and the
/// busy time of their last metrics window.
/// </summary>
public interface IDynamicWorkerPool
{
    int WorkerCount { get; }
    string GetWorkerName(int workerIdx);
    WorkerMetrics GetWorkerMetrics(int workerIdx);
    void ResetMetrics();
}
