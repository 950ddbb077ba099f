using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.ImPlotApi;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN
{
    // Per-zone summary over the recent frames.
    //
    // P95 is taken only over the frames in which the zone actually ran. A frame in which a zone never
    // entered holds exactly 0.0 ms, and counting those frames would drag the percentile down to zero for
    // any zone that is skipped in more than 5% of frames.
    public sealed class ProfilerZoneStats
    {
        private const int HEATMAP_ROWS = 12;

        private struct Entry
        {
            public int TagIndex;
            public double TotalMs, MinMs, MaxMs;
            public long TotalBytes;
            public int Frames, Calls;
        }

        private Entry[] _entries = Array.Empty<Entry>();
        private int[] _order = Array.Empty<int>();
        private int _count;

        // [tagIndex][frame], milliseconds per frame. Frames a zone was absent from hold 0.
        private double[][] _perFrame = Array.Empty<double[]>();
        private int _frameCapacity, _lastFrameCount;
        private readonly List<double> _percentileScratch = new();

        // Mean over the frames the zone was measured in, not over the whole frame range.
        private static double Mean(in Entry entry) => entry.Frames > 0 ? entry.TotalMs / entry.Frames : 0.0;

        // Nearest rank over the frames the zone actually ran in only. Computed on demand rather than cached.
        private double Percentile95(int tagIndex)
        {
            _percentileScratch.Clear();

            double[] series = _perFrame[tagIndex];

            for (int f = 0; f < _lastFrameCount; f++)
            {
                // A zone whose frame time was measured at exactly 0.0 ms is also left out, since
                // it cannot be told apart from an absent frame.
                if (series[f] > 0.0)
                    _percentileScratch.Add(series[f]);
            }

            if (_percentileScratch.Count == 0)
                return 0.0;

            _percentileScratch.Sort();

            // Nearest rank: with 20 samples this is ceil(19) - 1 = 18, the 19th smallest; with one
            // sample it is ceil(0.95) - 1 = 0.
            int rank = (int)Math.Ceiling(_percentileScratch.Count * 0.95) - 1;
            return _percentileScratch[Math.Clamp(rank, 0, _percentileScratch.Count - 1)];
        }

        // The per-frame series drawn as a line one text line high, scaled to the zone's peak.
        private void DrawSparkline(int tagIndex, int rowId)
        {
            // A line needs at least two points, and with one frame the X range 0..0 would have no
            // width.
            if (_lastFrameCount < 2)
                return;

            ReadOnlySpan<double> frames = _perFrame[tagIndex].AsSpan(0, _lastFrameCount);
            double peak = 0.0;

            foreach (double ms in frames)
                peak = Math.Max(peak, ms);

            // When the zone never ran, nothing is drawn, and the Y range would otherwise be 0..0.
            if (peak <= 0.0)
                return;

            // Every row's plot is named "##spark", so the row ID keeps the ImGui IDs from
            // colliding; it must be popped after the style var.
            ImGui.PushID(rowId);

            float2 padding = float2.Zero;
            ImPlot.PushStyleVar(ImPlotStyleVar.PlotPadding, ref padding);

            float2? plotSize = new float2(-1.0f, ImGui.GetTextLineHeight());

            if (ImPlot.BeginPlot("##spark", ref plotSize, ImPlotFlags.CanvasOnly | ImPlotFlags.NoInputs))
            {
                ImPlot.SetupAxes(
                    default,
                    default,
                    ImPlotAxisFlags.NoDecorations,
                    ImPlotAxisFlags.NoDecorations);

                ImPlot.SetupAxisLimits(ImAxis.X1, 0.0, _lastFrameCount - 1, ImPlotCond.Always);
                // Ten percent headroom keeps the peak off the top edge: a 2.0 ms peak gives a 2.2
                // ms axis.
                ImPlot.SetupAxisLimits(ImAxis.Y1, 0.0, peak * 1.1, ImPlotCond.Always);
                ImPlot.SetupFinish();

                float4? color = Profiler.GetTag(tagIndex).ColorF4;

                ImPlot.SetNextLineStyle(ref color, 1.0f);
                ImPlot.PlotLine("##v", frames);

                ImPlot.EndPlot();
            }

            ImPlot.PopStyleVar();

            ImGui.PopID();
        }

        // Cell (r, c) is stored at r * cols + c; DrawHeatmapTooltip maps the cursor back through the
        // vertical flip to find it.
        private double[] _heatValues = Array.Empty<double>();
        /// <summary>
        /// One tag per heatmap row, indexed by the same r as the values.
        /// </summary>
        private readonly int[] _heatTags = new int[12];

        private void DrawHeatmapTooltip(int rows, int cols)
        {
            if (!ImPlot.IsPlotHovered() || !ProfilerPlots.CursorIsUsable())
                return;

            double2 p = ImPlot.GetPlotMousePos();

            int c = (int)Math.Clamp(Math.Floor(p.X), 0.0, cols - 1);
            // Plot Y grows upward but row 0 is drawn at the top. With 12 rows, p.Y = 11.5 gives
            // floor(0.5) = 0.
            int r = (int)Math.Clamp(Math.Floor(rows - p.Y), 0.0, rows - 1);

            Span<char> buf = stackalloc char[128];
            var sb = new Core.SpanBuilder(buf);

            sb.Append(_heatValues[(r * cols) + c], "F3");
            sb.Append(" ms");

            ImGui.BeginTooltip();
            ImGui.Text(Profiler.GetTag(_heatTags[r]).Id);
            ImGui.Text(sb);
            ImGui.EndTooltip();
        }

        // Buffers grow only; otherwise the per-frame rows in use are cleared and reused.
        private void EnsureCapacity(int tagCount, int frameCount)
        {
            if (_entries.Length < tagCount)
            {
                // At least 256 slots, so adding a few more tags does not reallocate each time.
                // _order always stays the same length as _entries.
                Array.Resize(ref _entries, Math.Max(tagCount, 256));
                Array.Resize(ref _order, _entries.Length);
            }

            // Reallocating drops all old series; fresh arrays are already zero, so only the reuse
            // branch has to clear.
            if (_perFrame.Length < _entries.Length || _frameCapacity < frameCount)
            {
                // Frame capacity never shrinks.
                _frameCapacity = Math.Max(frameCount, _frameCapacity);

                var grown = new double[_entries.Length][];

                for (int i = 0; i < grown.Length; i++)
                    grown[i] = new double[_frameCapacity];

                _perFrame = grown;
            }
            else
            {
                // Only the rows for current tags are cleared, but across the full capacity, so
                // stale frames beyond _lastFrameCount stay zero.
                for (int t = 0; t < tagCount; t++)
                    Array.Clear(_perFrame[t], 0, _frameCapacity);
            }
        }

        /// <summary>
        /// Aggregates every zone over the retained frames, oldest first. With a window, frames are
        /// taken in consecutive groups spanning that much wall time and a zone's value in a group
        /// is its mean over the group's frames; with 0 every frame stands alone. Frames still being
        /// recorded (a root without time) are left out.
        /// </summary>
        public void Rebuild(IProfilerSource source, float averageSeconds)
        {
            var frames = source.Frames;
            var tagCount = Profiler.TagCount;
            EnsureCapacity(tagCount, frames.Length);
            for (int t = 0; t < tagCount; t++)
                _entries[t] = new Entry { TagIndex = t, MinMs = double.MaxValue };

            long window = (long)(averageSeconds * System.Diagnostics.Stopwatch.Frequency);
            int column = -1;
            int framesInColumn = 0;
            long columnStart = 0;
            int current = source.CurrentFrameIndex;
            for (int i = 0; i < frames.Length; i++)
            {
                var frame = frames[(current + 1 + i) % frames.Length];
                if (!frame.IsValid)
                    continue;
                var samples = frame.AsSpan();
                if (samples.Length == 0 || samples[0].Ticks == 0)
                    continue;

                if (column < 0 || frame.WallTimestamp - columnStart > window)
                {
                    if (column >= 0)
                        FinishColumn(column, framesInColumn, tagCount);
                    column++;
                    columnStart = frame.WallTimestamp;
                    framesInColumn = 0;
                }

                framesInColumn++;
                foreach (var sample in samples)
                {
                    if (sample.IdIndex >= tagCount)
                        continue;
                    _perFrame[sample.IdIndex][column] += ProfilerWindowBase.TicksToMs(sample.Ticks);
                    _entries[sample.IdIndex].TotalBytes += (long)sample.AllocatedBytes;
                    _entries[sample.IdIndex].Calls++;
                }
            }

            if (column >= 0)
                FinishColumn(column, framesInColumn, tagCount);
            _lastFrameCount = column + 1;

            // The zones that ran, by total time, largest first.
            _count = 0;
            for (int t = 0; t < tagCount; t++)
            {
                if (_entries[t].Frames > 0)
                    _order[_count++] = t;
            }
            Array.Sort(_order, 0, _count, Comparer<int>.Create((a, b) => _entries[b].TotalMs.CompareTo(_entries[a].TotalMs)));
        }

        /// <summary>Turns a group's sums into means and folds them into the zones' aggregates.</summary>
        private void FinishColumn(int column, int frameCount, int tagCount)
        {
            for (int t = 0; t < tagCount; t++)
            {
                var ms = _perFrame[t][column];
                if (ms <= 0.0)
                    continue;

                ms /= frameCount;
                _perFrame[t][column] = ms;
                ref var entry = ref _entries[t];
                entry.TotalMs += ms;
                entry.Frames++;
                entry.MinMs = Math.Min(entry.MinMs, ms);
                entry.MaxMs = Math.Max(entry.MaxMs, ms);
            }
        }

        /// <summary>
        /// One row per zone, largest total first: mean, minimum, maximum (red past the budget) and
        /// 95th percentile in milliseconds, calls and bytes allocated over the retained frames, and
        /// the zone's trend.
        /// </summary>
        public void Draw(ProfilerViewState state, float height)
        {
            if (_count == 0)
            {
                ImGui.TextDisabled("No frames captured yet."u8);
                return;
            }

            if (!ImGui.BeginTable("##zoneStats"u8, 8, ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersV | ImGuiTableFlags.ScrollY, new float2(0f, height)))
                return;

            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableSetupColumn("Zone"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Mean ms"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Min ms"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Max ms"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("P95 ms"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Calls"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Allocated"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Trend"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableHeadersRow();

            Span<char> buffer = stackalloc char[64];
            for (int row = 0; row < _count; row++)
            {
                int tagIndex = _order[row];
                ref readonly var entry = ref _entries[tagIndex];
                var tag = Profiler.GetTag(tagIndex);

                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                ImGui.TextColored(tag.ColorF4, tag.Id);
                DrawMsCell(buffer, Mean(in entry), false);
                DrawMsCell(buffer, entry.MinMs, false);
                DrawMsCell(buffer, entry.MaxMs, entry.MaxMs > state.BudgetMs);
                DrawMsCell(buffer, Percentile95(tagIndex), false);

                ImGui.TableNextColumn();
                var calls = new Core.SpanBuilder(buffer);
                calls.Append(entry.Calls);
                ImGui.Text(calls);

                ImGui.TableNextColumn();
                var bytes = new Core.SpanBuilder(buffer);
                ProfilerWindowBase.FormatAlloc(entry.TotalBytes, ref bytes);
                ImGui.Text(bytes);

                ImGui.TableNextColumn();
                DrawSparkline(tagIndex, row);
            }

            ImGui.EndTable();
        }

        /// <summary>
        /// The <see cref="HEATMAP_ROWS"/> largest zones, one row each, against the retained frames
        /// (or groups), coloured by time.
        /// </summary>
        public void DrawHeatmap(float height)
        {
            if (_count == 0 || _lastFrameCount == 0)
            {
                ImGui.TextDisabled("No frames captured yet."u8);
                return;
            }

            int rows = Math.Min(HEATMAP_ROWS, _count);
            int cols = _lastFrameCount;
            if (_heatValues.Length < rows * cols)
                _heatValues = new double[rows * cols];

            for (int r = 0; r < rows; r++)
            {
                _heatTags[r] = _order[r];
                for (int c = 0; c < cols; c++)
                    _heatValues[(r * cols) + c] = _perFrame[_order[r]][c];
            }

            ProfilerPlots.PushCompactStyle();
            if (ImPlot.BeginPlot("##zoneHeatmap", new float2(-1, Math.Max(height, 120f)), ImPlotFlags.NoTitle | ImPlotFlags.NoMouseText))
            {
                ImPlot.SetupAxes(default, default, ImPlotAxisFlags.NoDecorations, ImPlotAxisFlags.NoDecorations);
                ImPlot.SetupAxisLimits(ImAxis.X1, 0, cols, ImPlotCond.Always);
                ImPlot.SetupAxisLimits(ImAxis.Y1, 0, rows, ImPlotCond.Always);
                ImPlot.SetupFinish();
                // Row 0 lies along the top; the bounds give each cell one unit.
                ImPlot.PlotHeatmap("##zones", _heatValues.AsSpan(0, rows * cols), rows, cols, 0, 0, "", new double2(0, 0), new double2(cols, rows));
                DrawHeatmapTooltip(rows, cols);
                ImPlot.EndPlot();
            }
            ProfilerPlots.PopCompactStyle();
        }

        internal static void DrawMsCell(Span<char> buffer, double ms, bool warn)
        {
            ImGui.TableNextColumn();

            var sb = new Core.SpanBuilder(buffer);
            sb.Append(ms, "F3");

            if (warn)
                ImGui.TextColored(Color.Red.AsFloat4, sb);
            else
                ImGui.Text(sb);
        }
    }
}
