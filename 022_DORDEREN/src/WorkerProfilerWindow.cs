/*
 * Plots the frame times of several CPU profilers' ring buffers side by side and opens the frame
 * tree of a frame picked from them. On each draw, every ring is read oldest first into a
 * per-worker series. Per-position mean and maximum across workers are built from those series for
 * a summary plot. All plots share the base class's view offset and zoom. Clicking a worker's plot
 * picks that worker and a ring slot and pauses. The pause flag is pushed into every profiler on
 * every draw, and the picked frame is shown through GetDisplayFrame and DrawFrameTree.
 */
using System;
using System.Text;
using Ellatix.ImPlotApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN
{
    public class WorkerProfilerWindow : ProfilerWindowBase
    {
        /// <summary>
        /// All buffers are sized from the first profiler's ring length, and that same length is
        /// used to index every profiler's frames.
        /// </summary>
        public CpuProfiler[] _profilers;
        /// <summary>
        /// While this is -1, or outside the array, no frame tree is drawn.
        /// </summary>
        private int _selectedProfilerIndex = -1;
        /// <summary>
        /// A ring slot index, not a position in the oldest-first series. It is set back to -1 on
        /// resume.
        /// </summary>
        private int _selectedFrameIndex = -1;

        private readonly ProfilerTag _windowTag;
        public ImString ImDisplayName => _windowTag.Id;

        private bool _paused;
        private float _graphHeight = 40.0f;
        private float _summaryGraphHeight = 120.0f;
        /// <summary>
        /// Indexed [worker][position], with the oldest frame at position 0.
        /// </summary>
        private float[][] _allFrameTimes;
        private uint[][] _allFrameFlags;
        /// <summary>
        /// One value per series position, combined across all workers.
        /// </summary>
        private float[] _avgFrameTimes;
        private float[] _maxFrameTimes;

        public WorkerProfilerWindow(string name, CpuProfiler[] profilers)
        {
            _windowTag = new ProfilerTag(
                Encoding.UTF8.GetBytes(name), 0);

            _profilers = profilers;

            SetWindowTitle("CPU Profiler - " + name);
        }

        /// <summary>Plot input, the float series widened.</summary>
        private double[] _plotValues = [];

        /// <summary>
        /// The workers' mean and worst frame time over their rings, a small plot per worker, and
        /// the frame tree of the picked worker's frame. Clicking a worker's plot picks it and
        /// pauses on the frame under the cursor; right-dragging zooms the plots.
        /// </summary>
        public override void DrawContent(Viewport viewport)
        {
            if (_profilers.Length == 0)
            {
                ImGui.TextDisabled("No workers."u8);
                return;
            }

            var frameCount = _profilers[0].Frames.Length;
            // The buffers are rebuilt only when the first profiler's ring length changes. Only the
            // mean buffer's length is checked.
            if (_avgFrameTimes == null || _avgFrameTimes.Length != frameCount)
            {
                _allFrameTimes = new float[_profilers.Length][];
                _allFrameFlags = new uint[_profilers.Length][];
                for (var w = 0; w < _profilers.Length; w++)
                {
                    _allFrameTimes[w] = new float[frameCount];
                    _allFrameFlags[w] = new uint[frameCount];
                }
                _avgFrameTimes = new float[frameCount];
                _maxFrameTimes = new float[frameCount];
                _plotValues = new double[frameCount];
            }

            if (ImGui.Button(_paused ? "Resume"u8 : "Pause"u8))
            {
                _paused = !_paused;
                // Resuming drops the picked frame but keeps the picked worker, so that worker's
                // tree is drawn without a frame pinned.
                if (!_paused)
                    _selectedFrameIndex = -1;
            }
            ImGui.SameLine();
            if (ImGui.Button("Reset Zoom"u8))
                ResetZoom();

            // Each ring is read oldest first, as the main profiler's history is.
            Array.Clear(_avgFrameTimes);
            Array.Clear(_maxFrameTimes);
            for (var w = 0; w < _profilers.Length; w++)
            {
                var profiler = _profilers[w];
                // Every profiler receives the window's pause state on every draw.
                profiler.Paused = _paused;
                var frames = profiler.Frames;
                for (var i = 0; i < frameCount; i++)
                {
                    // For a ring of 4 with current slot 2, the slots are read in the order 3, 0,
                    // 1, 2, so the newest frame lands last.
                    var frame = frames[(profiler.CurrentFrameIndex + 1 + i) % frameCount];
                    var samples = frame.IsValid ? frame.AsSpan() : default;
                    // The first sample's ticks are taken as the whole frame's time. Invalid or
                    // empty frames count as 0 ms.
                    var ms = samples.Length > 0 ? (float)TicksToMs(samples[0].Ticks) : 0f;
                    _allFrameTimes[w][i] = ms;
                    _allFrameFlags[w][i] = frame.Flags;
                    // Each time is divided by the worker count as it is added. The sum is
                    // therefore the mean over all workers, with 0 ms frames included.
                    _avgFrameTimes[i] += ms / _profilers.Length;
                    _maxFrameTimes[i] = MathF.Max(_maxFrameTimes[i], ms);
                }
            }

            // The offset is clamped before the visible count is taken, and both set the X limits
            // of every plot.
            ClampViewOffset(frameCount);
            var visible = GetVisibleCount(frameCount);

            ProfilerPlots.PushCompactStyle();
            if (ImPlot.BeginPlot("##workerSummary", new float2(-1, _summaryGraphHeight), ImPlotFlags.NoTitle | ImPlotFlags.NoMouseText))
            {
                ImPlot.SetupAxes(default, "ms", ImPlotAxisFlags.NoGridLines, ImPlotAxisFlags.AutoFit);
                ImPlot.SetupAxisLimits(ImAxis.X1, _viewOffset, _viewOffset + visible, ImPlotCond.Always);
                ImPlot.SetupLegend(ImPlotLocation.NorthEast, ImPlotLegendFlags.Horizontal);
                ImPlot.SetupFinish();
                PlotSeries("Mean"u8, _avgFrameTimes);
                PlotSeries("Max"u8, _maxFrameTimes);
                ImPlot.EndPlot();
            }

            for (var w = 0; w < _profilers.Length; w++)
            {
                ImGui.PushID(w);
                ImGui.Text(_profilers[w].ImDisplayName);
                var selected = w == _selectedProfilerIndex;
                if (ImPlot.BeginPlot("##worker", new float2(-1, _graphHeight), ImPlotFlags.CanvasOnly))
                {
                    ImPlot.SetupAxes(default, default, ImPlotAxisFlags.NoDecorations, ImPlotAxisFlags.NoDecorations | ImPlotAxisFlags.AutoFit);
                    ImPlot.SetupAxisLimits(ImAxis.X1, _viewOffset, _viewOffset + visible, ImPlotCond.Always);
                    ImPlot.SetupFinish();
                    // Draws the picked worker's line thicker and in the highlight colour.
                    if (selected)
                        ImPlot.SetNextLineStyle(HIGHLIGHT_COLOR_F4, lineWeight: 1.5f);
                    PlotSeries("##frames"u8, _allFrameTimes[w]);

                    if (ImPlot.IsPlotHovered() && ProfilerPlots.CursorIsUsable() && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
                    {
                        // The clicked point is a position in the oldest-first series; the frame
                        // behind it is that many slots after the newest.
                        var point = Math.Clamp((int)Math.Round(ImPlot.GetPlotMousePos().X), 0, frameCount - 1);
                        _selectedProfilerIndex = w;
                        _selectedFrameIndex = (_profilers[w].CurrentFrameIndex + 1 + point) % frameCount;
                        _paused = true;
                    }
                    ImPlot.EndPlot();
                }
                ImGui.PopID();
            }
            ProfilerPlots.PopCompactStyle();

            var plotMin = ImGui.GetWindowPos().X;
            // The zoom drag maps the whole window's width, not a single plot's, to the frame
            // range.
            HandleZoomDrag(frameCount, plotMin, plotMin + ImGui.GetWindowSize().X);

            if (_selectedProfilerIndex < 0 || _selectedProfilerIndex >= _profilers.Length)
                return;

            ImGui.Separator();
            if (GetDisplayFrame(_profilers[_selectedProfilerIndex], _paused, _selectedFrameIndex) is { } display)
                DrawFrameTree(display);
        }

        /// <summary>
        /// Widens a float series into the shared double buffer. Its length is capped by frameCount,
        /// the length the buffer was allocated with. PlotLine reads the data during the call, so
        /// the next series can overwrite the buffer.
        /// </summary>
        private void PlotSeries(ImString label, float[] series)
        {
            for (var i = 0; i < series.Length; i++)
                _plotValues[i] = series[i];
            ImPlot.PlotLine(label, _plotValues.AsSpan(0, series.Length));
        }
    }
}
