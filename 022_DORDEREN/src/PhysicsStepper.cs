/*
 * Collects physics-stepping statistics and per-runner job timings for an ImGui profiling display.
 * The stepper reports into PhysicsStepDiagnostics through NoteWake, NoteStep and NoteTimestep.
 * DrawSection turns the accumulated counters into cached strings about once per real second and
 * then resets them, while the Last* values are drawn live on every call.
 * JobSchedulerProfiler.Prepare runs before each batch of scheduled jobs: it publishes each
 * runner's previous round, hands its JobRunnerProfiler to every queued IProfiledJob, and arms it
 * with that job count. Each runner's BeginJob and EndJob calls then open and close one CPU
 * profiler frame per round.
 */
using System.Diagnostics;
using Ellatix.Concurrency.Jobs;
using BepuPhysics;
using BepuPhysics.Trees;
using BepuUtilities;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public static class PhysicsStepDiagnostics
{
    /// <summary>
    /// Names the constraint that ended a substep; Count only sizes the Limits array.
    /// </summary>
    public enum Limit
    {
        SegmentEnd,
        FlightComputer,
        Situation,
        FreefallEvent,
        Contact,
        Count
    }

    /// <summary>
    /// Sub-reason recorded when a substep ends with Limit.Situation; Count sizes SituationLimits.
    /// </summary>
    public enum SituationLimit
    {
        None,
        FreeCap,
        LongStep,
        AngularArc,
        Buoyancy,
        Chute,
        Count
    }

    public static long Segments;
    public static long Substeps;
    public static long FlightComputerRuns;
    public static long Rk8Steps;
    public static long VerletSteps;
    public static double Rk8Seconds;
    public static double VerletSeconds;
    /// <summary>
    /// Starts at positive infinity so the first Math.Min takes the first sample; DrawSection shows
    /// 0 while no sample has arrived.
    /// </summary>
    public static double MinRequestedWake = double.PositiveInfinity;
    public static double MaxRequestedWake;
    public static double MinStep = double.PositiveInfinity;
    public static double MaxStep;
    public static readonly long[] Limits = new long[(int)Limit.Count];
    public static readonly long[] SituationLimits = new long[(int)SituationLimit.Count];
    public static long LoopTicks;
    public static long IntegrationTicks;

    /// <summary>
    /// These Last* values are never cleared by Reset, so the display keeps the most recent timestep
    /// decision between samples.
    /// </summary>
    public static SituationLimit LastSituationLimit;
    public static double LastMaxDtIn;
    public static double LastFreeDt;
    public static double LastAngularDt;
    public static double LastMinDt;
    public static double LastTimestep;
    public static double LastAngularSpeed;
    public static SituationLimit LastTimestepLimit;

    public static void NoteWake(double requested)
    {
        MinRequestedWake = Math.Min(MinRequestedWake, requested);
        MaxRequestedWake = Math.Max(MaxRequestedWake, requested);
    }

    /// <summary>
    /// When limit is Situation, the sub-reason counted is whatever LastSituationLimit holds at this
    /// moment, so the caller must set it before this call.
    /// </summary>
    public static void NoteStep(double dt, Limit limit)
    {
        Substeps++;
        MinStep = Math.Min(MinStep, dt);
        MaxStep = Math.Max(MaxStep, dt);
        Limits[(int)limit]++;
        if (limit == Limit.Situation) SituationLimits[(int)LastSituationLimit]++;
    }

    /// <summary>
    /// Copies LastSituationLimit into LastTimestepLimit, so it keeps the reason in force when this
    /// timestep was chosen.
    /// </summary>
    public static void NoteTimestep(double maxDtIn, double freeDt, double angularDt, double minDt, double timestep, double angularSpeed)
    {
        LastMaxDtIn = maxDtIn;
        LastFreeDt = freeDt;
        LastAngularDt = angularDt;
        LastMinDt = minDt;
        LastTimestep = timestep;
        LastAngularSpeed = angularSpeed;
        LastTimestepLimit = LastSituationLimit;
    }

    static readonly Stopwatch SampleClock = Stopwatch.StartNew();
    /// <summary>
    /// Eight formatted lines cached between refreshes so the per-second figures stay readable
    /// instead of changing every frame.
    /// </summary>
    static readonly string[] Shown = new string[8];

    static void Reset()
    {
        VerletSteps = Rk8Steps = FlightComputerRuns = Substeps = Segments = 0;
        LoopTicks = IntegrationTicks = 0;
        VerletSeconds = Rk8Seconds = 0;
        MinRequestedWake = MinStep = double.PositiveInfinity;
        MaxRequestedWake = MaxStep = 0;
        Array.Clear(Limits);
        Array.Clear(SituationLimits);
    }

    public static void DrawSection()
    {
        // The null check forces a first fill on the first call; afterwards the counters cover the
        // time since the previous refresh, roughly one second.
        if(SampleClock.Elapsed.TotalSeconds >= 1 || Shown[0] == null)
        {
            SampleClock.Restart();
            Shown[0] = FormattableString.Invariant($"{Segments} segments, {Substeps} substeps, {FlightComputerRuns} FC runs");
            Shown[1] = FormattableString.Invariant($"{Rk8Steps} ({Rk8Seconds:F0} s)");
            Shown[2] = FormattableString.Invariant($"{VerletSteps} ({VerletSeconds:F0} s)");
            Shown[3] = FormattableString.Invariant($"{(double.IsInfinity(MinStep) ? 0 : MinStep):G4} .. {MaxStep:G4} s");
            Shown[4] = FormattableString.Invariant($"{(double.IsInfinity(MinRequestedWake) ? 0 : MinRequestedWake):G4} .. {MaxRequestedWake:G4} s");
            Shown[5] = FormattableString.Invariant($"segment end {Limits[(int)Limit.SegmentEnd]}, FC {Limits[(int)Limit.FlightComputer]}, freefall event {Limits[(int)Limit.FreefallEvent]}, contact {Limits[(int)Limit.Contact]}");
            Shown[6] = FormattableString.Invariant($"{Limits[(int)Limit.Situation]} (free cap {SituationLimits[(int)SituationLimit.FreeCap]}, long step {SituationLimits[(int)SituationLimit.LongStep]}, spin arc {SituationLimits[(int)SituationLimit.AngularArc]}, buoyancy {SituationLimits[(int)SituationLimit.Buoyancy]}, chute {SituationLimits[(int)SituationLimit.Chute]})");
            // Stopwatch ticks become milliseconds as ticks * 1000 / Frequency; with a Frequency of
            // 10,000,000, 5,000,000 ticks show as 500.0 ms.
            Shown[7] = FormattableString.Invariant($"loop {LoopTicks * 1000.0 / Stopwatch.Frequency:F1} ms, integration {IntegrationTicks * 1000.0 / Stopwatch.Frequency:F1} ms");
            // The reset follows the formatting so the next window starts at zero without losing
            // the figures just shown.
            Reset();
        }

        ImGuiHelper.DrawTextWidget("Last Timestep"u8, FormattableString.Invariant($"{LastTimestep:G6} s ({LastTimestepLimit})"), 18);
        ImGuiHelper.DrawTextWidget("Max Dt In"u8, FormattableString.Invariant($"{LastMaxDtIn:G6} s"), 18);
        ImGuiHelper.DrawTextWidget("Free Cap"u8, FormattableString.Invariant($"{LastFreeDt:G6} s"), 18);
        // Converts rad/s to deg/s; an angular speed of π rad/s is shown as 180.
        ImGuiHelper.DrawTextWidget("Spin Arc Limit"u8, FormattableString.Invariant($"{LastAngularDt:G6} s at {LastAngularSpeed * 180.0 / Math.PI:G4} deg/s"), 18);
        ImGuiHelper.DrawTextWidget("Min Dt"u8, FormattableString.Invariant($"{LastMinDt:G4} s"), 18);
        ImGui.Separator();
        ImGui.Text("Per second of real time:"u8);
        ImGuiHelper.DrawTextWidget("Steps"u8, Shown[0], 18);
        ImGuiHelper.DrawTextWidget("RK8 Steps"u8, Shown[1], 18);
        ImGuiHelper.DrawTextWidget("Verlet Steps"u8, Shown[2], 18);
        ImGuiHelper.DrawTextWidget("Step Range"u8, Shown[3], 18);
        ImGuiHelper.DrawTextWidget("FC Wake Requests"u8, Shown[4], 18);
        ImGuiHelper.DrawTextWidget("Limited By"u8, Shown[5], 18);
        ImGuiHelper.DrawTextWidget("Limited By Situation"u8, Shown[6], 18);
        ImGuiHelper.DrawTextWidget("Time"u8, Shown[7], 18);
    }
}

