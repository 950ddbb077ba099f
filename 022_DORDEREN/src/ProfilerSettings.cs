using System;

namespace DORDEREN;

// Settings shared by the CPU and GPU profiler windows. They all look at the same data and the plots
// behave identically, so the average window and the display settings live in one place and the two
// windows differ only in what they measure and how they sample it.
public sealed class ProfilerSettings
{
    /// <summary>
    /// Lower bound of the averaging window slider. Below it the plots show the raw per-frame values
    /// instead of an average.
    /// </summary>
    public const float MIN_AVERAGE_SECONDS = 0.001f;

    public bool Paused;
    public bool AutoCaptureSpikes;
    public float AverageSeconds;

    /// <summary>
    /// Averaging starts at MIN_AVERAGE_SECONDS, so the default AverageSeconds of zero shows the raw
    /// per-frame values.
    /// </summary>
    public bool IsAveraging => AverageSeconds >= MIN_AVERAGE_SECONDS;
    /// <summary>
    /// 1000 ms / 60, the length of one frame at 60 frames per second.
    /// </summary>
    public float BudgetMs = 16.666666f;
    /// <summary>
    /// Multiplier on the median frame. At 2, against an 8 ms median, a frame of 16 ms or more
    /// counts as a spike.
    /// </summary>
    public float SpikeThreshold = 2f;
    public float HistoryHeight = 220f;
    public ProfilerBreakdownView BreakdownView = ProfilerBreakdownView.FlameGraph;
}

/// <summary>
/// Holds a profiler window's selection and spike state and its plot buffers. The display settings
/// stay in the shared <see cref="ProfilerSettings"/> and are read through forwarding properties;
/// <see cref="ProfilerPlots"/> reads them through here too.
/// </summary>
public sealed class ProfilerViewState
{
    public ProfilerViewState(ProfilerSettings settings, ProfilerMetric metric = ProfilerMetric.Time)
    {
        Settings = settings;
        Metric = metric;
        // -1 means no frame is selected.
        SelectedFrameIndex = -1;
        Xs = Array.Empty<double>();
        Values = Array.Empty<double>();
        OverBudget = Array.Empty<double>();
        Sorted = Array.Empty<double>();
        Points = Array.Empty<double>();
        PointFrame = Array.Empty<int>();
        Stamps = Array.Empty<long>();
    }

    public readonly ProfilerSettings Settings;
    public readonly ProfilerMetric Metric;
    public int SelectedFrameIndex;
    public bool CapturedSpike;
    public double CapturedSpikeMs;

    internal double[] Xs;
    internal double[] Values;
    internal double[] OverBudget;
    internal double[] Sorted;
    internal double[] Points;
    internal int[] PointFrame;
    internal long[] Stamps;

    /// <summary>
    /// Writes go to the shared settings, so pausing here pauses every window that shares them.
    /// </summary>
    public bool Paused { get => Settings.Paused; set => Settings.Paused = value; }
    public float BudgetMs => Settings.BudgetMs;
    public float AverageSeconds => Settings.AverageSeconds;
    public bool IsAveraging => Settings.IsAveraging;
    public bool AutoCaptureSpikes => Settings.AutoCaptureSpikes;
    public float SpikeThreshold => Settings.SpikeThreshold;
    public float HistoryHeight => Settings.HistoryHeight;
    public ProfilerBreakdownView BreakdownView => Settings.BreakdownView;

    internal void EnsureCapacity(int frames)
    {
        // This only ever grows. Xs stands in for all seven buffers, which are always reallocated
        // together. Growing drops their contents, and the plots refill them on each draw.
        if (Xs.Length >= frames)
        {
            return;
        }

        Xs = new double[frames];
        Values = new double[frames];
        OverBudget = new double[frames];
        Sorted = new double[frames];
        Points = new double[frames];
        PointFrame = new int[frames];
        Stamps = new long[frames];
    }
}
