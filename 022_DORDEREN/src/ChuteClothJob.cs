using Ellatix.Concurrency.Jobs;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Job carrying one vehicle's chute-cloth step, so the step can run off the sim thread.
/// </summary>
public sealed class ChuteClothJob : IProfiledJob
{
    // ---------- Per-tick inputs ----------

    /// <summary>
    /// Shared cloth topology.
    /// </summary>
    public required ChuteClothTopology Topology;

    /// <summary>
    /// Per-instance cloth state.
    /// </summary>
    public required ChuteClothState State;

    /// <summary>
    /// Canopy clip input handed to the attractor and post-solve phases.
    /// </summary>
    public required float3[] ClipCanopy;

    /// <summary>
    /// If non-null, receives the line's local samples after the step so the main thread can
    /// feed them to the spline tube renderer.
    /// </summary>
    public required SplineRenderer.TRSComponents[] LineSamplesOut;

    /// <summary>
    /// Step time handed to the dynamic solver.
    /// </summary>
    public float SimDt;

    /// <inheritdoc />
    public JobRunnerProfiler RunnerProfiler { get; set; }

    // ---------- Job execution ----------

    /// <inheritdoc />
    public void Run()
    {
        // The null-conditional calls let the job run without a profiler attached.
        RunnerProfiler?.BeginJob(Profiler.Tag.ChuteCloth);

        // Refresh the environment snapshot for this state.
        ChuteEnvironmentSnapshot.BuildFromScratch(State);

        // Order: attractor phase → dynamic step → post-solve phase.
        ChuteClothSystem.RunAttractorPhase(Topology, State, ClipCanopy);
        // The attractor phase must run before StepDynamic and the post-solve phase after it; this
        // job always runs them in that order.
        ChuteBepuClothSolver.StepDynamic(Topology, State, SimDt);
        ChuteClothSystem.RunPostSolvePhase(Topology, State, ClipCanopy);

        // Line tube snapshot so the main thread's spline render has fresh samples to read.
        SplineRenderer.TRSComponents[] dst = LineSamplesOut;
        // A null buffer skips the line snapshot, for cases where no line is drawn.
        if (dst is not null)
        {
            // Writes into a buffer the main thread reads, so the caller must not read it while the
            // job is running.
            ChuteLineRender.BuildLocalSamples(Topology, State.Positions, dst);
        }

        RunnerProfiler?.EndJob();
    }
}
