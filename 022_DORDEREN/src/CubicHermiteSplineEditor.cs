/*
 * Draws an ImGui canvas that shows a cubic Hermite spline and edits its point list in place:
 * left-click adds a point, left-drag moves points and tangent handles, and a right double-click
 * deletes a point. Middle-drag pans the view and right-drag zooms it, and a middle double-click
 * resets it. Each spline object keeps its view rectangle in a static dictionary, set from the
 * points' extents the first time the spline is drawn. EditSpline first applies pan and zoom and
 * then draws the grid, the curve and the points in that order. All of them use the same
 * DataToScreen and ScreenToData mapping over the updated view.
 */
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using System.Collections.Generic;
using System;

namespace DORDEREN
{
    public static class CubicHermiteSplineEditor
    {
        /// <summary>
        /// Entries are added the first time a spline is edited, and nothing in this class removes
        /// them.
        /// </summary>
        private static readonly Dictionary<CubicHermiteSpline, PlotState> _plotStates = new Dictionary<CubicHermiteSpline, PlotState>();
#pragma warning disable 0649
        /// <summary>
        /// The point whose tangent handles were last shown. DrawControlPoints compares it with ==
        /// against each point, so its handles stay visible after the mouse leaves it, until another
        /// point is hovered or held.
        /// </summary>
        private static SplinePoint selectedPoint = null!;
#pragma warning restore 0649

        /// <summary>
        /// These colours are evaluated once, when the class is first initialized, and are not
        /// recomputed afterwards.
        /// </summary>
        private static readonly uint BackgroundColor = ImGui.GetColorU32((float4)DORDERENColor.Xkcd.Dark);
        private static readonly uint GridLineColor = ImGui.GetColorU32((float4)DORDERENColor.Xkcd.Grey);
        private static readonly uint CurveColor = ImGui.GetColorU32((float4)DORDERENColor.Xkcd.GreenApple);
        private static readonly uint ControlPointColor = ImGui.GetColorU32((float4)DORDERENColor.Xkcd.BrightGreen);
        private static readonly uint TangentLineColor = ImGui.GetColorU32((float4)DORDERENColor.Xkcd.Silver);
        private static readonly uint TangentPointColor = ImGui.GetColorU32((float4)DORDERENColor.Xkcd.Silver);
        /// <summary>
        /// Keeps the background's RGB bits and replaces the top (alpha) byte with 0xC0, making a
        /// mostly opaque tint of the background.
        /// </summary>
        private static readonly uint DisabledOverlayColor = (BackgroundColor & 0x00FFFFFF) | 0xC0000000;

        /// <summary>
        /// Puts the label in the current column and the canvas in the next one. The canvas is as
        /// wide as that column and plotScreenHeight pixels tall. clampKeys and clampValues hold
        /// (lower, upper) bounds that limit added and dragged points and widen the first view.
        /// changed is only ever set to true here, so the caller must reset it.
        /// </summary>
        public static void EditSpline(ImString label, CubicHermiteSpline hermiteSpline, float plotScreenHeight, ref bool changed, float2? clampKeys = null, float2? clampValues = null, bool disabled = false, float? xGridStep = null)
        {
            if (disabled)
            {
                // Paired with EndDisabled at the end; both calls test the same flag, so the ImGui
                // disabled stack stays balanced.
                ImGui.BeginDisabled(true);
            }

            ImGui.Text(label);
            ImGui.NextColumn();

            List<SplinePoint> spPoints = hermiteSpline.SplinePoints;

            // A new view is fitted once per spline; after that the stored pan and zoom persist
            // across frames.
            if (!_plotStates.TryGetValue(hermiteSpline, out var plotState))
            {
                plotState = new PlotState();
                FindSplineDataBounds(spPoints, plotState, clampKeys, clampValues);
                _plotStates[hermiteSpline] = plotState;
            }

            // Setup canvas
            var canvasSize = new float2(ImGui.GetColumnWidth(-1), plotScreenHeight);
            // The cursor is read before the invisible button, because submitting the button moves
            // the cursor below the canvas.
            var canvasMin = ImGui.GetCursorScreenPos(); // screen space
            var canvasMax = canvasMin + canvasSize; // screen space

            // Create invisible button for interaction
            int hashCode = hermiteSpline.GetHashCode();

            ImGui.SetNextItemAllowOverlap();
            // The button reserves the canvas area in the layout and receives its mouse input.
            // Allowing overlap lets the point and handle buttons submitted later over it take
            // hover. Adding the hash code keeps IDs apart when two editors share a label.
            ImGui.InvisibleButton($"##{label}{hashCode}", ref canvasSize);
            if (ImGuiDorderenEx.IsItemHovered())
                ImGui.SetTooltip("Left-click to add a point\n"
                    + "Drag points to move them\n"
                    + "Double-right-click a point to delete it\n"
                    + "Middle-drag to pan, right-drag to zoom\n"
                    + "Double-middle-click to reset pan/zoom");

            var drawList = ImGui.GetWindowDrawList();
            drawList.AddRectFilled(canvasMin, canvasMax, BackgroundColor, 0, ImDrawFlags.None);
            // Clipping hides grid lines, curve parts and handles that fall outside the canvas; it
            // is popped after the overlay.
            drawList.PushClipRect(canvasMin, canvasMax);

            if (ImGuiDorderenEx.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Middle))
            {
                FindSplineDataBounds(spPoints, plotState, clampKeys, clampValues);
            }

