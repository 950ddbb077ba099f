using BepuUtilities.Memory;
using DORDEREN.Concurrency;

namespace DORDEREN;

/// <summary>Job that specifically executes on a bubble's thread, outside of simulation. No payload.</summary>
public interface IBubbleJobNoPayload<TPayload> : IBatchJobNoPayload<TPayload, PhysicsBubble>
    where TPayload : unmanaged, IBubbleJobNoPayload<TPayload>
{
    /// <summary>
    /// Static abstract: the payload type supplies the bubble entry point through the TPayload
    /// constraint, with no instance needed.
    /// </summary>
    static abstract void ExecuteOnBubble(PhysicsBubble bubble);

    static void IBatchJobNoPayload<TPayload, PhysicsBubble>.Execute(PhysicsBubble bubble) => TPayload.ExecuteOnBubble(bubble);
}

/// <summary>Job that specifically executes on a bubble's thread, outside of simulation.</summary>
public interface IBubbleJob<TPayload> : IBatchJob<TPayload, PhysicsBubble> where TPayload : unmanaged, IBubbleJob<TPayload>
{
    /// <summary>
    /// The payload is passed by ref, so changes made on the bubble thread write to the caller's
    /// storage, not to a copy.
    /// </summary>
    static abstract void ExecuteOnBubble(PhysicsBubble bubble, ref TPayload payload);

    static void IBatchJob<TPayload, PhysicsBubble>.Execute(PhysicsBubble bubble, ref TPayload payload) => TPayload.ExecuteOnBubble(bubble, ref payload);
}
