using System.Diagnostics;
using Ellatix.Numerics;
using static Ellatix.ImGuiApi.ImGui;
using static Ellatix.ImPlotApi.ImPlot;

namespace DORDEREN;

/// Stacked area: the top <see cref="MAX_BANDS"/> tags stack as bands, and whatever else each frame's
/// total holds is drawn as an "Other" band on top of them.
public sealed partial class ProfilerStackedArea
{
    const int MAX_BANDS = 10;
    const double MIN_SPAN = 1e-4;

    const int MAX_POINTS = 200;

    double[] _tagTotals = Array.Empty<double>(); // scratch, sized by the registry's *current* tag count
    int _bandCount;
    int _pointCount;

    // Band -> tag id.
    readonly int[] _bandTag = new int[MAX_BANDS];

    // Per-frame timestamps, totals and band values, used by the rolling mean below.
    readonly long[] _frameStamp = new long[MAX_POINTS];
    readonly double[] _frameTotal = new double[MAX_POINTS];
    readonly double[][] _frameBand = CreateBandArrays();
    readonly double[] _totals = new double[MAX_POINTS];
    readonly double[][] _bands = CreateBandArrays();
    readonly double[] _other = new double[MAX_POINTS];
    readonly double[] _xs = new double[MAX_POINTS];

    static double[][] CreateBandArrays()
    {
        var arrays = new double[MAX_BANDS][];

        for (var b = 0; b < MAX_BANDS; b++)
            arrays[b] = new double[MAX_POINTS];
        return arrays;
    }

    // Plot buffers for the stacked band edges, re-filled on every Draw.
    readonly double[] _lower = new double[MAX_POINTS];
    readonly double[] _upper = new double[MAX_POINTS];

    // Running per-band sums for the averaging window, updated as frames join and leave it.
    readonly double[] _bandSums = new double[MAX_BANDS];

    // Rank the bands across all frames first, then fill the per-frame buffers.
    public void Rebuild(IProfilerSource source, ProfilerViewState state)
    {
        _bandCount = 0;
        _pointCount = 0;

        var frames = source.Frames;
        var count = frames.Length;
        var tagCount = Profiler.TagCount;

        // The counts are already reset, so Draw shows the empty message instead of stale data.
        if (count == 0 || tagCount == 0)
            return;

        // The buffer grows to at least 256 entries and never shrinks. Only the first tagCount
        // entries are cleared and used.
        if (_tagTotals.Length < tagCount)
            _tagTotals = new double[Math.Max(tagCount, 256)];

        Array.Clear(_tagTotals, 0, tagCount);
        var isTime = state.Metric == ProfilerMetric.Time;
        var currentFrame = source.CurrentFrameIndex;

        RankBands(frames, count, currentFrame, tagCount, isTime);
        CollectFrames(frames, count, currentFrame, isTime);
        // Reads the _bandCount and _pointCount set by the two calls above, so it must run last.
        ApplyRollingMean(state);
    }

    /// Re-derives <see cref="_totals"/>/<see cref="_bands"/>/<see cref="_other"/> from the stored
    /// per-frame <see cref="_frameBand"/> rows over the active averaging window, dropping the oldest
    /// frames once they fall outside it.
    void ApplyRollingMean(ProfilerViewState state)
    {
        var windowTicks = state.IsAveraging
            ? (long)(state.AverageSeconds * Stopwatch.Frequency)
            : 0L; // no window: each frame on its own

        // Only the first _bandCount sums are in use.
        Array.Clear(_bandSums, 0, _bandCount);
        double totalSum = 0;
        var start = 0;

        for (var j = 0; j < _pointCount; j++)
        {
            totalSum += _frameTotal[j];

            for (var b = 0; b < _bandCount; b++)
                _bandSums[b] += _frameBand[b][j];

            // A frame leaves the window once it is more than windowTicks older than frame j. The
            // start < j guard always keeps frame j itself, so with a zero window each frame
            // averages alone unless it shares a timestamp with earlier frames.
            while (start < j && _frameStamp[j] - _frameStamp[start] > windowTicks)
            {
                totalSum -= _frameTotal[start];

                for (var b = 0; b < _bandCount; b++)
                    _bandSums[b] -= _frameBand[b][start];
                start++;
            }

            // Never zero, because start never passes j. For example, j = 9 and start = 6 average
            // four frames.
            int len = j - start + 1;
            _totals[j] = totalSum / len;
            double bandSum = 0;

            for (var b = 0; b < _bandCount; b++)
            {
                _bands[b][j] = _bandSums[b] / len;
                bandSum += _bands[b][j];
            }
            _other[j] = Math.Max(0, _totals[j] - bandSum);  // recursion can double-count a stacked tag
            // Points are right-aligned on the fixed 0..MAX_POINTS axis. With 150 points, x runs
            // from 50 to 199.
            _xs[j] = MAX_POINTS - _pointCount + j;          // right edge = now
        }
    }

