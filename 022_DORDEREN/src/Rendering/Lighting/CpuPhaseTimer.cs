using System.Diagnostics;

namespace DORDEREN.Rendering.Lighting;

/*
 * CpuPhaseTimer measures CPU wall-clock time using Stopwatch.
 *
 * Elapsed time accumulates across multiple Start/Stop pairs within a single
 * frame. A Stop() without the partial flag (or a direct FinishFrame() call)
 * ends the frame: it stamps Last and advances the MovingAverage.
 *
 * Usage:
 *
 *   var timer = new CpuPhaseTimer();
 *   timer.Start();
 *   // ... work ...
 *   timer.Stop(inIsPartialFrame: true);   // mid-frame: accumulate only
 *   timer.Start();
 *   // ... more work ...
 *   timer.Stop();                         // final: compute Last + Average via FinishFrame
 */
public class CpuPhaseTimer
{
    public readonly MovingAverage Avg;
    long _startTimestamp;
    long _accumulated;

    public PhaseTime Times;

    public CpuPhaseTimer(int inAvgWindow = 60)
    {
        Avg = new MovingAverage(inAvgWindow);
    }

    public void Start() => _startTimestamp = Stopwatch.GetTimestamp();

    /// <param name="inIsPartialFrame">
    /// Pass true when stopping mid-frame. The elapsed time is still accumulated
    /// into _accumulated, but FinishFrame() is skipped so the accumulated value
    /// is held until the frame is finished.
    /// </param>
    public void Stop(bool inIsPartialFrame = false)
    {
        long elapsed = Stopwatch.GetTimestamp() - _startTimestamp;
        // Partial stops add to the same accumulator, so a frame's time is the sum of every
        // Start/Stop pair since the last FinishFrame.
        _accumulated += elapsed;

        if (inIsPartialFrame)
            return;

        FinishFrame();
    }

    /// <summary>
    /// Stamps Last (in microseconds) from the current accumulated value, advances
    /// the MovingAverage, updates Worst, and resets the accumulator for the next frame.
    /// </summary>
    public void FinishFrame()
    {
        // Ticks become microseconds, multiplying before dividing so short frames do not round down
        // to zero. For example, 25,000 ticks at a Frequency of 10,000,000 gives 2,500.
        Times.Last = _accumulated * 1_000_000L / Stopwatch.Frequency;
        // Cleared for the next frame. A FinishFrame with no Start/Stop since the last one records
        // a zero-length frame.
        _accumulated = 0;
        Times.Average = (long)Avg.Update(Times.Last);

        // Worst only grows until ResetWorst sets it back to zero.
        if (Times.Last > Times.Worst)
            Times.Worst = Times.Last;
    }

    public void ResetWorst() => Times.Worst = 0;
}
