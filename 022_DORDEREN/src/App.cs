using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Numerics;
using Ellatix.Vulkan;
using Ellatix.Numerics;
using Ellatix.Localization;
using CommunityToolkit.HighPerformance;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using Ellatix.Logging;

namespace DORDEREN;

/// <summary>
/// Base app that runs the frame loop and tracks frame timing.
/// </summary>
public abstract class App : IDisposable
{
	protected readonly IReadOnlyList<string> ProgramArgs;
	private readonly Stopwatch _watch = new();

	protected App(IReadOnlyList<string> inArgs)
	{
		ProgramArgs = inArgs;
	}

	public static int FrameTimeMs { get; private set; }
	public static int FramesPerSecond { get; private set; }
	private int? _exitCode = null;

	/// <summary>
	/// Run the application
	/// </summary>
	/// <returns>Exit code. 0 = success, non zero is error</returns>
	public int Run()
	{
		// Restarting at zero matches previous = 0, so the first dt counts from here.
		_watch.Reset();
		_watch.Start();
		
		// Reporting frame time
		var previous = 0.0;
		int trackedSecond = -1;
		int secondFrameCount = 0;
		double secondElapsed = 0.0;
			
		while (_exitCode == null)
		{
			var play = _watch.Elapsed.TotalSeconds;
			var dtPlay = play - previous;

			previous = play;

			// The longest step passed on: a 30 fps minimum gives 1/30 ≈ 0.033 s, so a
			// long stall never passes a bigger step to OnFrame.
			var maxFrameTime = 1f / GameSettings.Current.Simulation.MinTargetFrameRate;
			var smoothedDtPlay = double.Min(dtPlay, maxFrameTime);

			// Performance profiling
			// Assign the frame rate/frame time when a new second counter has elapsed
			secondFrameCount++;
			// Uses the raw dt, so reported timing still shows real stalls.
			secondElapsed += dtPlay;
			// Fires on each whole-second change and on the first frame. E.g. 60 frames over 1.0 s
			// give FrameTimeMs (int)(16.67 + 0.5) = 17 and FramesPerSecond 60.
			if ((int)play != trackedSecond)
			{
				trackedSecond = (int)play;
				// Assignments
				FrameTimeMs = (int)(1000 * secondElapsed / secondFrameCount + 0.5);
				FramesPerSecond = secondFrameCount;
				// Reset trackers
				secondFrameCount = 0;
				secondElapsed = 0;
			}
			OnFrame(play, smoothedDtPlay);
		}

		DefaultCategory.Log.Debug("Shutting down application");
		_watch.Stop();
		return _exitCode ?? -1;
	}

	/// <summary>
	/// Called once per frame.
	/// </summary>
	protected abstract void OnFrame(double currentPlayerTime, double dtPlayer);

	public virtual void Dispose()
	{
		// Intentionally left blank
	}

	public void RequestExit() => RequestExit(0);

	public void RequestExit(int exitCode)
	{
		_exitCode = exitCode;
	}

}
