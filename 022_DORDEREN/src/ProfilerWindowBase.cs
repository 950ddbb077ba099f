using System;
using System.Diagnostics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using Core;

namespace DORDEREN
{
    public abstract partial class ProfilerWindowBase : ImGuiWindow, IStaticWindow, IDisposable
    {
        protected static readonly float2 DefaultWindowSize = new(1200, 800);
        protected const int DEFAULT_SAMPLE_COUNT = 300;

        private const float ZOOM_MIN = 1f;
        private const float ZOOM_MAX = 32f;
        private const float ZOOM_DRAG_SPEED = 0.003f;
        private const float VERTICAL_SCALE_MIN = 1f;
        private const float VERTICAL_SCALE_MAX = 8f;

        protected static readonly float4 HIGHLIGHT_COLOR_F4 = new(0, 1, 1, 1);
        /// <summary>
        /// The same cyan as HIGHLIGHT_COLOR_F4, in ImGui's packed ABGR order with alpha in the top
        /// byte.
        /// </summary>
        protected const uint HIGHLIGHT_COLOR = 0xFFFFFF00;

        protected float _zoomLevel = 1f;
        protected float _verticalScale = 1f;
        protected int _viewOffset;

        // Drag state: click latches the frame under the cursor and current zoom,
        // subsequent drag recomputes from those reference values + cumulative delta.
        // Avoids the click-weirdness that incremental per-frame zoom/pan handling produces.
        private float _zoomAnchorFrame;
        /// <summary>
        /// Until a drag starts, the anchor sits at the graph's centre.
        /// </summary>
        private float _zoomAnchorFraction = 0.5f;
        private float _zoomLevelAtDragStart;
        private float _verticalScaleAtDragStart;
        private float _scrollYAtDragStart;   // content scrollbar position captured on right-click
        private float _anchorOffsetFromWindowTop; // mouse Y relative to window top at right-click
        protected bool _zoomDragActive;

        protected ProfilerWindowBase() : base(
            DefaultWindowSize,
            false,
            false
        )
        {
            _scrollbar = false;
        }

        /// <summary>
        /// Reset zoom and pan to their default values.
        /// </summary>
        protected void ResetZoom()
        {
            _zoomLevel = 1f;
            _verticalScale = 1f;
            _viewOffset = 0;
            _zoomDragActive = false;
        }

