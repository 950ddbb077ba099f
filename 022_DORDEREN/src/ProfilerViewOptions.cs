/*
 * Profiler view choices: breakdown as flame graph or filled lines, metric as time or allocations.
 */
namespace DORDEREN;

public enum ProfilerBreakdownView
{
    FlameGraph,
    FilledLines
}

public enum ProfilerMetric
{
    Time,
    Allocations
}
