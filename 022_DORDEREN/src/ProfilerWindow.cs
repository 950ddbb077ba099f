/*
 * Draws a profiler window with three tabs: CPU time, GPU time and CPU allocations. Each tab is a
 * SourceView that pairs a profiler source with its own view state, zone statistics, averaged-frame
 * builder and stacked-area plot, and all of them share one ProfilerSettings. Each DrawContent call
 * rebuilds the throttled title and draws the toolbar that edits the shared settings. It then
 * copies the pause flag onto every source and draws the open tab's status line, frame history and
 * analysis sub-tabs. Title figures are means over the frames whose wall timestamps fall within
 * half a second of the newest valid one.
 */
using System;
using System.Diagnostics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Numerics;
using Core;

namespace DORDEREN
{
    public class ProfilerWindow : ProfilerWindowBase
    {
        /// <summary>
        /// Length of the frame span, counted back from the newest frame, that the title averages
        /// over.
        /// </summary>
        const double TITLE_WINDOW_SECONDS = 0.5;
        /// <summary>
        /// Minimum gap between title rebuilds, so the numbers stay readable instead of changing
        /// every frame.
        /// </summary>
        const double TITLE_REFRESH_SECONDS = 0.25;

        readonly SourceView[] _views;
        readonly IProfilerSource _cpu;
        readonly IProfilerSource _gpu;
        /// <summary>
        /// Stopwatch timestamp of the last title rebuild; zero means none yet, so the first
        /// UpdateTitle call always rebuilds.
        /// </summary>
        long _titleStamp;
        /// <summary>
        /// Set while the tabs are drawn but read by DrawToolbar, which runs before them, so the
        /// Budget slider follows the tab that was open on the previous frame.
        /// </summary>
        bool _allocationsTabActive;
        /// <summary>
        /// One instance handed to every view's state, so pause, averaging, budget, spike and
        /// breakdown choices apply across all tabs.
        /// </summary>
        readonly ProfilerSettings _settings = new();

        public ProfilerWindow(IProfilerSource cpu, IProfilerSource gpu)
        {
            _cpu = cpu;
            _gpu = gpu;
            // The CPU source backs two views, time and allocations; array order is the tab order.
            _views =
            [
                new(cpu, "CPU"u8.ToArray(), _settings),
                new(gpu, "GPU"u8.ToArray(), _settings),
                new(cpu, "Allocations"u8.ToArray(), _settings, ProfilerMetric.Allocations),
            ];

            SetWindowTitle("Profiler");
            _scrollbar = false;
        }

        public void SetSourcesActive(bool active)
        {
            // The CPU source is reached twice, through the CPU and Allocations views, and gets the
            // same value both times.
            foreach (var view in _views)
                view.Source.IsActive = active;
        }

        /// <summary>
        /// Clears the pause in the shared settings, and in every view clears the spike capture and
        /// the pinned frame (-1 means none). It also unpauses each source directly instead of
        /// waiting for the next DrawContent to copy the flag.
        /// </summary>
        public void Resume()
        {
            _settings.Paused = false;

            foreach (var view in _views)
            {
                view.State.CapturedSpike = false;
                view.State.SelectedFrameIndex = -1;
                view.Source.Paused = false;
            }
        }

        public override void DrawContent(Viewport viewport)
        {
            var profiler = Profiler.MainThread;

            // Brackets the window's own drawing, so its cost shows up as a zone in the CPU data it
            // displays.
            profiler.Begin(Profiler.Tag.CpuProfilerDrawWindow);
            UpdateTitle();
            DrawToolbar();

            // Runs after the toolbar, so a Pause click on this frame reaches every source before
            // any tab is drawn.
            foreach (var view in _views)
                view.Source.Paused = _settings.Paused;

            if (ImGui.BeginTabBar("##profilerSources"u8))
            {
                foreach (var view in _views)
                {
                    if (ImGui.BeginTabItem(view.TabLabel))
                    {
                        // Only the open tab item reaches this line, so the flag reflects the
                        // visible tab.
                        _allocationsTabActive = view.State.Metric == ProfilerMetric.Allocations;
                        DrawSource(view);
                        ImGui.EndTabItem();
                    }
                }

                ImGui.EndTabBar();
            }

            profiler.End();
        }