        /// <summary>
        /// Handle horizontal (time) and vertical (frame) zoom via right-drag.
        /// Horizontal zoom anchors on the frame under the mouse at drag start.
        /// Vertical zoom anchors the content-scrollbar position to the mouse
        /// Y at drag start, so the content under the cursor stays under it.
        /// </summary>
        protected void HandleZoomDrag(int frameCount, float graphLeft, float graphRight)
        {
            // Latch / release on right-mouse button
            if (ImGui.IsMouseClicked(ImGuiMouseButton.Right))
            {
                var mousePos = ImGui.GetMousePos().X;
                // Anchor frame is interpolated smoothly between graphLeft and graphRight,
                // and converted to a visible-range index so repeated drags don't jump.
                _zoomAnchorFraction = Math.Clamp((mousePos - graphLeft) / (graphRight - graphLeft), 0f, 1f);
                var visibleCount = GetVisibleCount(frameCount);
                // Anchor in frame units. Offset 100, fraction 0.25 and 200 visible frames give
                // frame 150.
                _zoomAnchorFrame = _viewOffset + _zoomAnchorFraction * visibleCount;
                _zoomLevelAtDragStart = _zoomLevel;
                _verticalScaleAtDragStart = _verticalScale;
                _scrollYAtDragStart = ImGui.GetScrollY();
                // Latch mouse's offset from window top.
                _anchorOffsetFromWindowTop = ImGui.GetMousePos().Y - ImGui.GetWindowPos().Y;
                _zoomDragActive = true;
            }

            // Releasing the button ends the drag, and a later press latches fresh reference
            // values.
            if (!ImGui.IsMouseDown(ImGuiMouseButton.Right))
            {
                _zoomDragActive = false;
                return;
            }

            if (!_zoomDragActive || !ImGui.IsMouseDragging(ImGuiMouseButton.Right))
                return;

            // -1 = no threshold, report delta from press position.
            var mouseDeltaVec = ImGui.GetMouseDragDelta(ImGuiMouseButton.Right, -1.0f);
            // Sub-pixel movement is ignored so a bare click leaves zoom and scroll unchanged.
            if (Math.Abs(mouseDeltaVec.X) < 1 && Math.Abs(mouseDeltaVec.Y) < 1)
                return;

            // Horizontal zoom: recompute from latched start level + cumulative mouse X delta.
            // Moving right zooms in, moving left zooms out.
            _zoomLevel = _zoomLevelAtDragStart * (1f + mouseDeltaVec.X * ZOOM_DRAG_SPEED);
            _zoomLevel = Math.Clamp(_zoomLevel, ZOOM_MIN, ZOOM_MAX);

            // Re-anchor horizontal view so the frame under the cursor stays under the cursor.
            var newVisibleCount = GetVisibleCount(frameCount);
            // Continuing the example, 300 frames at 2.6 show 115, so the offset becomes 150 − 0.25
            // × 115 = 121.25, truncated to 121.
            _viewOffset = (int)(_zoomAnchorFrame - _zoomAnchorFraction * newVisibleCount);

            // Clamp viewOffset to valid range for the new visible count
            ClampViewOffset(frameCount);

            // Vertical zoom: independent of horizontal. Moving up zooms in vertically,
            // moving down zooms out.
            _verticalScale = _verticalScaleAtDragStart * (1f - mouseDeltaVec.Y * ZOOM_DRAG_SPEED);
            _verticalScale = Math.Clamp(_verticalScale, VERTICAL_SCALE_MIN, VERTICAL_SCALE_MAX);

            // Scale the latched anchor Y by the zoom ratio and scroll so the
            // content that was under the cursor stays at the same offset from the window top.
            var anchorGlobalY = _scrollYAtDragStart + _anchorOffsetFromWindowTop;
            // The ratio is taken against the start scale, not the previous draw, so the result
            // depends only on the total drag.
            var scaleRatio = _verticalScale / _verticalScaleAtDragStart;
            var newAnchorGlobalY = anchorGlobalY * scaleRatio;
            var newScrollY = newAnchorGlobalY - _anchorOffsetFromWindowTop;
            // A target above the content top leaves the scroll position unchanged.
            if (newScrollY >= 0)
                ImGui.SetScrollY(newScrollY);
        }

        /// <summary>Clamps viewOffset so the visible window stays within available samples.</summary>
        protected void ClampViewOffset(int frameCount)
        {
            var visibleCount = GetVisibleCount(frameCount);
            // The upper bound is never negative, because GetVisibleCount never returns more than
            // frameCount.
            _viewOffset = Math.Clamp(_viewOffset, 0, frameCount - visibleCount);
        }

        /// <summary>Number of samples visible at current zoom level (given available ring buffer frames).</summary>
        protected int GetVisibleCount(int frameCount)
        {
            // Precondition: frameCount must be at least 2. Math.Clamp throws when its minimum
            // exceeds its maximum. For example, 300 frames at zoom 32 give 9, and the result never
            // drops below 2.
            var visible = (int)(frameCount / _zoomLevel);
            return Math.Clamp(visible, 2, frameCount);
        }

        /// <summary>
        /// On a 10 MHz Stopwatch, 166,700 ticks is 16.67 ms.
        /// </summary>
        public static double TicksToMs(long ticks) => (double)ticks / Stopwatch.Frequency * 1000.0;

        public static void FormatTime(long ticks, ref SpanBuilder sb)
        {
            // The builder is cleared first, so its previous contents are replaced rather than
            // appended to.
            sb.Clear();
            sb.Append(TicksToMs(ticks), "F3");
            sb.Append("ms");
        }

        public static void FormatAlloc(long bytes, ref SpanBuilder sb)
        {
            sb.Clear();
            // Units are binary: 1,572,864 bytes print as "1.50 MB" and 1,536 as "1.5 KB". Anything
            // below 1024, negatives included, prints raw in B.
            if (bytes >= 1024 * 1024)
            {
                sb.Append(bytes / (1024.0 * 1024.0), "F2");
                sb.Append(" MB");
            }
            else if (bytes >= 1024)
            {
                sb.Append(bytes / 1024.0, "F1");
                sb.Append(" KB");
            }
            else
            {
                sb.Append(bytes);
                sb.Append(" B");
            }
        }

