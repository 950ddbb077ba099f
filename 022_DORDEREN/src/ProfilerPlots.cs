using System;
using System.Diagnostics;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.ImPlotApi;
using Ellatix.Numerics;
namespace DORDEREN;

// Shared ImPlot drawing for the CPU and GPU profiler windows. The two differ only in what they
// measure; the frame history, the histogram and the sample tooltip are the same picture.
public static partial class ProfilerPlots
{
    const float MIN_ROW_HEIGHT = 20f;
    const float AXIS_ALLOWANCE = 38f;

    /// <summary>
    /// Added to the upper axis limit so the plotted range never collapses to zero height.
    /// </summary>
    const double MIN_SPAN = 0.0001;

    /// <summary>
    /// Headroom put on the frame-time plot above the budget, so the line never reads as having
    /// blown past the limit merely by sitting on it.
    /// </summary>
    const double BUDGET_HEADROOM_MS = 2d;

    /// <summary>
    /// Below this many characters a flame bar gets no label at all, rather than a truncated one.
    /// </summary>
    const int MIN_FLAME_LABEL_CHARS = 3;

    /// <summary>
    /// Tightens ImPlot's paddings so the plots take little screen space. Pair with
    /// <see cref="PopCompactStyle"/>.
    /// </summary>
    public static void PushCompactStyle()
    {
        ImPlot.PushStyleVar(ImPlotStyleVar.PlotPadding, new float2(6, 4));
        ImPlot.PushStyleVar(ImPlotStyleVar.LabelPadding, new float2(3, 3));
        ImPlot.PushStyleVar(ImPlotStyleVar.LegendPadding, new float2(5, 5));
        ImPlot.PushStyleVar(ImPlotStyleVar.LegendInnerPadding, new float2(3, 2));
        ImPlot.PushStyleVar(ImPlotStyleVar.MousePosPadding, new float2(5, 5));
        // No horizontal fit margin, a little vertical one.
        ImPlot.PushStyleVar(ImPlotStyleVar.FitPadding, new float2(0f, 0.1f));
        ImPlot.PushStyleVar(ImPlotStyleVar.PlotMinSize, new float2(0, 0));
    }

    /// <summary>
    /// Seven, matching the seven pushes in PushCompactStyle.
    /// </summary>
    public static void PopCompactStyle() => ImPlot.PopStyleVar(7);

    /// <summary>
    /// True when the cursor is free to act on plot hovers, i.e. it is neither hidden nor disabled
    /// by the game.
    /// </summary>
    public static bool CursorIsUsable()
    {
        var mode = Program.GetCursorMode();
        return mode is not (GlfwCursorMode.Hidden or GlfwCursorMode.Disabled);
    }