        void UpdateTitle()
        {
            var now = Stopwatch.GetTimestamp();
            // With a Stopwatch frequency of 10,000,000 the limit is 2,500,000 ticks; any call
            // sooner than that after the last rebuild keeps the old title.
            if (_titleStamp != 0 && now - _titleStamp < TITLE_REFRESH_SECONDS * Stopwatch.Frequency)
                return;

            _titleStamp = now;

            var frameMs = MeanFrameIntervalMs(_cpu);
            var cpuMs = MeanRootMs(_cpu);
            var gpuMs = MeanRootMs(_gpu);
            // A mean interval of 16.67 ms gives 60 fps; a zero interval, from fewer than two
            // frames in the window, shows 0 instead of dividing by zero.
            var fps = frameMs > 0 ? 1000.0 / frameMs : 0;
            // Shows "n/a" when GPU timing is unsupported or no GPU frame in the window yielded a
            // positive mean.
            var gpuText = Profiler.Gpu.IsSupported && gpuMs > 0 ? $"{gpuMs:F2} ms" : "n/a";

            SetWindowTitle($"Profiler    frame {frameMs:F2} ms ({fps:F0} fps)    CPU {cpuMs:F2} ms    GPU {gpuText}");
        }

        // Time of each frame's first sample, averaged over the last
        // TITLE_WINDOW_SECONDS of frames.
        static double MeanRootMs(IProfilerSource source)
        {
            if (!TryGetWindow(source, out var cutoff))
                return 0;

            double totalMs = 0;
            int count = 0;

            foreach (var frame in source.Frames)
            {
                // Skips invalid frames and those older than the cutoff.
                if (!frame.IsValid || frame.WallTimestamp < cutoff) continue;
                var samples = frame.AsSpan();
                // Empty frames are not counted, so they don't pull the mean toward zero.
                if (samples.Length == 0) continue;

                totalMs += TicksToMs(samples[0].Ticks);
                ++count;
            }

            return count > 0 ? totalMs / count : 0;
        }

        // Wall interval between the first and last frame in the window over the
        // number of intervals between them.
        static double MeanFrameIntervalMs(IProfilerSource source)
        {
            if (!TryGetWindow(source, out var cutoff))
                return 0;

            long last = 0;
            long first = long.MaxValue;
            int count = 0;

            foreach (var frame in source.Frames)
            {
                if (!frame.IsValid || frame.WallTimestamp < cutoff) continue;
                // Taking the max and min means the result does not depend on the order in which
                // Frames yields its entries.
                last = Math.Max(last, frame.WallTimestamp);
                first = Math.Min(first, frame.WallTimestamp);
                ++count;
            }

            // 31 frames spanning 500 ms give 30 intervals, so 16.67 ms; fewer than two frames give
            // 0.
            return count < 2 ? 0 : TicksToMs(last - first) / (count - 1);
        }

        /// <summary>
        /// Finds the newest valid wall timestamp and sets the cutoff half a second of Stopwatch
        /// ticks before it. It returns false when no valid frame has a positive timestamp.
        /// Anchoring on the newest frame rather than the current time keeps the title populated
        /// while a source is paused.
        /// </summary>
        static bool TryGetWindow(IProfilerSource source, out long cutoff)
        {
            cutoff = 0;
            long last = 0;

            foreach (var frame in source.Frames)
                if (frame.IsValid && frame.WallTimestamp > last) last = frame.WallTimestamp;

            if (last == 0)
                return false;

            cutoff = last - (long)(TITLE_WINDOW_SECONDS * Stopwatch.Frequency);
            return true;
        }

