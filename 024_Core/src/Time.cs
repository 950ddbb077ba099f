namespace Core;

public static class Time
{
	/// <summary>
	/// The frame rate at which the application runs.<br/>
	/// Set to 0 to run as fast as possible.
	/// </summary>
	public static int FrameLimit = 200;

	/// <summary>
	/// The fixed delta time for physics updates, in seconds.<br/>
	/// Set to 0 to use the frame delta time instead.
	/// </summary>
	public static float FixedDeltaTime = 0f;

	public static float TimeScale = 1f;

	public static bool AggressiveFixedUpdate = false;

	/// <summary>
	/// Both actions must be assigned before the first Update. They receive the delta and the
	/// elapsed time.
	/// </summary>
	public static Action<float, float> FixedUpdateAction = null!;
	public static Action<float, float> UpdateAction = null!;

	private static float _accumulatedDeltaTime = 0f;
	private static float _elapsed = 0f;
	
	public static void Update(float deltaTime)
	{
		var scaledDeltaTime = deltaTime * TimeScale;
		if (FixedDeltaTime == 0)
		{
			_elapsed += scaledDeltaTime;
			FixedUpdateAction.Invoke(scaledDeltaTime, _elapsed);
			UpdateAction.Invoke(scaledDeltaTime, _elapsed);
		}
		else if (AggressiveFixedUpdate)
		{
			// Advances by a single fixed step per frame, whatever the real delta was.
			_elapsed += FixedDeltaTime * TimeScale;
			FixedUpdateAction.Invoke(FixedDeltaTime * TimeScale, _elapsed);
			UpdateAction.Invoke(FixedDeltaTime * TimeScale, _elapsed);
		}
		else
		{
			// Accumulates unscaled time, so TimeScale changes the step size but not how many steps
			// run, e.g. 0.05 s with a fixed delta of 0.02 runs 2 steps and carries 0.01.
			_accumulatedDeltaTime += deltaTime;
			var step = 0;
			while (_accumulatedDeltaTime >= FixedDeltaTime)
			{
				_accumulatedDeltaTime -= FixedDeltaTime;
				// Each step's time is offset from _elapsed by the unscaled step multiples.
				FixedUpdateAction.Invoke(FixedDeltaTime * TimeScale, _elapsed + FixedDeltaTime * step);
				step++;
			}

			_elapsed += scaledDeltaTime;
			UpdateAction.Invoke(scaledDeltaTime, _elapsed);
		}

		if (FrameLimit > 0)
		{
			// This pacing happens on top of App.Run's own frame limiting when both are used.
			var remainingTime = 1.0f / FrameLimit - deltaTime;
			if (remainingTime > 0)
			{
				Thread.Sleep((int)(remainingTime * 1000.0f));
			}
		}
	}
}
