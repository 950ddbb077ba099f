/*
 * Keeps static lists of job schedulers and worker pools that other code registers, and exposes a
 * terminal "threads" command over them. RegisterCommands hands the ListThreads handler to the
 * terminal. With no argument or "list", the command builds one table row for each scheduler runner
 * and each pool worker, then prints the table. With "reset", it clears metrics on every registered
 * scheduler and pool. Only items registered before the command runs appear, and nothing here
 * removes entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using DORDEREN.Concurrency;

namespace DORDEREN;

public static class JobSchedulerCommands
{
    public static void RegisterCommands(object data)
    {
        // The handler is passed as a method group, and the data object is forwarded unchanged.
        Program.TerminalInterface.RegisterCommand(ListThreads, data);
    }

    public static void RegisterScheduler(Ellatix.Concurrency.Jobs.JobScheduler scheduler)
    {
        // Duplicates are not checked, so registering the same scheduler twice lists its runners
        // twice and resets it twice.
        Schedulers.Add(scheduler);
    }

    public static void RegisterPool(IDynamicWorkerPool pool)
    {
        Pools.Add(pool);
    }

    [TerminalAction("threads", "lists all threads, pass with 'reset' to clear", ArgParseMode.Enum)]
    private static void ListThreads(string value="")
    {
        // A null or empty argument falls back to listing, so "threads" alone behaves like "threads
        // list".
        if (string.IsNullOrEmpty(value))
        {
            ListAllThreads();
            return;
        }
            
        // The argument string is turned into an Action through the ThreadActions lookup, and how
        // unknown text resolves depends on that lookup.
        var action = EnumCollections.ThreadActions.GetValue(value);
        switch (action)
        {
            case Action.List:
                ListAllThreads();
                break;
            case Action.Reset:
                ResetThreadStatistics();
                break;
            default:
                // Reached only for an Action value with no case above, such as a member added to
                // the enum without a matching case here.
                throw new NotImplementedException($"action {action} not implemented");
        }
    }

    private static void ResetThreadStatistics()
    {
        foreach (var scheduler in Schedulers)
        {
            scheduler.ResetMetrics();
        }

        foreach (var pool in Pools)
        {
            pool.ResetMetrics();
        }
    }

    public enum Action
    {
        List,
        Reset,
    }

    private static readonly List<Ellatix.Concurrency.Jobs.JobScheduler> Schedulers = [];
    private static readonly List<IDynamicWorkerPool> Pools = [];
    private const int NAME_LENGTH = 24;

    private static void ListAllThreads()
    {
        // Only the worker-thread minimum and maximum of the .NET thread pool are kept, and they go
        // to the debug log rather than into the table.
        System.Threading.ThreadPool.GetMinThreads(out var min, out _);
        System.Threading.ThreadPool.GetMaxThreads(out var max, out _);

        var table = new TableString();

        var runnerCount = 0;
        foreach (var scheduler in Schedulers)
        {
            var runners = scheduler.GetRunners();
            // The runner total counts every runner across all schedulers and is used only in the
            // summary log line.
            runnerCount += runners.Length;
            foreach (var running in runners)
                table.AddRow(ToRow(running));
        }

        var workerCount = 0;
        foreach (var pool in Pools)
        {
            workerCount += pool.WorkerCount;
            // Pool workers are addressed by index from 0 to WorkerCount - 1, and the same index is
            // passed to the pool for both metrics and name.
            for (var i = 0; i < pool.WorkerCount; i++)
                table.AddRow(ToRow(pool, i));
        }

        DefaultCategory.Log.Info($"listing {Schedulers.Count} schedulers with a combined runner count of {runnerCount}, plus {workerCount} pool workers");
        DefaultCategory.Log.Debug($"thread pool is {min} to {max}");
        table.ToConsole("worker");
    }

    private static TableString.Row ToRow(Ellatix.Concurrency.Jobs.JobRunner runner)
    {
        var metric = runner.GetMetrics();

        // Each row has five columns in a fixed order: name, priority, state, and two timing
        // figures.
        var items = new InlineArray5<string>();
        // A null name becomes empty, and PadRight to 24 only widens names. For example, "Solver"
        // gains 18 spaces, while a 30-character name is left whole.
        items[0] = (runner.Name ?? "").PadRight(NAME_LENGTH);
        items[1] = ThreadPriorityString(runner.ThreadPriority);
        items[2] = ThreadStateString(runner.State);
        items[3] = $"{metric.AverageTickTimeMillis:0.000}ms avg";
        items[4] = $"{metric.MaxTickTimeMillis:0.000}ms max";
        return TableString.Row.Create(items);
    }

    private static TableString.Row ToRow(IDynamicWorkerPool pool, int workerIdx)
    {
        var metric = pool.GetWorkerMetrics(workerIdx);

        var items = new InlineArray5<string>();
        items[0] = pool.GetWorkerName(workerIdx).PadRight(NAME_LENGTH);
        // Pool rows always show Highest, a fixed value here rather than one read from the pool.
        items[1] = ThreadPriorityString(System.Threading.ThreadPriority.Highest);
        items[2] = metric.IsSleeping ? "Sleeping" : "Running";
        // The 0.000 format gives three decimals, so 1.5 prints as "1.500ms frame".
        items[3] = $"{metric.LastWindowMillis:0.000}ms frame";
        items[4] = $"{metric.MaxWindowMillis:0.000}ms max frame";
        return TableString.Row.Create(items);
    }

    private static string ThreadStateString(Ellatix.Concurrency.Jobs.JobState state) => EnumCollections.ThreadWorkerStates.GetName(state);
    private static string ThreadPriorityString(System.Threading.ThreadPriority priority) => EnumCollections.ThreadPriorities.GetName(priority);
}