        void DrawSource(SourceView view)
        {
            // Order matters: the status line, then the history plot, whose return value becomes
            // the selected frame index, then the splitter that resizes the shared history height
            // within 80 to 600, then the sub-tabs.
            DrawSourceStatus(view);

            view.State.SelectedFrameIndex =
                ProfilerPlots.DrawFrameHistory(view.Source, view.State);

            ProfilerPlots.Splitter("##historySplitter"u8, ref _settings.HistoryHeight, 80, 600);

            if (!ImGui.BeginTabBar("##profilerViews"u8))
                return;

            // Resolved once and shared by the Breakdown and Frame tree sub-tabs.
            var frameToDisplay = GetFrameToDisplay(view);

            // The result is held so the tooltip attaches to the tab header itself, whether or not
            // the tab is open.
            var breakdownOpen = ImGui.BeginTabItem("Breakdown"u8);
            ImGuiHelper.DrawTooltip("What a frame spent its time on, zone by zone."u8);
            if (breakdownOpen)
            {
                DrawBreakdownSelector();

                // The stacked area is built from the whole source, so it draws even when no single
                // frame is available.
                if (view.State.BreakdownView == ProfilerBreakdownView.FilledLines)
                {
                    view.StackedArea.Rebuild(view.Source, view.State);
                    view.StackedArea.Draw(view.State, ImGui.GetContentRegionAvail().Y);
                }
                else if (frameToDisplay != null)
                {
                    DrawAveragingNote(view);
                    ProfilerPlots.DrawFlameGraph(frameToDisplay, view.State, ImGui.GetContentRegionAvail().Y);
                }
                else
                {
                    ImGui.TextDisabled("No frame captured yet."u8);
                }

                ImGui.EndTabItem();
            }

            var treeOpen = ImGui.BeginTabItem("Frame tree"u8);
            ImGuiHelper.DrawTooltip("One frame's exact zone timings as an expandable call tree."u8);
            if (treeOpen)
            {
                if (frameToDisplay != null)
                {
                    DrawAveragingNote(view);

                    // EndChild below runs whatever BeginChild returned, as ImGui requires for
                    // child windows.
                    if (ImGui.BeginChild("##treeScroll"u8, ImGui.GetContentRegionAvail()))
                        DrawFrameTree(frameToDisplay);

                    ImGui.EndChild();
                }
                else
                {
                    ImGui.TextDisabled("No frame captured yet."u8);
                }

                ImGui.EndTabItem();
            }

            var statsOpen = ImGui.BeginTabItem("Statistics"u8);
            ImGuiHelper.DrawTooltip("Per-zone aggregates over the retained frames; find what is consistently expensive."u8);
            if (statsOpen)
            {
                // Passes the averaging window length, or 0 when averaging is off; the Heatmap tab
                // rebuilds the same stats object the same way.
                view.Stats.Rebuild(view.Source, view.State.IsAveraging ? view.State.AverageSeconds : 0);
                view.Stats.Draw(view.State, ImGui.GetContentRegionAvail().Y);
                ImGui.EndTabItem();
            }

            var heatmapOpen = ImGui.BeginTabItem("Heatmap"u8);
            ImGuiHelper.DrawTooltip("Which zone caused an intermittent spike, and whether zones spike together."u8);
            if (heatmapOpen)
            {
                view.Stats.Rebuild(view.Source, view.State.IsAveraging ? view.State.AverageSeconds : 0);
                view.Stats.DrawHeatmap(ImGui.GetContentRegionAvail().Y);
                ImGui.EndTabItem();
            }

            var histogramOpen = ImGui.BeginTabItem("Histogram"u8);
            ImGuiHelper.DrawTooltip("Frame time distribution; two peaks mean stutter an average would hide."u8);
            if (histogramOpen)
            {
                ProfilerPlots.DrawHistogram(view.Source, view.State, ImGui.GetContentRegionAvail().Y);
                ImGui.EndTabItem();
            }

            ImGui.EndTabBar();
        }

        /// <summary>
        /// Uses the pinned frame only when paused and when its index is in range and valid.
        /// Otherwise it falls back to the last complete frame, and returns null when the ring is
        /// empty or no complete frame exists yet.
        /// </summary>
        static ProfilerFrame GetFrameToDisplay(SourceView view)
        {
            var frames = view.Source.Frames;
            int count = frames.Length;
            if (count == 0)
                return null;

            int index = view.State.Paused ? view.State.SelectedFrameIndex : -1;
            if (index < 0 || index >= count || !frames[index].IsValid)
            {
                index = view.Source.LastCompleteFrameIndex;
                if (index < 0)
                    return null;
            }

            // When averaging, builds a frame from the source, the chosen index and AverageSeconds.
            // Otherwise the fallback index is checked for validity again, since
            // LastCompleteFrameIndex alone does not guarantee it.
            return view.State.IsAveraging
                ? view.Averaged.Build(view.Source, index, view.State.AverageSeconds)
                : frames[index].IsValid ? frames[index] : null;
        }

