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

    public MovingAverage(uint maxWindowSampleCount)
    {
        ArgumentOutOfRangeException.ThrowIfZero(maxWindowSampleCount);
        _maxWindowSampleCount = maxWindowSampleCount;
        _values = new TNumber[maxWindowSampleCount];
        _sum = TNumber.Zero;
    }

    /// <summary>
    /// The mean of the samples in the window; zero before the first sample.
    /// </summary>
    public TNumber Average => _currentWindowSampleCount == 0
        ? TNumber.Zero
        : _sum / TNumber.CreateChecked(_currentWindowSampleCount);

    /// <summary>
    /// Adds a sample, dropping the oldest once the window is full, and returns the new mean.
    /// </summary>
    public TNumber Update(TNumber value)
    {
        if (_currentWindowSampleCount == _maxWindowSampleCount)
            _sum -= _values[_index];
        else
            _currentWindowSampleCount++;

        _values[_index] = value;
        _sum += value;
        _index = (_index + 1) % _maxWindowSampleCount;
        return Average;
    }

    public void Reset()
    {
        Array.Clear(_values);
        _currentWindowSampleCount = 0;
        _index = 0;
        _sum = TNumber.Zero;
    }
}