    /// <summary>
    /// Sums each tag's top-level zones (the children of a frame's root) over every valid frame and
    /// keeps the <see cref="MAX_BANDS"/> largest non-zero totals as bands, largest first.
    /// </summary>
    void RankBands(ProfilerFrame[] frames, int count, int currentFrame, int tagCount, bool isTime)
    {
        for (var i = 0; i < count; i++)
        {
            if (!frames[i].IsValid)
                continue;

            var samples = frames[i].AsSpan();
            for (var s = 1; s < samples.Length; s++)
            {
                if (samples[s].ParentIndex == 0 && samples[s].IdIndex < tagCount)
                    _tagTotals[samples[s].IdIndex] += Value(samples[s], isTime);
            }
        }

        while (_bandCount < MAX_BANDS)
        {
            var best = -1;
            var bestTotal = 0.0;
            for (var t = 0; t < tagCount; t++)
            {
                if (_tagTotals[t] > bestTotal && BandRank(t) < 0)
                {
                    best = t;
                    bestTotal = _tagTotals[t];
                }
            }

            if (best < 0)
                break;
            _bandTag[_bandCount++] = best;
        }
    }

    /// <summary>
    /// Fills the per-frame rows, oldest first, from the newest <see cref="MAX_POINTS"/> finished
    /// frames: wall time, the root's total and each band's top-level zones. A frame whose root is
    /// still open (no time yet) is left out.
    /// </summary>
    void CollectFrames(ProfilerFrame[] frames, int count, int currentFrame, bool isTime)
    {
        Span<int> picked = stackalloc int[MAX_POINTS];
        var pickedCount = 0;
        for (var i = 0; i < count && pickedCount < MAX_POINTS; i++)
        {
            var index = ((currentFrame - i) % count + count) % count;
            if (frames[index].IsValid && frames[index].AsSpan() is { Length: > 0 } samples && samples[0].Ticks > 0)
                picked[pickedCount++] = index;
        }

        for (var j = 0; j < pickedCount; j++)
        {
            var frame = frames[picked[pickedCount - 1 - j]];
            var samples = frame.AsSpan();
            _frameStamp[j] = frame.WallTimestamp;
            _frameTotal[j] = Value(samples[0], isTime);
            for (var b = 0; b < _bandCount; b++)
                _frameBand[b][j] = 0;

            for (var s = 1; s < samples.Length; s++)
            {
                if (samples[s].ParentIndex != 0)
                    continue;
                var band = BandRank(samples[s].IdIndex);
                if (band >= 0)
                    _frameBand[band][j] += Value(samples[s], isTime);
            }
        }

        _pointCount = pickedCount;
    }

    /// <summary>
    /// Returns -1 for tags outside the top bands.
    /// </summary>
    int BandRank(int tagIndex)
    {
        for (var b = 0; b < _bandCount; b++)
            if (_bandTag[b] == tagIndex) return b;

        return -1;
    }

    /// <summary>
    /// Memory is shown in KB, so 2048 bytes gives 2.0.
    /// </summary>
    static double Value(in Sample sample, bool isTime) =>
        isTime
            ? ProfilerWindowBase.TicksToMs(sample.Ticks)
            : sample.AllocatedBytes / 1024.0;