        void DrawBreakdownSelector()
        {
            // Exactly one button shows as checked; the choice is written to the shared settings,
            // so it applies to every tab.
            bool flame = _settings.BreakdownView == ProfilerBreakdownView.FlameGraph;

            if (ImGui.RadioButton("Flame graph"u8, flame)) _settings.BreakdownView = ProfilerBreakdownView.FlameGraph;
            ImGuiHelper.DrawTooltip("How a single frame was spent, nested by call depth."u8);
            ImGui.SameLine();

            if (ImGui.RadioButton("Filled lines"u8, !flame)) _settings.BreakdownView = ProfilerBreakdownView.FilledLines;
            ImGuiHelper.DrawTooltip("Every frame as stacked bands, one per top-level zone - shows which zone is growing or spiking over time."u8);
            ImGui.Separator();
        }

        static void DrawAveragingNote(SourceView view)
        {
            if (!view.State.IsAveraging)
                return;

            // The note reads, for example, "Mean of 30 frames over 0.50".
            Span<char> text = stackalloc char[128];
            var sb = new SpanBuilder(text);
            sb.Append("Mean of ");
            sb.Append(view.Averaged.SourceFrameCount);
            sb.Append(" frames over ");
            sb.Append(view.State.AverageSeconds, "F2");
            ImGui.TextDisabled(sb);
        }

        void DrawToolbar()
        {
            // Captured before the button, so the style pushes and the PopStyleColor(3) below stay
            // balanced even when a click flips the pause this frame.
            var paused = _settings.Paused;

            if (paused)
            {
                ImGui.PushStyleColor(ImGuiCol.Button, new float4(0.72f, 0.60f, 0.10f, 0.90f));
                ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new float4(0.82f, 0.70f, 0.16f, 1));
                ImGui.PushStyleColor(ImGuiCol.ButtonActive, new float4(0.62f, 0.51f, 0.08f, 1));
            }

            if (ImGui.Button(paused ? "Resume"u8 : "Pause"u8, new float2(70, 0)))
            {
                _settings.Paused = !_settings.Paused;

                // Averaging a live, always-moving ring reads as noise, so pausing
                // falls back to per-frame - the state being examined.
                if (_settings.Paused)
                    _settings.AverageSeconds = 0;

                foreach (var view in _views)
                {
                    view.State.CapturedSpike = false;
                    // Resuming drops the pinned frame; pausing keeps any existing selection.
                    if (!_settings.Paused) view.State.SelectedFrameIndex = -1;
                }
            }

            if (paused) ImGui.PopStyleColor(3);

            ImGui.SameLine();
            ImGui.Checkbox("Catch spikes"u8, ref _settings.AutoCaptureSpikes);
            ImGuiHelper.DrawTooltip("Pause and pin a frame automatically when it runs past the spike threshold."u8);

            ImGui.SameLine();
            ImGui.SetNextItemWidth(110);
            // The flag is read after the checkbox has updated it, so the Begin and End calls below
            // see the same value and stay paired.
            if (!_settings.AutoCaptureSpikes)
                ImGui.BeginDisabled(true);
            ImGui.SliderFloat("##spikeThreshold"u8, ref _settings.SpikeThreshold, 1.2f, 8.0f,
                "%.1fx median"u8);
            ImGuiHelper.DrawTooltip("Spike threshold, as a multiple of the rolling median frame time."u8);
            if (!_settings.AutoCaptureSpikes)
                ImGui.EndDisabled();

            ImGui.SameLine();
            ImGui.Internal.SeparatorEx(ImGuiSeparatorFlags.Vertical, 1f);
            ImGui.SameLine();

            ImGui.SetNextItemWidth(150);
            // Uses the captured value, so BeginDisabled and EndDisabled stay paired even when the
            // pause was toggled this frame.
            if (paused)
                ImGui.BeginDisabled(true);
            // Logarithmic slider from 0 to 5 seconds; the label reads "off (per frame)" whenever
            // IsAveraging is false.
            ImGui.SliderFloat("Smooth"u8, ref _settings.AverageSeconds, 0, 5,
                _settings.IsAveraging ? "%.2f s"u8 : "off (per frame)"u8, ImGuiSliderFlags.Logarithmic);
            ImGuiHelper.DrawTooltip(paused
                ? "Disabled while paused: a pinned frame always shows its own value."u8
                : "Group frames into windows of this length and plot the mean of each. Off plots every frame."u8);
            if (paused)
                ImGui.EndDisabled();

