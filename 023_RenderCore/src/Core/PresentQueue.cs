using Ellatix.Logging;

namespace Core;

/// <summary>
/// Newest-wins queue of tagged presents. These are created on the Simulation's MT world thread
/// and consumed entirely by the renderer, on the renderer's thread.
/// </summary>
public struct PresentQueue
{
	// Staging slot: holds the newest snapshot until the consumer drains it. Overwriting while unconsumed
	// discards the
	// stale snapshot. At most one snapshot sits here and none yet consumed. This bounds the MT<->renderer
	// inter-frame gap to
	// at most 2 frames and ensures a corresponding snapshot to any rendered frame exists while keeping
	// CPU work on the Simulation's world thread minimal.
	public TaggedPresent Pending;

	// Deferred Snapshot 
	public TaggedPresent Previous;

	public void Push(nint id, long inputTicks)
	{
		// The previous Pending moves to Previous, so a consumer that took nothing lets the oldest
		// snapshot be overwritten.
		Previous = Pending;
		Pending = new() { Id = id, InputTicks = inputTicks };
	}

	public bool TryTake(FrameQueueLimit limit, out TaggedPresent target)
	{
		target = default;

		if (limit is FrameQueueLimit.Unlimited)
			return false;

		// Only Previous is handed out, never Pending, so consumption trails the newest push by
		// one; Id 0 means empty.
		target = Previous;

		Previous = default;
		return target.Id != 0;
	}

	public void Reset()
	{
		Pending = default;
		Previous = default;
	}
}