        /// <summary>
        /// The selection wins only while paused and pointing at a valid slot. A non-negative
        /// LastCompleteFrameIndex is taken to be in range.
        /// </summary>
        protected static ProfilerFrame GetDisplayFrame(IProfilerSource profiler, bool paused, int selectedFrameIndex)
        {
            var frames = profiler.Frames;

            // When paused, prefer the selected frame (if valid)
            if (paused && selectedFrameIndex >= 0 && selectedFrameIndex < frames.Length && frames[selectedFrameIndex].IsValid)
            {
                return frames[selectedFrameIndex];
            }

            // Always fall back to the most recent valid frame so that when zoomed
            // out far enough to hide the currently-recording writeIndex, we still
            // display a valid most-recent frame rather than nothing.
            var lastCompleteIndex = profiler.LastCompleteFrameIndex;
            if (lastCompleteIndex >= 0 && frames[lastCompleteIndex].IsValid)
                return frames[lastCompleteIndex];

            return null;
        }

        /// <summary>
        /// One frame as a call tree: each zone's time and allocation, zones repeated under one
        /// parent folded into a single row. Roots are the samples without a parent (0xFFFF).
        /// </summary>
        protected void DrawFrameTree(ProfilerFrame frame)
        {
            var samples = frame.AsSpan();
            if (samples.Length == 0)
                return;

            if (!ImGui.BeginTable("##frameTree"u8, 3, ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersV))
                return;

            ImGui.TableSetupColumn("Zone"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Time"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Allocated"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableHeadersRow();

            Span<char> buffer = stackalloc char[64];
            var sb = new SpanBuilder(buffer);
            for (int i = 0; i < samples.Length; i++)
            {
                if (samples[i].ParentIndex == ushort.MaxValue)
                    DrawSampleTree(samples, i, ref sb, 0);
            }

            ImGui.EndTable();
        }

        /// <summary>
        /// A zone's row and, under it, its children. A zone whose subtree holds a profiler frame
        /// of its own starts open.
        /// </summary>
        private void DrawSampleTree(ReadOnlySpan<Sample> samples, int index, ref SpanBuilder sb, int depth)
        {
            var sample = samples[index];
            // Children follow their parent directly, so the next sample tells whether any exist.
            var hasChildren = index + 1 < samples.Length && samples[index + 1].ParentIndex == index;
            ImGui.PushID(index);
            var open = DrawZoneRow(sample.IdIndex, 1, sample.Ticks, (long)sample.AllocatedBytes, hasChildren,
                IsChildForceExpand(sample, samples), ref sb);
            if (open && hasChildren)
            {
                DrawChildren(samples, (ushort)index, ref sb, depth + 1);
                ImGui.TreePop();
            }
            ImGui.PopID();
        }

        /// <summary>
        /// One row for all children of <paramref name="parentIdx"/> that share the zone of
        /// <paramref name="firstIndex"/>, with their summed time and allocation; opening it lists
        /// each of them.
        /// </summary>
        private void DrawGroupedSamples(ReadOnlySpan<Sample> samples, int firstIndex, ushort parentIdx, int count,
            long totalTicks, long totalAlloc, ref SpanBuilder sb, int depth)
        {
            var idIndex = samples[firstIndex].IdIndex;
            ImGui.PushID(firstIndex);
            if (DrawZoneRow(idIndex, count, totalTicks, totalAlloc, true, false, ref sb))
            {
                for (int j = firstIndex; j < samples.Length; j++)
                {
                    if (samples[j].ParentIndex == parentIdx && samples[j].IdIndex == idIndex)
                        DrawSampleTree(samples, j, ref sb, depth + 1);
                }
                ImGui.TreePop();
            }
            ImGui.PopID();
        }

        /// <summary>
        /// A table row: the zone's name in its tag colour as a tree node (a leaf without
        /// children), "xN" when it stands for N calls, then time and allocation. Returns whether
        /// the node is open.
        /// </summary>
        private static bool DrawZoneRow(int idIndex, int count, long ticks, long allocatedBytes, bool hasChildren, bool startOpen, ref SpanBuilder sb)
        {
            ImGui.TableNextRow();
            ImGui.TableNextColumn();

            var flags = ImGuiTreeNodeFlags.SpanFullWidth;
            if (!hasChildren)
                flags |= ImGuiTreeNodeFlags.Leaf | ImGuiTreeNodeFlags.NoTreePushOnOpen;
            if (startOpen)
                flags |= ImGuiTreeNodeFlags.DefaultOpen;

            var tag = Profiler.GetTag(idIndex);
            ImGui.PushStyleColor(ImGuiCol.Text, tag.ColorF4);
            var open = ImGui.TreeNodeEx(tag.Id, flags);
            ImGui.PopStyleColor();
            if (count > 1)
            {
                sb.Clear();
                sb.Append(" x");
                sb.Append(count);
                ImGui.SameLine();
                ImGui.TextDisabled(sb);
            }

            ImGui.TableNextColumn();
            FormatTime(ticks, ref sb);
            ImGui.Text(sb);
            ImGui.TableNextColumn();
            FormatAlloc(allocatedBytes, ref sb);
            ImGui.Text(sb);
            return open;
        }

        /// <summary>
        /// Walks the direct children of <paramref name="parentIdx"/> and draws each one.
        /// Children form a contiguous subtree starting at parentIdx+1; we scan for siblings
        /// at the target depth and recurse.
        /// </summary>
        private void DrawChildren(ReadOnlySpan<Sample> samples, ushort parentIdx, ref SpanBuilder sb, int depth)
        {
            // Relies on pre-order samples, with each parent stored before its children. A subtree
            // is the run after its parent, up to the first sample whose parent lies before it.
            int i = parentIdx + 1;
            while (i < samples.Length)
            {
                // If we hit something at or above parentIdx, we've left the parent's subtree
                if (samples[i].ParentIndex < parentIdx)
                    break;

                // Only process direct children (ParentIndex == parentIdx)
                if (samples[i].ParentIndex != parentIdx)
                {
                    i++;
                    continue;
                }

                // Check if we've already processed this grouped child
                bool alreadyProcessed = false;
                for (int j = 0; j < i; j++)
                {
                    if (samples[j].ParentIndex == parentIdx && samples[j].IdIndex == samples[i].IdIndex)
                    {
                        alreadyProcessed = true;
                        break;
                    }
                }

                // A repeated ID was already drawn as a group at its first occurrence, so later
                // siblings with that ID are skipped. The backward scan makes each call quadratic
                // in the sample count.
                if (alreadyProcessed)
                {
                    i++;
                    continue;
                }

                // Count and aggregate all children with this ID at this level
                int childCount = 0;
                long totalTicks = 0;
                long totalAlloc = 0;
                // Scanning to the end of the span is harmless, because only samples whose parent
                // is parentIdx can match.
                for (int j = i; j < samples.Length; j++)
                {
                    if (samples[j].ParentIndex == parentIdx && samples[j].IdIndex == samples[i].IdIndex)
                    {
                        childCount++;
                        totalTicks += samples[j].Ticks;
                        totalAlloc += (long)samples[j].AllocatedBytes;
                    }
                }

                // The summed ticks and allocations reach only the grouped row. A lone child draws
                // from its own sample.
                if (childCount == 1)
                {
                    // Single child: draw normally
                    DrawSampleTree(samples, i, ref sb, depth);
                }
                else
                {
                    // Multiple children with same ID: draw as grouped
                    DrawGroupedSamples(samples, i, parentIdx, childCount, totalTicks, totalAlloc, ref sb, depth);
                }

                i++;
            }
        }

        /// <summary>Returns true if any descendant of <paramref name="sample"/> is flagged IsProfilerFrame.</summary>
        private bool IsChildForceExpand(Sample sample, ReadOnlySpan<Sample> samples)
        {
            // Index is taken as the sample's position in the span, and the scan depends on that.
            ushort parentIdx = sample.Index;
            // Descendants are contiguous starting at parentIdx+1; stop when we leave the subtree
            for (int i = parentIdx + 1; i < samples.Length; i++)
            {
                if (samples[i].ParentIndex < parentIdx)
                    break; // Left subtree
                if ((samples[i].Flags & SampleFlags.IsProfilerFrame) != 0)
                    return true;
            }
            return false;
        }
    }
}
