using System.Numerics;
using System.Runtime.CompilerServices;

namespace Ellatix.Concurrency.Statistics;

/// <summary>
/// Holds the fields of a fixed-window running mean; SampleCount reports how many samples the
/// current window holds.
/// </summary>
public class MovingAverage<TNumber> where TNumber :
    INumber<TNumber>,
    IDivisionOperators<TNumber, TNumber, TNumber>,
    IModulusOperators<TNumber, TNumber, TNumber>
{
    private readonly uint _maxWindowSampleCount;
    private uint _currentWindowSampleCount;
    private readonly TNumber[] _values;
    private uint _index;
    private TNumber _sum;

    public uint SampleCount => _currentWindowSampleCount;
}