    /// <summary>
    /// A thin horizontal drag strip that changes <paramref name="height"/>, clamped to
    /// [<paramref name="min"/>, <paramref name="max"/>].
    /// </summary>
    public static void Splitter(ImString id, ref float height, float min, float max)
    {
        ImGui.PushStyleColor(ImGuiCol.Button, new float4(1, 1, 1, 0.06f));
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new float4(1, 1, 1, 0.20f));
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, new float4(1, 1, 1, 0.32f));
        ImGui.Button(id, new float2(-1, 5));
        if (ImGui.IsItemActive())
        {
            // Dragging down adds the mouse's downward movement, so the strip grows.
            height = Math.Clamp(height + ImGui.GetIO().MouseDelta.Y, min, max);
        }

        if (ImGuiDorderenEx.IsItemHovered() || ImGui.IsItemActive())
        {
            ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeNS);
        }

        ImGui.PopStyleColor(3);
    }

    /// <summary>
    /// Draws the per-frame history as a shaded line, optionally averaged over a time window, with
    /// over-budget frames and the budget drawn on top. Returns the selected frame index.
    /// </summary>
    public static int DrawFrameHistory(IProfilerSource source, ProfilerViewState state)
    {
        ProfilerFrame[] frames = source.Frames;
        int frameCount = frames.Length;
        if (frameCount == 0)
        {
            return -1;
        }

        // Live, the selection is cleared every frame; paused, it is kept.
        if (!state.Paused)
        {
            state.SelectedFrameIndex = -1;
        }

        state.EnsureCapacity(frameCount);

        int current = source.CurrentFrameIndex;
        bool timeMetric = state.Metric == ProfilerMetric.Time;

        // Sample each frame's root, which is the headline time or the running allocation.
        for (int i = 0; i < frameCount; i++)
        {
            // This walks the ring oldest to newest, so slot frameCount - 1 is the current frame.
            // With 4 frames and current 1, the order is 2, 3, 0, 1.
            ProfilerFrame frame = frames[(current + 1 + i) % frameCount];
            double value = 0;
            if (frame.IsValid)
            {
                ReadOnlySpan<Sample> samples = frame.AsSpan();
                if (samples.Length > 0)
                {
                    // Allocation is plotted in KB.
                    value = timeMetric ? ProfilerWindowBase.TicksToMs(samples[0].Ticks) : samples[0].AllocatedBytes / 1024d;
                }
            }

            state.Xs[i] = i;
            state.Values[i] = value;
        }

        // The budget line means nothing for allocation, so it is withheld there.
        double budget = timeMetric ? state.BudgetMs : 0;

        // Capture runs before the points are built so the frame that triggered it is selected.
        if (state.AutoCaptureSpikes && !state.Paused)
        {
            CheckForSpike(source, state, frameCount);
        }

        int pointCount = BuildPoints(source, state, frameCount, current);

        double max = 0;
        for (int i = 0; i < pointCount; i++)
        {
            max = Math.Max(max, state.Points[i]);
        }

        bool anyOver = false;
        for (int i = 0; i < pointCount; i++)
        {
            // Points under budget become NaN, which ImPlot draws as missing data, so the
            // over-budget line only covers the runs above the budget.
            bool over = budget > 0 && state.Points[i] > budget;
            state.OverBudget[i] = over ? state.Points[i] : double.NaN;
            anyOver |= over;
        }

        PushCompactStyle();
        float historyH = state.HistoryHeight;
        if (!ImPlot.BeginPlot("##frameHistory", new float2(-1, historyH), ImPlotFlags.NoTitle | ImPlotFlags.NoMouseText))
        {
            // The style was pushed before BeginPlot and has to be popped even when the plot is not
            // drawn.
            PopCompactStyle();
            return state.SelectedFrameIndex;
        }

        ImPlot.SetupAxes(default, timeMetric ? "ms" : "KB", ImPlotAxisFlags.NoGridLines, ImPlotAxisFlags.None);

        // The floor stays at zero; the ceiling covers the data and, if set, the budget plus headroom.
        double yMax = budget > 0 ? budget + BUDGET_HEADROOM_MS : budget;
        // Limits are forced every frame, so the view cannot be panned or zoomed away from the
        // whole history.
        ImPlot.SetupAxisLimits(ImAxis.X1, 0, Math.Max(frameCount, 1), ImPlotCond.Always);
        ImPlot.SetupAxisLimits(ImAxis.Y1, 0, Math.Max(max, yMax) * 1.15 + MIN_SPAN, ImPlotCond.Always);
        ImPlot.SetupLegend(ImPlotLocation.NorthEast, ImPlotLegendFlags.Horizontal);
        ImPlot.SetupFinish();

        ReadOnlySpan<double> xs = state.Xs.AsSpan(0, pointCount);
        bool averaging = state.IsAveraging;
        var label = averaging ? "Average"u8 : "Frame"u8;

        // The fill goes in first so the outline and the budget line draw over it.
        ImPlot.SetNextFillStyle(new float4(0.31f, 0.62f, 0.91f, 1f), fillAlpha: 0.25f);
        ImPlot.PlotShaded(label, xs, state.Points.AsSpan(0, pointCount));

        ImPlot.SetNextLineStyle(new float4(0.31f, 0.62f, 0.91f, 1f), lineWeight: averaging ? 2f : 1.5f);
        ImPlot.PlotLine(label, xs, state.Points.AsSpan(0, pointCount));

        if (anyOver)
        {
            ImPlot.SetNextLineStyle(new float4(0.91f, 0.36f, 0.43f, 1f), lineWeight: 2.5f);
            ImPlot.PlotLine("Over budget"u8, xs, state.OverBudget.AsSpan(0, pointCount));
        }

        // Budget line.
        if (budget > 0)
        {
            Span<double> budgetX = [0, pointCount];
            Span<double> budgetY = [budget, budget];
            ImPlot.SetNextLineStyle(new float4(0.91f, 0.36f, 0.43f, 0.7f), lineWeight: 1f);
            ImPlot.PlotLine("Budget"u8, budgetX, budgetY);
        }

        // This runs before EndPlot, while the plot is still current.
        int selected = HandleSelectionAndHover(state, pointCount, timeMetric, averaging);
        ImPlot.EndPlot();
        PopCompactStyle();
        return selected;
    }

    /// <summary>
    /// Plots the distribution of the per-frame values, with the budget as a vertical line.
    /// </summary>
    public static void DrawHistogram(IProfilerSource source, ProfilerViewState state, float height)
    {
        ProfilerFrame[] frames = source.Frames;
        // This reuses the Values buffer filled by DrawFrameHistory. Frames are taken in ring
        // order, which a histogram does not care about.
        state.EnsureCapacity(frames.Length);
        bool timeMetric = state.Metric == ProfilerMetric.Time;

        int count = 0;
        foreach (ProfilerFrame frame in frames)
        {
            if (!frame.IsValid)
            {
                continue;
            }

            ReadOnlySpan<Sample> samples = frame.AsSpan();
            if (samples.Length == 0)
            {
                continue;
            }

            state.Values[count++] = timeMetric ? ProfilerWindowBase.TicksToMs(samples[0].Ticks) : samples[0].AllocatedBytes / 1024d;
        }

        if (count < 2)
        {
            ImGui.TextDisabled("No frame captured yet."u8);
            return;
        }

        PushCompactStyle();
        // The height never drops below 120 pixels.
        if (ImPlot.BeginPlot("##frameHistogram", new float2(-1, Math.Max(height, 120f)), ImPlotFlags.NoTitle | ImPlotFlags.NoMouseText))
        {
            ImPlot.SetupAxes(timeMetric ? "ms" : "KB", "frames", ImPlotAxisFlags.AutoFit, ImPlotAxisFlags.AutoFit);
            ImPlot.SetupLegend(ImPlotLocation.NorthEast, ImPlotLegendFlags.Horizontal);
            ImPlot.SetupFinish();

            ImPlot.SetNextFillStyle(new float4(0.31f, 0.62f, 0.91f, 1f), fillAlpha: 0.6f);
            ImPlot.PlotHistogram("Frames"u8, state.Values.AsSpan(0, count));

            if (timeMetric && state.BudgetMs > 0)
            {
                var x = (double)state.BudgetMs;
                var budgetX = new Span<double>(ref x);
                ImPlot.SetNextLineStyle(new float4(0.91f, 0.36f, 0.43f, 0.7f), lineWeight: 1f);
                ImPlot.PlotInfLines("Budget"u8, budgetX);
            }
            ImPlot.EndPlot();
        }
        PopCompactStyle();
    }

    /// <summary>
    /// Fills the display indices and plot points. Averaging is a window of roughly
    /// <see cref="ProfilerViewState.AverageSeconds"/> backwards in time rather than a frame count,
    /// so the plot reads seconds however fast the game runs.
    /// </summary>
    static int BuildPoints(IProfilerSource source, ProfilerViewState state, int frameCount, int current)
    {
        ProfilerFrame[] frames = source.Frames;
        var averaging = state.IsAveraging;
        // The window is measured in Stopwatch ticks and compared against WallTimestamp
        // differences, so the two must share units.
        long window = averaging ? (long)(state.AverageSeconds * Stopwatch.Frequency) : 0;

        double sum = 0;
        int start = 0;
        for (int i = 0; i < frameCount; i++)
        {
            int frameIdx = (current + 1 + i) % frameCount;
            state.Xs[i] = i;
            state.PointFrame[i] = frameIdx;
            // Invalid frames get a stamp of 0.
            state.Stamps[i] = frames[frameIdx].IsValid ? frames[frameIdx].WallTimestamp : 0;

            sum += state.Values[i];
            // Drop the oldest values until the window spans no more than window ticks. The start <
            // i check keeps the current frame, so the divisor is at least 1.
            while (start < i && state.Stamps[i] - state.Stamps[start] > window)
            {
                sum -= state.Values[start];
                start++;
            }

            // This is the running mean of the window. Values 10, 20 and 30 inside one window give
            // 20.
            state.Points[i] = sum / (i - start + 1);
        }

        return frameCount;
    }

    /// <summary>
    /// Pauses the history and selects the newest frame when it exceeds the median of the recorded
    /// frames by <see cref="ProfilerViewState.SpikeThreshold"/>.
    /// <para>
    /// Against the typical rather than the budget: a frame that was slow anyway is not a spike.
    /// </para>
    /// </summary>
    static void CheckForSpike(IProfilerSource source, ProfilerViewState state, int frameCount)
    {
        int validCount = 0;
        for (int i = 0; i < frameCount; i++)
        {
            // Zeros from invalid or empty frames are left out, so they do not drag the median
            // down.
            if (state.Values[i] > 0)
            {
                state.Sorted[validCount++] = state.Values[i];
            }
        }

        // At least 30 nonzero frames are needed before a median is trusted.
        if (validCount < 30)
        {
            return;
        }

        Span<double> sortedSpan = state.Sorted.AsSpan(0, validCount);
        sortedSpan.Sort();
        // For an even count this takes the upper middle value, index 15 of 30.
        double median = sortedSpan[validCount / 2];
        if (median <= 0)
        {
            // Relative thresholds are meaningless against a zero baseline.
            return;
        }

        // The last slot holds the current frame because of the oldest-to-newest order.
        double newest = state.Values[frameCount - 1];
        if (newest < median * state.SpikeThreshold)
        {
            return;
        }

        // This pauses both the view and the source, so the spike frame stays in the buffer.
        state.Paused = true;
        source.Paused = true;
        // Averaging is switched off in the shared settings so the spike shows at full height
        // instead of smoothed away.
        state.Settings.AverageSeconds = 0;
        state.CapturedSpike = true;
        state.CapturedSpikeMs = newest;
        // The selection is a ring index, and CurrentFrameIndex is the newest one.
        state.SelectedFrameIndex = source.CurrentFrameIndex;
    }

    /// <summary>
    /// Runs inside the history plot. Hovering a point shows its value; a click pauses and pins the
    /// frame behind it. The pinned frame is marked by a vertical line. Returns the selected ring
    /// index, or -1.
    /// </summary>
    static int HandleSelectionAndHover(ProfilerViewState state, int pointCount, bool timeMetric, bool averaging)
    {
        if (ImPlot.IsPlotHovered() && CursorIsUsable())
        {
            int point = (int)Math.Round(ImPlot.GetPlotMousePos().X);
            if (point >= 0 && point < pointCount)
            {
                Span<char> buf = stackalloc char[64];
                var b = new Core.SpanBuilder(buf);
                b.Append(state.Points[point], "F3".AsSpan());
                b.Append((timeMetric ? " ms" : " KB").AsSpan());
                if (averaging)
                    b.Append(" (mean)".AsSpan());
                ImGui.BeginTooltip();
                ImGui.Text(b);
                ImGui.EndTooltip();

                if (ImGui.IsMouseClicked(ImGuiMouseButton.Left))
                {
                    state.Paused = true;
                    state.SelectedFrameIndex = state.PointFrame[point];
                }
            }
        }

        if (state.Paused && state.SelectedFrameIndex >= 0)
        {
            for (int i = 0; i < pointCount; i++)
            {
                if (state.PointFrame[i] != state.SelectedFrameIndex)
                    continue;

                var x = (double)i;
                ImPlot.SetNextLineStyle(new float4(1f, 1f, 0f, 0.8f), lineWeight: 1f);
                ImPlot.PlotInfLines("Pinned"u8, new Span<double>(ref x));
                break;
            }
        }

        return state.SelectedFrameIndex;
    }

    /// <summary>
    /// One frame as a flame graph: a row per call depth, every zone a bar placed and sized by its
    /// time within the frame, in its tag colour, named when at least
    /// <see cref="MIN_FLAME_LABEL_CHARS"/> characters fit. A millisecond scale runs beneath, and
    /// hovering a bar shows its time and allocation.
    /// </summary>
    public static void DrawFlameGraph(ProfilerFrame frame, ProfilerViewState state, float height)
    {
        ReadOnlySpan<Sample> samples = frame.AsSpan();
        if (samples.Length == 0)
        {
            ImGui.TextDisabled("Empty frame."u8);
            return;
        }

        int[] depths = ComputeDepths(samples, out int maxDepth);
        int rows = maxDepth + 1;
        float rowHeight = Math.Max(MIN_ROW_HEIGHT, (height - AXIS_ALLOWANCE) / rows);
        float2 origin = ImGui.GetCursorScreenPos();
        float width = ImGui.GetContentRegionAvail().X;
        ImGui.InvisibleButton("##flameGraph"u8, new float2(width, rowHeight * rows + AXIS_ALLOWANCE));
        bool hovered = ImGui.IsItemHovered() && CursorIsUsable();
        float2 mouse = ImGui.GetMousePos();
        ImDrawListPtr draw = ImGui.GetWindowDrawList();

        // Bars are placed against the root, the frame's first sample.
        Sample root = samples[0];
        double span = Math.Max(root.Ticks, 1u);
        float charWidth = ImGui.CalcTextSize("M"u8).X;
        float textOffset = (rowHeight - ImGui.GetFontSize()) * 0.5f;
        Span<char> chars = stackalloc char[ProfilerTag.MAX_NAME_LENGTH];
        int hoveredIndex = -1;

        for (int i = 0; i < samples.Length; i++)
        {
            Sample sample = samples[i];
            float x0 = origin.X + (float)((sample.StartTicks - (double)root.StartTicks) / span * width);
            // A bar never shrinks below a pixel, so short zones stay visible.
            float x1 = x0 + Math.Max(1f, (float)(sample.Ticks / span * width));
            float y0 = origin.Y + depths[i] * rowHeight;
            float y1 = y0 + rowHeight - 1f;

            ProfilerTag tag = Profiler.GetTag(sample.IdIndex);
            byte4 color = tag.Color;
            if (hovered && mouse.X >= x0 && mouse.X < x1 && mouse.Y >= y0 && mouse.Y < y1)
            {
                hoveredIndex = i;
                color = Lighten(color);
            }

            draw.AddRectFilled(new float2(x0, y0), new float2(x1, y1), color);

            int fits = (int)((x1 - x0 - 4f) / charWidth);
            if (fits < MIN_FLAME_LABEL_CHARS)
                continue;

            int length = System.Text.Encoding.UTF8.GetChars(tag.RawBytes, chars);
            draw.AddText(new float2(x0 + 2f, y0 + textOffset), TextOn(color), chars[..Math.Min(length, fits)]);
        }

        // The scale: quarters of the frame's time along its bottom edge.
        float axisY = origin.Y + rows * rowHeight;
        double totalMs = ProfilerWindowBase.TicksToMs(root.Ticks);
        Span<char> tick = stackalloc char[32];
        for (int q = 0; q <= 4; q++)
        {
            float x = origin.X + width * q / 4f;
            draw.AddLine(new float2(x, axisY), new float2(x, axisY + 4f), Color.Gray.AsByte4);
            var text = new Core.SpanBuilder(tick);
            text.Append(totalMs * q / 4.0, "F2".AsSpan());
            text.Append(" ms".AsSpan());
            float textWidth = ImGui.CalcTextSize(text).X;
            draw.AddText(new float2(Math.Clamp(x - textWidth * 0.5f, origin.X, origin.X + width - textWidth), axisY + 6f), Color.Gray.AsByte4, text);
        }

        if (hoveredIndex >= 0)
            DrawSampleTooltip(samples[hoveredIndex], totalMs);
    }

    static void DrawSampleTooltip(in Sample sample, double totalMs)
    {
        ProfilerTag tag = Profiler.GetTag(sample.IdIndex);
        double ms = ProfilerWindowBase.TicksToMs(sample.Ticks);
        Span<char> buf = stackalloc char[256];

        ImGui.BeginTooltip();
        ImGui.TextColored(tag.ColorF4, tag.Id);

        var b = new Core.SpanBuilder(buf);
        b.Append(ms, "F3".AsSpan());
        b.Append(" ms  (".AsSpan());
        // A zero frame total shows 0% instead of dividing by zero.
        b.Append(totalMs > 0 ? ms / totalMs * 100 : 0, "F1".AsSpan());
        b.Append("% of frame)".AsSpan());
        ImGui.Text(b);

        b.Clear();
        ProfilerWindowBase.FormatAlloc((long)sample.AllocatedBytes, ref b);
        ImGui.Text(b);
        ImGui.EndTooltip();
    }

    /// <summary>
    /// Computes each sample's depth from its recorded parent index; a sample without an earlier
    /// parent is a root at depth zero.
    /// </summary>
    static int[] ComputeDepths(ReadOnlySpan<Sample> samples, out int maxDepth)
    {
        if (_depths.Length < samples.Length)
        {
            // The buffer is shared and static, at least 1024 long. The returned array is reused by
            // the next call and may be longer than samples.
            _depths = new int[Math.Max(samples.Length, 1024)];
        }

        maxDepth = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            ushort parent = samples[i].ParentIndex;
            // Requiring parent < i means the parent's depth is already computed. ushort.MaxValue,
            // or a later index, makes the sample a root.
            _depths[i] = parent != ushort.MaxValue && parent < i ? _depths[parent] + 1 : 0;
            maxDepth = Math.Max(maxDepth, _depths[i]);
        }
        return _depths;
    }

    // Brightens the colour channels, keeping alpha.
    static byte4 Lighten(byte4 color) => new(
        (byte)Math.Min(255, color.X + 40),
        (byte)Math.Min(255, color.Y + 40),
        (byte)Math.Min(255, color.Z + 40), color.W);

    static byte4 TextOn(byte4 background)
    {
        // sRGB-space luma; good enough to keep the label readable on every tag colour we ship.
        var luma = (0.299f * background.X + 0.587f * background.Y + 0.114f * background.Z) / 255f;
        // Yellow (255, 255, 0) gives a luma of 0.886 and black text. Mid grey 128 gives 0.502 and
        // white text.
        return luma > 0.6f ? Color.Black.AsByte4 : Color.White.AsByte4;
    }

    static int[] _depths = [];
}