    public void Draw(ProfilerViewState state, float height)
    {
        if (_pointCount == 0)
        {
            TextDisabled("No frames captured yet."u8);
            return;
        }

        var isTime = state.Metric == ProfilerMetric.Time;
        // A budget applies only to time. For memory it stays 0, so no budget line is drawn and the
        // axis ignores it.
        var budgetMs = isTime ? state.BudgetMs : 0;

        double vMax = 0;

        // The Y axis is sized off the larger of the highest total and the budget, with headroom.
        for (var i = 0; i < _pointCount; i++)
            vMax = Math.Max(vMax, _totals[i]);

        ProfilerPlots.PushCompactStyle();

        if (!BeginPlot("##stackedArea"u8, new float2(-1, Math.Max(height, 120)), ImPlotFlags.NoTitle | ImPlotFlags.NoMouseText))
        {
            // Balances the push above when the plot is not drawn.
            ProfilerPlots.PopCompactStyle();
            return;
        }
        SetupAxes(default, isTime ? "ms"u8 : "KB"u8, ImPlotAxisFlags.NoGridLines, ImPlotAxisFlags.None);
        SetupAxisLimits(ImAxis.X1, 0, MAX_POINTS, ImPlotCond.Always);
        // Adds 15% headroom over the larger of the total and the budget. MIN_SPAN keeps the limits
        // apart when everything is zero. For example, 16.6 ms gives 16.6 * 1.15 + 0.0001 ≈ 19.09.
        SetupAxisLimits(ImAxis.Y1, 0, Math.Max(vMax, budgetMs) * 1.15 + MIN_SPAN, ImPlotCond.Always);
        SetupLegend(ImPlotLocation.NorthEast, ImPlotLegendFlags.Outside);
        SetupFinish();

        var xs = _xs.AsSpan(0, _pointCount);
        var lower = _lower.AsSpan(0, _pointCount);
        var upper = _upper.AsSpan(0, _pointCount);
        // The buffers are reused between draws, so the first band must start from zero.
        lower.Clear();

        for (var b = 0; b < _bandCount; b++)
        {
            var values = _bands[b].AsSpan(0, _pointCount);

            for (var i = 0; i < _pointCount; i++)
                upper[i] = lower[i] + values[i];

            var tag = Profiler.GetTag(_bandTag[b]);
            float4 tagColor = tag.ColorF4;
            SetNextFillStyle(tagColor, 0.85f);
            PlotShaded(tag.Id, xs, lower, upper, ImPlotShadedFlags.None);
            upper.CopyTo(lower); // the next band stacks on top of this one
        }

        var other = _other.AsSpan(0, _pointCount);

        for (var i = 0; i < _pointCount; i++)
            upper[i] = lower[i] + other[i];

        float4 otherColor = new(0.38f, 0.40f, 0.44f, 1);
        SetNextFillStyle(otherColor, 0.85f);
        PlotShaded("Other"u8, xs, lower, upper, ImPlotShadedFlags.None);

        // Drawn over the bands so the total stays readable.
        float4 totalColor = new(1, 1, 1, 0.9f);
        SetNextLineStyle(totalColor, 1.5f);
        PlotLine("Total"u8, xs, _totals.AsSpan(0, _pointCount));

        if (budgetMs > 0)
        {
            // The budget line spans the whole X range.
            Span<double> xEdges = [0, MAX_POINTS];
            Span<double> yEdges = [budgetMs, budgetMs];
            float4 budgetColor = new(0.91f, 0.36f, 0.43f, 0.7f);
            SetNextLineStyle(budgetColor, 1.0f);
            PlotLine("Budget"u8, xEdges, yEdges);
        }

        DrawHoverTooltip(isTime);
        EndPlot();
        ProfilerPlots.PopCompactStyle();
    }

    // Called between BeginPlot and EndPlot, so the plot's hover state and mouse position are valid.
    void DrawHoverTooltip(bool isTime)
    {
        if (!IsPlotHovered() || !ProfilerPlots.CursorIsUsable())
            return;

        var mouse = GetPlotMousePos();
        // This inverts the _xs mapping. With 150 points, a mouse at x = 180.7 floors to 180, and
        // 180 - 50 gives index 130.
        var x = (int)Math.Floor(mouse.X) - (MAX_POINTS - _pointCount);

        if (x < 0 || x >= _pointCount)
            return;

        // One buffer serves every tooltip line, because each SpanBuilder writes from its start.
        Span<char> buffer = stackalloc char[128];
        BeginTooltip();

        {
            var line = new Core.SpanBuilder(buffer);
            line.Append("total ");
            line.Append(_totals[x], "F3");
            line.Append(isTime ? " ms" : " KB");
            Text(line);
        }
        Separator();

        for (var b = 0; b < _bandCount; b++)
        {
            var value = _bands[b][x];

            // Empty bands are left out of the tooltip.
            if (value <= 0)
                continue;

            var tag = Profiler.GetTag(_bandTag[b]);
            var line = new Core.SpanBuilder(buffer);
            line.Append(value, "F3");
            line.Append(isTime ? " ms  " : " KB  ");
            float4 tagColor = tag.ColorF4;
            TextColored(tagColor, line);
            SameLine();
            Text(tag.Id);
        }

        EndTooltip();
    }
}