/// <summary>
/// Wraps a CpuProfiler for one job runner, recording one frame per armed round of jobs.
/// </summary>
public sealed class JobRunnerProfiler : IProfilerSource
{
    public readonly CpuProfiler Cpu;
    public int LastJobCount;

    internal int QueuedJobs;
    internal int Remaining;
    internal bool Armed;
    internal bool Completed;
    internal long BeginTimestamp;

    public JobRunnerProfiler(string name)
    {
        // Only the inner CpuProfiler is activated here; the wrapper's own IsActive property starts
        // false, and Prepare skips this runner until it is set.
        Cpu = new CpuProfiler(System.Text.Encoding.UTF8.GetBytes(name)) { IsActive = true };
    }

    public string Name => Cpu.Name;
    public Ellatix.ImGuiApi.ImString ImDisplayName => Cpu.ImDisplayName;
    public ProfilerFrame[] Frames => Cpu.Frames;
    /// <summary>
    /// Both indices report the published frame, so readers see only rounds passed through Publish,
    /// and -1 before the first one.
    /// </summary>
    public int CurrentFrameIndex => _publishedFrameIndex;
    public int LastCompleteFrameIndex => _publishedFrameIndex;
    public bool IsActive { get; set; }
    public bool Paused { get; set; }

    int _publishedFrameIndex = -1;
    public double LastLatencyMs;

