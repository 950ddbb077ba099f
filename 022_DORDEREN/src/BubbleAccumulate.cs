using DORDEREN.Concurrency;

namespace DORDEREN;

/// <summary>
/// Begins a bubble's step frame.
/// </summary>
public struct BubbleBeginStepJob : IBubbleJobNoPayload<BubbleBeginStepJob>
{
    /// <inheritdoc/>
    public static void ExecuteOnBubble(PhysicsBubble bubble) => bubble.BeginStepFrame();
}

/// <summary>
/// Advances a bubble's users up to <see cref="TargetTime"/>.
/// </summary>
public struct BubbleStepSegmentJob : IBubbleJob<BubbleStepSegmentJob>
{
    /// <summary>Time the bubble is being advanced to.</summary>
    public readonly UniverseTime TargetTime;

    /// <summary>Ctor.</summary>
    public BubbleStepSegmentJob(UniverseTime targetTime)
    {
        // The segment job carries only its target time; several segment jobs can advance one step
        // frame in stages between the begin and end jobs.
        TargetTime = targetTime;
    }

    /// <inheritdoc/>
    public static void ExecuteOnBubble(PhysicsBubble bubble, ref BubbleStepSegmentJob job)
        => bubble.StepFrameTo(job.TargetTime);
}

/// <summary>
/// Ends a bubble's step frame.
/// </summary>
public struct BubbleEndStepJob : IBubbleJobNoPayload<BubbleEndStepJob>
{
    /// <inheritdoc/>
    public static void ExecuteOnBubble(PhysicsBubble bubble) => bubble.EndStepFrame();
}

/// <summary>
/// Runs deferred per-bubble work and rebuilds the bubble's clusters.
/// </summary>
public struct BubblePostWorkJob : IBubbleJobNoPayload<BubblePostWorkJob>
{
    /// <inheritdoc/>
    public static void ExecuteOnBubble(PhysicsBubble bubble) => bubble.RunPostWorkAndCluster();
}
