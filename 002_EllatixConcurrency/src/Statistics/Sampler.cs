using System.Numerics;

namespace Ellatix.Concurrency.Statistics;

/// <summary>
/// Tracks a stream of readings. The constraints require arithmetic plus MinValue and MaxValue, so
/// one class covers integer and floating-point types alike.
/// </summary>
public class Sampler<TNumber> where TNumber : INumber<TNumber>, IAdditionOperators<TNumber, TNumber, TNumber>, ISubtractionOperators<TNumber, TNumber, TNumber>, IMinMaxValue<TNumber>, INumberBase<TNumber> {
    /// <summary>
    /// Backs Average.
    /// </summary>
    private readonly MovingAverage<TNumber> _movingAverage;
    
    /// <summary>
    /// The moving average of the value
    /// </summary>
    public TNumber Average { get; private set; }
    
    /// <summary>
    /// The max value recorded
    /// </summary>
    public TNumber Max { get; private set; }
    
    /// <summary>
    /// The last value that was recorded
    /// </summary>
    public TNumber Last { get; private set; }
}
