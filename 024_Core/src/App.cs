/*
 * Runs a frame loop until an exit code is requested. Run measures each frame's delta with a
 * stopwatch and passes it to the subclass's OnFrame. It refreshes the static frame statistics
 * whenever the elapsed whole second changes, and sleeps to approach FrameLimit. RequestExit ends
 * the loop after the current frame, and its code becomes Run's return value. Disposal goes only
 * through the explicit IDisposable implementation into OnDispose.
 */
using System.Diagnostics;
using Ellatix.Logging;

namespace Core;

public abstract class App : IDisposable
{
	protected readonly IReadOnlyList<string> ProgramArgs;
	private readonly Stopwatch _watch = new();

	private int? _exitCode;

	protected App(IReadOnlyList<string> inArgs)
	{
		this.ProgramArgs = inArgs;
	}
	
	public int Run()
	{
		_watch.Reset();
		_watch.Start();
		
		double lastTime = 0;
		
		int frameCount = 0;
		var lastPrint = -1;
		double timer = 0;
		// Seconds per frame at the cap, e.g. 0.005 for 200. It is computed once, so a later
		// FrameLimit change only switches the cap on or off.
		double limit = 1.0 / FrameLimit;
		while (!_exitCode.HasValue)
		{
			var currentTime = _watch.Elapsed.TotalSeconds;
			var deltaTime = currentTime - lastTime;
			lastTime = currentTime;
    
			frameCount++;
			timer += deltaTime;
			var printValue = (int)currentTime;
			// FrameTimeMs becomes the mean over the finished second, e.g. 1000 ms over 200 frames
			// gives 5.
			if (printValue != lastPrint)
			{
				lastPrint = printValue;
				FrameTimeMs = (float)(1000.0 * timer / frameCount);
				FramesPerSecond = frameCount;
				
				frameCount = 0;
				timer = 0;
			}
			OnFrame(deltaTime);

			if (FrameLimit > 0)
			{
				// This is compared against the time spent in this frame so far, and the sleep is
				// truncated, so the cap only approximates FrameLimit.
				var remainingTime = limit - (_watch.Elapsed.TotalSeconds - currentTime);
				if (remainingTime > 0)
				{
					Thread.Sleep((int)(remainingTime * 1000.0));
				}
			}
		}
		
		DefaultCategory.Log.Debug("Shutting down application");
		_watch.Stop();
		return _exitCode ?? -1;
	}

	void IDisposable.Dispose()
	{
		OnDispose();
	}

	protected abstract void OnFrame(double inDeltaTime);
	protected abstract void OnDispose();

	public void RequestExit()
	{
		RequestExit(0);
	}
	
	public void RequestExit(int inExitCode)
	{
		_exitCode = inExitCode;
	}

	public static int FrameLimit { get; set; } = 200;
	public static float FrameTimeMs { get; private set; }
	public static int FramesPerSecond { get; private set; }
}
