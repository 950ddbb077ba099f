/*
 * Plain snapshot of a worker's last and maximum window timings and sleep state.
 */
namespace DORDEREN.Concurrency;

public readonly struct WorkerMetrics
{
    public required double LastWindowMillis { get; init; }
    public required double MaxWindowMillis { get; init; }
    public required bool IsSleeping { get; init; }
}
