/*
 * Tracks the last, the largest and a moving-average value of a stream of samples. The average
 * comes from a MovingAverage over the most recent windowSampleCount samples, which is 60 by
 * default.
 */
using System.Numerics;
using Ellatix.Concurrency.Statistics;

namespace Ellatix.Concurrency.Jobs;

public class Sampler<TNumber> where TNumber :
    INumber<TNumber>,
    IAdditionOperators<TNumber, TNumber, TNumber>,
    ISubtractionOperators<TNumber, TNumber, TNumber>,
    IMinMaxValue<TNumber>,
    INumberBase<TNumber>
{
    private readonly MovingAverage<TNumber> _movingAverage;
    public TNumber Average { get; private set; }
    public TNumber Max { get; private set; }
    public TNumber Last { get; private set; }

    public Sampler(uint windowSampleCount = 60)
    {
        _movingAverage = new MovingAverage<TNumber>(windowSampleCount);
        Reset();
    }

    public void Add(TNumber value)
    {
        Last = value;
        // Max covers every sample since the last Reset, not only the samples in the window.
        Max = TNumber.Max(Max, value);
        Average = _movingAverage.Update(value);
    }

    /// <summary>
    /// Max restarts from MinValue, so the first sample after a reset becomes the maximum.
    /// </summary>
    public void Reset()
    {
        _movingAverage.Reset();
        Average = TNumber.Zero;
        Max = TNumber.MinValue;
        Last = TNumber.Zero;
    }
}
