namespace DORDEREN;

/// <summary>
/// The mean and the largest of the last samples, over a window of a fixed number of samples.
/// </summary>
public class MovingAverage(int window)
{
    private readonly double[] _samples = new double[window];
    private int _count;
    private int _next;
    private double _sum;

    public double Max { get; private set; }

    /// <summary>Adds a sample, dropping the oldest once the window is full; returns the mean.</summary>
    public double Update(double sample)
    {
        if (_count == _samples.Length) _sum -= _samples[_next];
        else _count++;

        _samples[_next] = sample;
        _sum += sample;
        _next = (_next + 1) % _samples.Length;

        // The samples taken so far fill the window from its start.
        Max = double.MinValue;
        for (var i = 0; i < _count; i++) Max = double.Max(Max, _samples[i]);
        return _sum / _count;
    }

    public void Reset()
    {
        _count = 0;
        _next = 0;
        _sum = 0;
        Max = 0;
    }
}
