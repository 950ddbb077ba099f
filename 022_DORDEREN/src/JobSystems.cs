/*
 * Creates the game's job schedulers and dynamic worker pools, registers each with
 * JobSchedulerCommands so the "threads" command can list and reset them, and then sets scheduler
 * thread priorities. The static fields stay null until Initialize runs, and ResetMetrics
 * dereferences all six. The orbit solver count setting is split, roughly a quarter going to solver
 * threads and three quarters to pool workers.
 */
using System;
using System.Threading;
using Ellatix.Concurrency.Jobs;
using DORDEREN.Concurrency;

namespace DORDEREN;

public static class JobSystems
{
    public static JobScheduler OrbitSolvers;
    public static JobScheduler ConcurrentWorkers;
    public static JobScheduler PlumeTrailLodBuilder;

    public static JobScheduler VehicleSolver;
    public static DynamicWorkerPool VehicleWorkerPool;
    public static DynamicWorkerPool RenderWorkerPool;

    public static void Initialize()
    {
        // Math.Round rounds halves to even. A setting of 10 gives 2.5 → 2 solvers and 7.5 → 8 for
        // exeCount. A setting of 1 gives 0.25 → 0, which Max lifts to 1.
        var solverCount = (uint)Math.Max(Math.Round(GameSettings.GetOrbitSolverCount() * 0.25f), 1);
        var exeCount = (uint)Math.Max(Math.Round(GameSettings.GetOrbitSolverCount() * 0.75f), 1);
        OrbitSolvers = new JobScheduler(solverCount, debugName: "OrbitSolvers");
        ConcurrentWorkers = new JobScheduler(1, debugName: "ConcurrentWorkers");
        PlumeTrailLodBuilder = new JobScheduler(1, debugName: "PlumeTrailLodBuilder");
        VehicleSolver = new JobScheduler(1, debugName: "VehicleSolver");
        // Each pool gets one worker fewer than exeCount, so exeCount 1 yields a pool of 0 workers.
        // Only the vehicle pool sets a queue capacity.
        VehicleWorkerPool = new DynamicWorkerPool((int)exeCount - 1, name: "VehicleWorker", queueCapacity: 1024);
        RenderWorkerPool = new DynamicWorkerPool((int)exeCount - 1, name: "RenderWorker");

        JobSchedulerCommands.RegisterScheduler(OrbitSolvers);
        JobSchedulerCommands.RegisterScheduler(VehicleSolver);
        JobSchedulerCommands.RegisterScheduler(ConcurrentWorkers);
        JobSchedulerCommands.RegisterScheduler(PlumeTrailLodBuilder);
        JobSchedulerCommands.RegisterPool(VehicleWorkerPool);
        JobSchedulerCommands.RegisterPool(RenderWorkerPool);

        // Priorities are applied after registration and only to schedulers; the pools keep
        // whatever they set themselves.
        ConcurrentWorkers.SetPriority(ThreadPriority.BelowNormal);
        PlumeTrailLodBuilder.SetPriority(ThreadPriority.Normal);
        OrbitSolvers.SetPriority(ThreadPriority.Normal);
        VehicleSolver.SetPriority(ThreadPriority.Highest);
    }

    public static void ResetMetrics()
    {
        OrbitSolvers.ResetMetrics();
        VehicleSolver.ResetMetrics();
        ConcurrentWorkers.ResetMetrics();
        PlumeTrailLodBuilder.ResetMetrics();
        VehicleWorkerPool.ResetMetrics();
        RenderWorkerPool.ResetMetrics();
    }
}