    /// <summary>
    /// Publish reports the round armed by the previous Prepare; the job count is kept only if that
    /// round reached its last EndJob.
    /// </summary>
    internal void Publish(long kickoffTimestamp)
    {
        _publishedFrameIndex = Cpu.CurrentFrameIndex;
        LastJobCount = Armed && Completed ? QueuedJobs : 0;
        // Latency is the time from the previous kickoff to the first job start, clamped at zero.
        if (Armed) LastLatencyMs = ProfilerWindowBase.TicksToMs(Math.Max(0, BeginTimestamp - kickoffTimestamp));
    }

    /// <summary>
    /// A count of zero leaves the profiler disarmed, so every job and zone call becomes a no-op.
    /// </summary>
    public void Arm(int count)
    {
        QueuedJobs = count;
        Remaining = count;
        Completed = false;
        Armed = count > 0;
    }

    public void Disarm() => Armed = false;

    public void BeginJob(ProfilerTag tag)
    {
        if (!Armed) return;
        // Remaining still equal to QueuedJobs means no job of this round has ended, so this stamps
        // BeginTimestamp and opens the CPU frame.
        if (Remaining == QueuedJobs)
        {
            BeginTimestamp = Stopwatch.GetTimestamp();
            Cpu.BeginFrame();
        }

        Cpu.Begin(tag);
    }

    public void EndJob()
    {
        if (!Armed) return;
        Cpu.End();
        // The job that takes Remaining to zero closes the frame; after Arm(3) that is the third
        // EndJob.
        if (--Remaining > 0) return;
        Cpu.EndFrame();
        Completed = true;
    }

    /// <summary>
    /// Nested zones inside a job, recorded only while armed.
    /// </summary>
    public void Begin(ProfilerTag tag) { if (Armed) Cpu.Begin(tag); }
    public void End() { if (Armed) Cpu.End(); }
}

public sealed class JobSchedulerProfiler
{
    public readonly JobScheduler Scheduler;
    public readonly JobRunnerProfiler[] Runners;
    public readonly string Name;
    long _kickoffTimestamp;

    public JobSchedulerProfiler(JobScheduler scheduler, string name)
    {
        Scheduler = scheduler;
        Name = name;
        // One JobRunnerProfiler per runner, named "<name>.Runner<i>".
        var n = scheduler.GetRunners().Length;
        Runners = new JobRunnerProfiler[n];
        for (var i = 0; i < n; ++i)
        {
            Runners[i] = new JobRunnerProfiler($"{name}.Runner{i}");
        }
    }

    public void Prepare()
    {
        var now = Stopwatch.GetTimestamp();
        var runners = Scheduler.GetRunners();
        for (var i = 0; i < runners.Length; ++i)
        {
            var p = Runners[i];
            // An inactive or paused runner is disarmed and skips Publish, so its shown frame does
            // not change.
            if (!p.IsActive || p.Paused)
            {
                p.Disarm();
                continue;
            }

            // Publishing must come before Arm, because Arm overwrites the job count and the
            // completion flag of the round being reported.
            p.Publish(_kickoffTimestamp);
            var profiled = 0;
            var queued = runners[i].GetQueuedJobs();
            for (var j = 0; j < queued.Length; ++j)
            {
                // Only jobs implementing IProfiledJob get the profiler and are counted, so
                // Remaining reaches zero after exactly those jobs.
                if (queued[j] is IProfiledJob job)
                {
                    job.RunnerProfiler = p;
                    profiled++;
                }
            }
            p.Arm(profiled);
        }
        // Stored after the loop so the next Prepare measures each runner's start latency from this
        // call.
        _kickoffTimestamp = now;
    }
}