            ImGui.SameLine();
            ImGui.SetNextItemWidth(140);
            // A millisecond budget has no meaning for the allocation metric, so the slider is
            // disabled while that tab was last shown.
            if (_allocationsTabActive)
                ImGui.BeginDisabled(true);
            ImGui.SliderFloat("Budget"u8, ref _settings.BudgetMs, 1, 50, "%.1f ms"u8);
            ImGuiHelper.DrawTooltip("Frame time budget; frames that run past it are called out in the plots."u8);
            if (_allocationsTabActive)
                ImGui.EndDisabled();

            ImGui.Separator();
        }

        static void DrawSourceStatus(SourceView view)
        {
            if (view.State.CapturedSpike)
            {
                DrawSpikeBanner(view);
            }

            // When a frame is pinned, the GPU diagnostics are drawn on the same line as its label.
            var showsPinnedFrame = view.State.Paused && view.State.SelectedFrameIndex >= 0;
            if (showsPinnedFrame)
            {
                Span<char> buffer = stackalloc char[128];
                var sb = new SpanBuilder(buffer);
                sb.Append("Frame ");
                sb.Append(view.State.SelectedFrameIndex);
                sb.Append(" pinned");
                ImGui.TextColored(Color.Yellow.AsFloat4, sb);
            }

            DrawGpuDiagnostics(view, showsPinnedFrame);
        }

        static void DrawGpuDiagnostics(SourceView view, bool sameLine)
        {
            // Only GpuProfiler sources have pending and dropped counts; other sources draw nothing
            // here.
            if (view.Source is not GpuProfiler gpu)
                return;

            if (sameLine)
                ImGui.SameLine();

            Span<char> buffer = stackalloc char[128];
            var sb = new SpanBuilder(buffer);
            sb.Append("  awaiting ");
            sb.Append(gpu.PendingFrames);
            // The dropped count is appended, and the text turned yellow, only when it is nonzero.
            if (gpu.DroppedFrames > 0)
            {
                sb.Append(", dropped ");
                sb.Append(gpu.DroppedFrames);
            }

            if (gpu.DroppedFrames > 0)
                ImGui.TextColored(Color.Yellow.AsFloat4, sb);
            else
                ImGui.TextDisabled(sb);

            ImGuiHelper.DrawTooltip("Captures waiting on the driver, and any abandoned because their query pool was reused first."u8);
        }

        static void DrawSpikeBanner(SourceView view)
        {
            Span<char> buffer = stackalloc char[128];
            var sb = new SpanBuilder(buffer);
            sb.Append("Caught a spike: ");
            sb.Append(view.State.CapturedSpikeMs, "F2");
            sb.Append(" ms");

            ImGui.TextColored(Color.Yellow.AsFloat4, sb);
            ImGui.SameLine();
            // Returns unless Dismiss is clicked; dismissing clears the capture, the pin and the
            // view's pause together.
            if (!ImGui.SmallButton("Dismiss"u8))
                return;

            view.State.CapturedSpike = false;
            view.State.SelectedFrameIndex = -1;
            view.State.Paused = false;
        }

        /// <summary>
        /// Bundles one tab's source with its per-tab state and caches; the CPU source is shared by
        /// two instances.
        /// </summary>
        sealed class SourceView
        {
            readonly byte[] _tabLabel;
            public readonly IProfilerSource Source;
            public readonly ProfilerViewState State;
            public readonly ProfilerZoneStats Stats;
            public readonly AveragedFrameBuilder Averaged;
            public readonly ProfilerStackedArea StackedArea;

            /// <summary>
            /// Metric defaults to Time; only the Allocations tab passes another.
            /// </summary>
            public SourceView(IProfilerSource source, byte[] tabLabel, ProfilerSettings settings, ProfilerMetric metric = ProfilerMetric.Time)
            {
                _tabLabel = tabLabel;
                Source = source;
                State = new(settings, metric);
                Stats = new();
                Averaged = new();
                StackedArea = new();
            }

            /// <summary>
            /// Wraps the stored UTF-8 bytes in a new ImString on each access; the label also acts
            /// as the tab's ImGui ID.
            /// </summary>
            public ImString TabLabel => new(_tabLabel);
        }
    }
}