            // Pan and zoom are applied before the view bounds are read, so this frame draws with
            // the updated view.
            DragAndZoomPlot(plotState, canvasSize);

            var dataMin = plotState.Min;
            var dataMax = plotState.Min + plotState.DataSize;

            // A single left click on the empty canvas adds a point at the mouse position, clamped
            // to the allowed ranges.
            if (ImGuiDorderenEx.IsItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Left, false))
            {
                var io = ImGui.GetIO();
                var addedPosition = ScreenToData(io.MousePos, dataMin, dataMax, canvasSize, canvasMin, canvasMax);
                if (clampKeys.HasValue)
                {
                    addedPosition.X = Math.Clamp(addedPosition.X, clampKeys.Value.X, clampKeys.Value.Y);
                }
                if (clampValues.HasValue)
                {
                    addedPosition.Y = Math.Clamp(addedPosition.Y, clampValues.Value.X, clampValues.Value.Y);
                }

                // The new point has flat tangents. Sorting afterwards keeps the list in key order,
                // which DrawCurve depends on because it joins neighbouring entries.
                spPoints.Add(new SplinePoint
                {
                    Key = new(addedPosition.X),
                    Value = new(addedPosition.Y),
                    InTangent = new(0.0),
                    OutTangent = new(0.0),
                });
                spPoints.Sort();
                changed = true;
            }

            // Draw grid lines
            DrawGridLines(dataMin, dataMax, drawList, canvasSize, canvasMin, canvasMax, xGridStep: xGridStep);

            DrawCurve(spPoints, dataMin, dataMax, canvasSize, canvasMin, canvasMax, drawList);

            DrawControlPoints(label, hashCode, spPoints, dataMin, dataMax, canvasSize, canvasMin, canvasMax, drawList, clampKeys, clampValues, ref changed);

            if (disabled)
            {
                drawList.AddRectFilled(canvasMin, canvasMax, DisabledOverlayColor, 0, ImDrawFlags.None);
            }

            drawList.PopClipRect();
            ImGui.NextColumn();

            if (disabled)
            {
                ImGui.EndDisabled();
            }
        }

        private static void DragAndZoomPlot(PlotState plotState, float2 screenSize)
        {
            var io = ImGui.GetIO();

            if (ImGuiDorderenEx.IsItemHovered())
            {
                var deltaScreen = io.MouseDelta;
                // This converts the mouse movement from pixels to data units per axis. For a 4×2
                // view on a 400×200 canvas, a 10 px move to the right gives -0.1. X is negated and
                // Y is not, because screen Y grows downward, so panning makes the content follow
                // the mouse.
                var deltaData = new float2(-deltaScreen.X, deltaScreen.Y) * (plotState.DataSize / screenSize);

                if (ImGui.IsMouseDragging(ImGuiMouseButton.Right))
                {
                    // The zoom factor per axis is 1 plus the data-space drag. With the numbers
                    // above, dragging right by 10 px gives 0.9 and narrows the width from 4 to
                    // 3.6. The result is clamped to the range 0.001 to 1e9.
                    var zoomFactor = deltaData + float2.One;
                    var maxHalfSize = new float2(1000000000f);
                    plotState.DataSize = float2.Clamp(zoomFactor * plotState.DataSize, new float2(0.001f), maxHalfSize);
                    // Zooming keeps the centre of Min and Max fixed, which is why panning must
                    // move Max along with Min.
                    var origin = (plotState.Max + plotState.Min) * 0.5f;
                    plotState.Min = origin - 0.5f * plotState.DataSize;
                    plotState.Max = origin + 0.5f * plotState.DataSize;
                }
                if (ImGui.IsMouseDragging(ImGuiMouseButton.Middle))
                {
                    // Panning shifts Min and Max together. Drawing uses Min + DataSize.
                    plotState.Min += deltaData;
                    plotState.Max += deltaData;
                }
            }
        }

        private static void DrawCurve(List<SplinePoint> points, float2 min, float2 max, float2 size, float2 canvasMin, float2 canvasMax, ImDrawListPtr drawList)
        {
            // One segment is drawn per neighbouring pair of points, so a spline with fewer than
            // two points draws no curve.
            for (int i = 0; i < points.Count - 1; i++)
            {
                var startPoint = new float2((float)points[i].Key.Value, (float)points[i].Value.Value);
                var endPoint = new float2((float)points[i + 1].Key.Value, (float)points[i + 1].Value.Value);
                var plotRange = endPoint.X - startPoint.X;
                // Tangents are stored as slopes (dy/dx). Over a segment of width h they become
                // Hermite vectors (h, h·slope), and a third of each vector gives the inner Bezier
                // control points.
                var outTangent = new float2(plotRange, plotRange * (float)points[i].OutTangent.Value);
                var inTangent = new float2(plotRange, plotRange * (float)points[i + 1].InTangent.Value);

                // For example, from (0,0) to (3,3) with an out slope of 1 and an in slope of 0, p1
                // = (1,1) and p2 = (2,3).
                var p1 = startPoint + outTangent / 3f;
                var p2 = endPoint - inTangent / 3f;

                var screenPos1 = DataToScreen(startPoint, min, max, size, canvasMin, canvasMax);
                var screenPos2 = DataToScreen(p1, min, max, size, canvasMin, canvasMax);
                var screenPos3 = DataToScreen(p2, min, max, size, canvasMin, canvasMax);
                var screenPos4 = DataToScreen(endPoint, min, max, size, canvasMin, canvasMax);
                drawList.AddBezierCubic(screenPos1, screenPos2, screenPos3, screenPos4, CurveColor, 2f);
            }
        }

        private static void DrawControlPoints(string label, int splineId, List<SplinePoint> points, float2 dataMin, float2 dataMax, float2 screenSize, float2 screenMin, float2 screenMax, ImDrawListPtr drawList, float2? clampKeys, float2? clampValues, ref bool changed)
        {
            // The loop runs backwards, so RemoveAt(i) does not shift the indices of points not yet
            // visited.
            for (int i = points.Count - 1; i >= 0; i--)
            {
                var sp = points[i];
                float2 dataPoint = new float2((float)sp.Key.Value, (float)sp.Value.Value);
                var screenPos = DataToScreen(dataPoint, dataMin, dataMax, screenSize, screenMin, screenMax);

                drawList.AddCircleFilled(screenPos, 5f, ControlPointColor);

                // Interaction
                var buttonScreenPos = ImGui.GetCursorScreenPos();
                // A 10×10 button is centred on the point by moving the cursor there; the saved
                // cursor position is restored afterwards.
                ImGui.SetCursorScreenPos(screenPos - new float2(5f, 5f));

                ImGui.SetNextItemAllowOverlap();
                ImGui.InvisibleButton($"##{label}{splineId}_Point_{i}", new float2(10f, 10f));
                // The tooltip with the point's values is hidden while a drag is in progress.
                if (ImGuiDorderenEx.IsItemHovered() && !ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                {
                    ImGui.SetTooltip($"Key:{sp.Key.Value.ToString("F3")}\nValue:{sp.Value.Value.ToString("F3")}\nIn Tangent:{sp.InTangent.Value.ToString("F3")}\nOut Tangent:{sp.OutTangent.Value.ToString("F3")}\n");
                }
                if (ImGuiDorderenEx.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Right))
                {
                    // After a deletion the rest of this iteration is skipped, because points[i]
                    // now refers to a different point or is out of range.
                    points.RemoveAt(i);
                    changed = true;
                    RestorePreviousCursorPosition(buttonScreenPos);
                }
                else
                {
                    var isActive = ImGui.IsItemActive();
                    var isHovered = ImGuiDorderenEx.IsItemHovered();
                    // Tangent handles are shown while the point is held or hovered, or while it is
                    // the remembered selected point.
                    var editingPoint = isActive || isHovered || selectedPoint == points[i];
                    var isDragging = isActive && ImGui.IsMouseDragging(ImGuiMouseButton.Left);
                    if (isDragging)
                    {
                        // A drag places the point at the absolute mouse position in data space,
                        // clamped to the allowed ranges, rather than adding the mouse delta.
                        var mousePos = ScreenToData(ImGui.GetMousePos(), dataMin, dataMax, screenSize, screenMin, screenMax);
                        if (clampKeys.HasValue)
                        {
                            mousePos.X = Math.Clamp(mousePos.X, clampKeys.Value.X, clampKeys.Value.Y);
                        }
                        if (clampValues.HasValue)
                        {
                            mousePos.Y = Math.Clamp(mousePos.Y, clampValues.Value.X, clampValues.Value.Y);
                        }

                        sp.Key.Value = mousePos.X;
                        sp.Value.Value = mousePos.Y;
                        changed = true;
                    }

                    // Key order is restored only when the drag ends; during the drag the curve is
                    // drawn in the unsorted order.
                    if (ImGui.IsItemDeactivated())
                    {
                        points.Sort();
                    }

                    if (editingPoint)
                    {
                        selectedPoint = points[i];

                        float tangentScale = 0.1f;
                        // Each handle lies along the slope direction, (-1, -in) to the left and
                        // (1, out) to the right. It is scaled by 10% of the view on each axis. In
                        // a 10×2 view, a flat out tangent puts the handle 1 data unit to the
                        // right.
                        var dashIn = tangentScale * (dataMax - dataMin) * float2.Normalize(new float2(-1f, (float)-sp.InTangent.Value));
                        var dashOut = tangentScale * (dataMax - dataMin) * float2.Normalize(new float2(1f, (float)sp.OutTangent.Value));
                        var tangentPointIn = dataPoint + dashIn;
                        var tangentPointOut = dataPoint + dashOut;

                        var tanPosIn = DataToScreen(tangentPointIn, dataMin, dataMax, screenSize, screenMin, screenMax);
                        var tanPosOut = DataToScreen(tangentPointOut, dataMin, dataMax, screenSize, screenMin, screenMax);

                        drawList.AddLine(screenPos, tanPosOut, TangentLineColor, 1.5f);
                        drawList.AddLine(screenPos, tanPosIn, TangentLineColor, 1.5f);
                        ImGui.SetCursorScreenPos(tanPosIn - new float2(4f, 4f));

                        ImGui.SetNextItemAllowOverlap();
                        ImGui.InvisibleButton($"##{label}{splineId}_InTan_{i}", new float2(8f, 8f));
                        drawList.AddCircleFilled(tanPosIn, 4f, TangentPointColor);

                        if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                        {
                            var mousePos = ScreenToData(ImGui.GetMousePos(), dataMin, dataMax, screenSize, screenMin, screenMax);
                            var newTangent = (mousePos - dataPoint);
                            // The slope is the handle's offset dy/dx, measured leftward. For an
                            // offset of (-2, -1) this gives 0.5. The 1e-5 floor keeps the
                            // denominator positive, so dragging the handle past the point does not
                            // divide by zero or flip the sign.
                            sp.InTangent.Value = -newTangent.Y / Math.Max(-newTangent.X, 1e-5f);
                            changed = true;
                        }

                        ImGui.SetCursorScreenPos(tanPosOut - new float2(4f, 4f));
                        ImGui.SetNextItemAllowOverlap();
                        ImGui.InvisibleButton($"##{label}{splineId}_OutTan_{i}", new float2(8f, 8f));
                        drawList.AddCircleFilled(tanPosOut, 4f, TangentPointColor);

                        if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                        {
                            var mousePos = ScreenToData(ImGui.GetMousePos(), dataMin, dataMax, screenSize, screenMin, screenMax);
                            var newTangent = (mousePos - dataPoint);
                            // Same as for the in tangent, but measured rightward: an offset of (2,
                            // 1) gives a slope of 0.5.
                            sp.OutTangent.Value = newTangent.Y / Math.Max(newTangent.X, 1e-5f);
                            changed = true;
                        }
                    }

                    RestorePreviousCursorPosition(buttonScreenPos);
                }
            }

            // The cursor is moved to the canvas's bottom-left corner and a zero-size item is
            // submitted. This makes the layout continue below the canvas, wherever the point
            // buttons left the cursor.
            ImGui.SetCursorScreenPos(new float2(screenMin.X, screenMax.Y));
            ImGui.Dummy(new float2(0f, 0f));
        }

        private static void RestorePreviousCursorPosition(float2 previousCursorPosition)
        {
            ImGui.SetCursorScreenPos(previousCursorPosition);
        }

        private static float2 DataToScreen(float2 dataPosition, float2 dataMin, float2 dataMax, float2 size, float2 screenMin, float2 screenMax)
        {
            // Linear map with Y flipped. For a view x in [0,4], a 400 px width and screenMin.X =
            // 100, x = 1 maps to screen x 200. A zero-width view is avoided because view sizes are
            // clamped or defaulted to positive values.
            var normalized = (dataPosition - dataMin) / (dataMax - dataMin);
            return new float2(screenMin.X + normalized.X * size.X, screenMax.Y - normalized.Y * size.Y);
        }

        private static float2 ScreenToData(float2 screenPos, float2 dataMin, float2 dataMax, float2 screenSize, float2 screenMin, float2 screenMax)
        {
            // This is the inverse of DataToScreen, including the Y flip.
            var normalX = (screenPos.X - screenMin.X) / screenSize.X;
            var normalY = (screenMax.Y - screenPos.Y) / screenSize.Y;

            return new float2(
                dataMin.X + normalX * (dataMax.X - dataMin.X),
                dataMin.Y + normalY * (dataMax.Y - dataMin.Y)
            );
        }

        private static void FindSplineDataBounds(List<SplinePoint> splinePoints, PlotState state, float2? clampKeys = null, float2? clampValues = null)
        {
            // The starting extremes let the first point set both min and max. With no points and
            // no clamps, the centre becomes 0 and the size becomes -infinity, which falls back to
            // 1, giving a view of [-0.5, 0.5] on both axes.
            float2 min = new float2(float.MaxValue);
            float2 max = new float2(float.MinValue);
            for (int i = 0; i < splinePoints.Count; i++)
            {
                var point = new float2((float)splinePoints[i].Key, (float)splinePoints[i].Value);
                min = float2.Min(point, min);
                max = float2.Max(point, max);

                if (i < splinePoints.Count - 1)
                {
                    var nextPoint = splinePoints[i + 1];
                    var nextX = (float)nextPoint.Key.Value;
                    var nextY = (float)nextPoint.Value.Value;
                    var dx = nextX - point.X;
                    // The Y values of the Bezier control points are included because the curve
                    // stays inside their hull, so overshoot stays in view. X needs no widening,
                    // since those control points lie between the two keys when dx is not negative.
                    var controlPoint1Y = point.Y + dx * (float)splinePoints[i].OutTangent.Value / 3f;
                    var controlPoint2Y = nextY - dx * (float)nextPoint.InTangent.Value / 3f;
                    min.Y = Math.Min(min.Y, Math.Min(controlPoint1Y, controlPoint2Y));
                    max.Y = Math.Max(max.Y, Math.Max(controlPoint1Y, controlPoint2Y));
                }
            }

            // Clamp ranges can only widen the view, so the whole allowed range is visible at
            // first.
            if (clampKeys.HasValue)
            {
                min.X = Math.Min(min.X, clampKeys.Value.X);
                max.X = Math.Max(max.X, clampKeys.Value.Y);
            }
            if (clampValues.HasValue)
            {
                min.Y = Math.Min(min.Y, clampValues.Value.X);
                max.Y = Math.Max(max.Y, clampValues.Value.Y);
            }

            var center = 0.5f * (max + min);
            // This adds 20% padding. For min (0,0) and max (10,2), Min is (-1,-0.2) and Max is
            // (11,2.2). A zero-size or NaN axis, such as a single point, falls back to a size of
            // 1.
            var size = 1.2f * (max - min);
            if (!(size.X > 0f)) size.X = 1f;
            if (!(size.Y > 0f)) size.Y = 1f;
            state.Min = center - 0.5f * size;
            state.Max = center + 0.5f * size;
            state.DataSize = size;
        }

        private static void DrawGridLines(float2 dataMin, float2 dataMax, ImDrawListPtr drawList, float2 screenSize, float2 screenMin, float2 screenMax, int gridDivisions = 3, float? xGridStep = null)
        {
            var span = dataMax - dataMin;
            float gridStepX = xGridStep ?? GetGridStepSize(span.X, gridDivisions);
            // The first line is at the largest multiple of the step that is at or below dataMin.X;
            // it may sit left of the canvas, where clipping hides it.
            var tempGridX = MathF.Floor(dataMin.X / gridStepX) * gridStepX;
            for (float x = tempGridX; x <= dataMax.X; x += gridStepX)
            {
                var t = (x - dataMin.X) / span.X;
                var screenX = screenMin.X + t * screenSize.X;
                var p1 = new float2(screenX, screenMin.Y);
                var p2 = new float2(screenX, screenMax.Y);
                drawList.AddLine(p1, p2, GridLineColor, 1f);
                var labelPos = new float2(screenX + 2, screenMax.Y - 18);
                drawList.AddText(labelPos, GridLineColor, x.ToString("0.##"));
            }

            var gridStepY = GetGridStepSize(span.Y, gridDivisions);
            var firstLine = MathF.Floor(dataMin.Y / gridStepY) * gridStepY;
            for (float y = firstLine; y <= dataMax.Y; y += gridStepY)
            {
                var t = (y - dataMin.Y) / span.Y;
                var screenY = screenMax.Y - t * screenSize.Y;
                var p1 = new float2(screenMin.X, screenY);
                var p2 = new float2(screenMax.X, screenY);
                drawList.AddLine(p1, p2, GridLineColor, 1f);
                var labelPos = new float2(screenMin.X + 2, screenY - 12);
                drawList.AddText(labelPos, GridLineColor, y.ToString("0.##"));
            }
        }

        static float GetGridStepSize(float span, int divisions)
        {
            // Returns the largest power of two not above span/divisions. A span of 10 gives 2, and
            // a span of 12 gives 4, so each axis shows between 3 and 6 grid intervals.
            return MathF.Pow(2, MathF.Floor(MathF.Log2(span / divisions)));
        }

        /// <summary>
        /// Min and Max bound the visible data area and DataSize is their difference; pan, zoom and
        /// refitting each keep Max equal to Min plus DataSize.
        /// </summary>
        private class PlotState
        {
            public float2 Min;
            public float2 Max;
            public float2 DataSize;
        }
    }
}
