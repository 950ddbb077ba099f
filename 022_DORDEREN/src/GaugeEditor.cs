using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN
{
    /// <summary>
    /// Centralized state and selection management for the gauge editor.
    /// Tracks the current selection, hover target, and provides the core API
    /// for other editor systems (gizmos, panels) to interact with.
    /// </summary>
    public static class GaugeEditor
    {
        #region State

        /// <summary>
        /// When false, resizing a canvas or component rebases its children so they keep their pixel
        /// size; when true they stretch with the parent.
        /// </summary>
        public static bool ScaleChildrenOnResize = false;
        public static bool ShowAnchor = true;
        public static bool ShowPivot = true;
        public static bool ShowMove = true;

        public static EditorTarget? CurrentTarget { get; private set; }
        public static EditorTarget? HoverTarget { get; private set; }
        public static EditorTarget? SelectionAnchor { get; private set; }

        /// <summary>
        /// Grid step; zero or negative disables snapping.
        /// </summary>
        public static int GridSnap = 0;

        /// <summary>
        /// MathF.Round rounds halves to even: with GridSnap 8, 13 becomes 16 and 12 becomes 16 (1.5
        /// to 2), but 4 becomes 0 (0.5 to 0).
        /// </summary>
        public static float SnapToGrid(float v) =>
            GridSnap > 0 ? MathF.Round(v / GridSnap) * GridSnap : v;

        public static float2 SnapToGrid(float2 v) =>
            GridSnap > 0 ? new float2(SnapToGrid(v.X), SnapToGrid(v.Y)) : v;

        #endregion

        #region Derived selection accessors

        public static GaugeCanvas? SelectedCanvas => CurrentTarget?.Canvas;

        /// <summary>
        /// A rect selection also yields its owning component; canvas and multi selections yield
        /// null.
        /// </summary>
        public static GaugeComponent? SelectedComponent => CurrentTarget switch
        {
            ComponentTarget ct => ct.Component,
            RectTarget rt => rt.Component,
            _ => null,
        };

        public static GaugeRectReference? SelectedRect => CurrentTarget is RectTarget rt ? rt.Rect : null;

        public static GaugeCanvas? HoveredCanvas => HoverTarget?.Canvas;

        public static GaugeComponent? HoveredComponent => HoverTarget switch
        {
            ComponentTarget ct => ct.Component,
            RectTarget rt => rt.Component,
            _ => null,
        };

        public static GaugeRectReference? HoveredRect => HoverTarget is RectTarget rt ? rt.Rect : null;

        public static bool IsEditing => GaugeCanvas.EditorMode != CanvasEditorMode.None;

        public static bool HasSelection => CurrentTarget != null;

        #endregion

        #region Hit testing

        /// <summary>
        /// Recompute the hover target based on cursor UV inside <paramref name="canvas"/>.
        /// Returns true if the cursor is over something selectable (gauge component / rect).
        /// </summary>
        public static bool UpdateHover(GaugeCanvas canvas, float2 canvasUv)
        {
            // In Canvas mode the whole canvas becomes the hover target, yet false is returned
            // because no component or rect is the hit.
            if (GaugeCanvas.EditorMode == CanvasEditorMode.Canvas)
            {
                HoverTarget = new CanvasTarget(canvas);
                return false;
            }

            var component = HitTestComponent(canvas, canvasUv);

            if (component == null)
            {
                HoverTarget = null;
                return false;
            }

            // In Rect mode a cursor over a component but over none of its rects falls back to
            // hovering the component.
            if (GaugeCanvas.EditorMode == CanvasEditorMode.Rect)
            {
                var local = component.GetLocalUv(canvasUv);
                var rect = HitTestRect(component, local);

                HoverTarget = rect != null
                    ? new RectTarget(canvas, component, rect)
                    : new ComponentTarget(canvas, component);
            }
            else
            {
                HoverTarget = new ComponentTarget(canvas, component);
            }

            return true;
        }

        /// <summary>
        /// Apply hover/click semantics to the given target.
        /// Plain click selects (or clears if <paramref name="target"/> is null).
        /// Shift+click does a range-select between the anchor and the new target within the same parent.
        /// Ctrl+click toggles the target within a multi-selection.
        /// </summary>
        public static void HandleClick(EditorTarget? target, bool shift, bool ctrl)
        {
            if (target == null)
            {
                ClearSelection();
                return;
            }

            // Shift takes precedence when both modifiers are held.
            if (shift)
                RangeSelect(target);
            else if (ctrl)
                ToggleInSelection(target);
            else
                Select(target);
        }

        #endregion

        #region Selection

        /// <summary>
        /// Set the selection from a (canvas, component?, rect?) triple. The most specific
        /// non-null level is selected; a null canvas clears the selection.
        /// </summary>
        public static void Select(GaugeCanvas? canvas, GaugeComponent? component = null, GaugeRectReference? rect = null)
        {
            if (canvas == null)
            {
                ClearSelection();
                return;
            }

            // A rect passed without a component is ignored and the canvas is selected instead.
            if (rect != null && component != null)
                Select(new RectTarget(canvas, component, rect));
            else if (component != null)
                Select(new ComponentTarget(canvas, component));
            else
                Select(new CanvasTarget(canvas));
        }

        /// <summary>Replace the selection with a single target. Canonical entry point.</summary>
        public static void Select(EditorTarget target)
        {
            // Every plain select resets the range anchor to the new target.
            CurrentTarget = target;
            SelectionAnchor = target;
        }

        /// <summary>
        /// Ctrl+click: add the target to the selection if absent, remove if present.
        /// If the existing selection has a different parent, replace it (no silent drops).
        /// </summary>
        public static void ToggleInSelection(EditorTarget target)
        {
            if (CurrentTarget == null)
            {
                Select(target);
                return;
            }

            if (CurrentTarget is MultiTarget multi)
            {
                if (multi.Contains(target))
                {
                    multi.Remove(target);

                    // A multi with one member left collapses back to that single target.
                    if (multi.Count == 0)
                        CurrentTarget = null;
                    else if (multi.Count == 1)
                        CurrentTarget = multi.Members[0];

                    // Anchor intentionally preserved across removal.
                    return;
                }

                // When Add refuses the target, the selection is replaced rather than left
                // unchanged.
                if (multi.Add(target))
                    return;

                Select(target);
                return;
            }

            // Ctrl+click on the same already-selected target deselects it.
            if (CurrentTarget.UnderlyingObject == target.UnderlyingObject)
            {
                // The anchor is kept, so a later Shift+click still ranges from it.
                CurrentTarget = null;
                return;
            }

            // Two single targets merge into a multi only when they share a parent; otherwise the
            // new target replaces the old one.
            if (MultiTarget.ShareParent(CurrentTarget, target))
            {
                CurrentTarget = new MultiTarget([CurrentTarget, target]);
                return;
            }

            Select(target);
        }

        /// <summary>
        /// Shift+click: select the contiguous range between <see cref="SelectionAnchor"/> and <paramref name="endpoint"/>.
        /// Falls back to a plain select when the anchor and endpoint are unrelated.
        /// </summary>
        public static void RangeSelect(EditorTarget endpoint)
        {
            // A range needs an anchor and endpoint of the same target kind under one parent. The
            // anchor is never moved here, so repeated Shift+clicks all range from the same start.
            if (SelectionAnchor == null ||
                SelectionAnchor.GetType() != endpoint.GetType() ||
                !MultiTarget.ShareParent(SelectionAnchor, endpoint))
            {
                Select(endpoint);
                return;
            }

            if (SelectionAnchor is RectTarget anchorRect && endpoint is RectTarget endpointRect)
            {
                var range = BuildRectRange(anchorRect, endpointRect);

                // Null means one of the ends is no longer in the rect list.
                if (range == null)
                    Select(endpoint);
                else
                    CurrentTarget = range;

                return;
            }

            if (SelectionAnchor is ComponentTarget anchorComponent && endpoint is ComponentTarget endpointComponent)
            {
                var range = BuildComponentRange(anchorComponent, endpointComponent);

                if (range == null)
                    Select(endpoint);
                else
                    CurrentTarget = range;

                return;
            }

            Select(endpoint);
        }

        /// <summary>
        /// Build a MultiTarget spanning every rect between the two endpoints in the component's
        /// rect list. Returns null when either endpoint isn't in the list.
        /// </summary>
        private static EditorTarget? BuildRectRange(RectTarget anchor, RectTarget endpoint)
        {
            var rects = anchor.Component.Rects;
            int i = rects.IndexOf(anchor.Rect);
            int j = rects.IndexOf(endpoint.Rect);

            if (i < 0 || j < 0) return null;

            // Order-independent: anchor at index 5 and endpoint at 2 yield rects 2 to 5, four
            // targets.
            if (i > j)
                (i, j) = (j, i);

            // Clicking the anchor itself yields a single target rather than a one-member multi.
            if (i == j) return endpoint;

            var members = new List<EditorTarget>(j - i + 1);

            for (int k = i; k <= j; k++)
                members.Add(new RectTarget(anchor.Canvas, anchor.Component, rects[k]));

            return new MultiTarget(members);
        }

        /// <summary>
        /// Build a MultiTarget spanning every component between the two endpoints in the
        /// parent canvas's component list.
        /// </summary>
        private static EditorTarget? BuildComponentRange(ComponentTarget anchor, ComponentTarget endpoint)
        {
            var components = anchor.Canvas.Components;
            int i = components.IndexOf(anchor.Component);
            int j = components.IndexOf(endpoint.Component);

            if (i < 0 || j < 0) return null;

            if (i > j)
                (i, j
                    ) = (j, i);

            // Same index yields a single target rather than a one-member multi.
            if (i == j) return endpoint;

            var members = new List<EditorTarget>(j - i + 1);

            for (int k = i; k <= j; k++)
                members.Add(new ComponentTarget(anchor.Canvas, components[k]));

            return new MultiTarget(members);
        }

        /// <summary>Is the target (or a member of a multi) currently selected?</summary>
        public static bool IsSelected(object? underlying)
        {
            if (CurrentTarget == null) return false;

            if (CurrentTarget is MultiTarget multi)
            {
                // Reference equality, so only the same instance counts as selected.
                foreach (var m in multi.Members)
                    if (m.UnderlyingObject == underlying)
                        return true;

                return false;
            }

            return CurrentTarget.UnderlyingObject == underlying;
        }

        public static void ClearSelection()
        {
            CurrentTarget = null;
            SelectionAnchor = null;
        }

        public static void ClearHover() => HoverTarget = null;

        /// <summary>Forget any references to <paramref name="canvas"/> (used when a scene unloads).</summary>
        public static void Forget(GaugeCanvas canvas)
        {
            // ClearSelection also drops the anchor.
            if (CurrentTarget?.Canvas == canvas) ClearSelection();
            if (HoverTarget?.Canvas == canvas) ClearHover();
            if (SelectionAnchor?.Canvas == canvas) SelectionAnchor = null;
        }

        /// <summary>
        /// Drop references to <paramref name="underlying"/> from selection/hover/anchor state.
        /// Used by list removal methods that take a raw object reference.
        /// </summary>
        public static void Forget(object underlying)
        {
            if (CurrentTarget is MultiTarget multi)
            {
                // Walks backwards so removals don't shift members still to be visited.
                for (int i = multi.Count - 1; i >= 0; i--)
                {
                    var member = multi.Members[i];
                    if (member.UnderlyingObject == underlying)
                        multi.Remove(member);
                }

                // An emptied multi clears the selection; one survivor collapses to a single
                // target; otherwise the same, now smaller, multi stays.
                CurrentTarget = multi.Count switch
                {
                    0 => null,
                    1 => multi.Members[0],
                    _ => CurrentTarget,
                };
            }
            else if (CurrentTarget != null && CurrentTarget.UnderlyingObject == underlying)
            {
                CurrentTarget = null;
            }

            if (HoverTarget != null && HoverTarget.UnderlyingObject == underlying)
                HoverTarget = null;

            if (SelectionAnchor != null && SelectionAnchor.UnderlyingObject == underlying)
                SelectionAnchor = null;
        }

        /// <summary>
        /// Rescale every child rect of <paramref name="component"/> from the parent's old pixel
        /// size to its new one when <see cref="ScaleChildrenOnResize"/> is false, so the children
        /// keep their absolute size. When true, the call is a no-op.
        /// </summary>
        public static void ReflowComponentChildren(GaugeComponent component, float2 oldPixelSize, float2 newPixelSize)
        {
            if (ScaleChildrenOnResize)
                return;

            // With a non-positive old size there is no pixel size to preserve, so the rects are
            // left as they are.
            if (oldPixelSize.X <= 0f || oldPixelSize.Y <= 0f)
                return;

            if (MathF.Abs(oldPixelSize.X - newPixelSize.X) < 0.0001f &&
                MathF.Abs(oldPixelSize.Y - newPixelSize.Y) < 0.0001f)
                return;

            // Old over new: a parent growing from 200 to 400 px wide gives 0.5, so a child X of
            // 0.25 becomes 0.125, still 50 px.
            float2 scale = oldPixelSize / newPixelSize;

            for (int i = 0; i < component.Rects.Count; i++)
            {
                var rect = component.Rects[i];

                rect.X *= scale.X;
                rect.Z *= scale.X;

                rect.Y *= scale.Y;
                rect.W *= scale.Y;

                rect.Width = double.NaN;
                rect.Height = double.NaN;
                rect.UpdateCache();

                // Pushes the updated rect into the component's instance slot at the same index.
                component.UpdateRectInstance(rect, i);
            }
        }

        private static GaugeComponent? HitTestComponent(GaugeCanvas canvas, float2 canvasUv)
        {
            // Iterate top-down (last-added renders on top).
            for (int i = canvas.Components.Count - 1; i >= 0; i--)
            {
                var c = canvas.Components[i];

                if (c.Contains(canvasUv))
                    return c;
            }

            return null;
        }

        private static GaugeRectReference? HitTestRect(GaugeComponent component, float2 localUv)
        {
            // Iterate top-down so newer rects win the hit test.
            for (int i = component.Rects.Count - 1; i >= 0; i--)
            {
                var rect = component.Rects[i];

                if (rect.Contains(localUv))
                    return rect;
            }

            return null;
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Draw the hover and selection highlights on the foreground draw list.
        /// </summary>
        public static void DrawOverlays()
        {
            var foreground = ImGui.GetForegroundDrawList();

            // The hover outline is drawn only while editing; selection outlines are drawn
            // regardless.
            if (IsEditing && HoverTarget != null)
                DrawOutline(foreground, HoverTarget, DORDERENColor.Orange.AsByte4);

            if (CurrentTarget == null)
                return;

            // Walk the parent chain from the current selection up to the canvas root so the
            // editor visualises the full hierarchy regardless of selection granularity.
            for (var ancestor = CurrentTarget.GetParent(); ancestor != null; ancestor = ancestor.GetParent())
            {
                var color = ancestor is CanvasTarget ? Color.Red.AsByte4 : Color.Blue.AsByte4;
                DrawOutline(foreground, ancestor, color);
            }

            // Drawn after the ancestors and before the magenta outline, so later strokes cover
            // earlier ones where they overlap.
            if (CurrentTarget is MultiTarget multi)
            {
                var memberColor = new byte4(255, 0, 255, 128);

                foreach (var member in multi.Members)
                    DrawOutline(foreground, member, memberColor);
            }

            // Two stroked outlines (regular + 1px inset) to get a ~2px stroke.
            DrawOutline(foreground, CurrentTarget, Color.Magenta.AsByte4);
            DrawOutline(foreground, CurrentTarget, Color.Magenta.AsByte4, inset: 1f);
        }

        /// <summary>
        /// Stroke an axis-aligned rect around <paramref name="target"/>'s screen rect.
        /// <paramref name="inset"/> shrinks the rect inward on every side — used for the cheap
        /// double-stroke that approximates a thicker line.
        /// </summary>
        private static void DrawOutline(ImDrawListPtr drawList, EditorTarget target, byte4 color, float inset = 0f)
        {
            var rect = target.GetScreenRect();
            // The same inset applies to both corners: inset 1 moves the min corner by (+1, +1) and
            // the max corner by (-1, -1).
            var offset = new float2(inset);

            drawList.AddRect(
                new float2(rect.X, rect.Y) + offset,
                new float2(rect.Z, rect.W) - offset,
                color);
        }

        #endregion

        #region Component options

        /// <summary>
        /// Every concrete <see cref="GaugeBinding"/> type as a binding option, plus a leading "None".
        /// </summary>
        public static readonly List<GaugeBindingOption> GaugeBindingOptions = [];

        /// <summary>
        /// Keyed by the requested base type; entries are never invalidated.
        /// </summary>
        private static readonly Dictionary<Type, List<GaugeBindingOption>> _bindingOptionsByBase = new();

        /// <summary>
        /// Subset of <see cref="GaugeBindingOptions"/> assignable to <paramref name="baseType"/>
        /// (the "None" entry is always kept), cached per base type.
        /// </summary>
        public static List<GaugeBindingOption> GetBindingOptionsFor(Type baseType)
        {
            // Lists are cached on first request and never rebuilt, so this must run after
            // Initialize has filled GaugeBindingOptions.
            if (_bindingOptionsByBase.TryGetValue(baseType, out var cached))
                return cached;

            var filtered = new List<GaugeBindingOption>();

            foreach (var option in GaugeBindingOptions)
            {
                // The null "None" option passes every filter.
                if (option.Type == null || baseType.IsAssignableFrom(option.Type))
                    filtered.Add(option);
            }

            _bindingOptionsByBase[baseType] = filtered;
            return filtered;
        }

        /// <summary>
        /// Rects that can also be added from the editor, with some special "default" settings.
        /// </summary>
        public static List<GaugeRectReference> RectTypes = [
            new GaugeRectReference(),
                new GaugeBoxReference(),
                new GaugeButtonReference(),
                new GaugeCharacterReference(),
                new GaugeDigitReference(),
                new GaugeLabelReference(),
            ];

        public static readonly List<GaugeShaderReference> FragmentShaders = [];
        public static readonly List<GaugeShaderReference> VertexShaders = [];

        public static void Initialize()
        {
            // Sort the gauge shaders into the vertex and fragment lists.
            var modShaders = ModLibrary.AllShaders.GetList();
            // Each call appends, so running Initialize twice duplicates every shader and binding
            // option.
            foreach (var modShader in modShaders)
            {
                if (modShader is not GaugeShaderReference shader)
                    continue;

                switch (shader.Stage)
                {
                    case VkShaderStageFlags.Vertex:
                        VertexShaders.Add(shader);
                        break;
                    case VkShaderStageFlags.Fragment:
                        FragmentShaders.Add(shader);
                        break;
                    default:
                        // Any gauge shader whose stage is neither vertex nor fragment aborts
                        // initialization.
                        throw new NotImplementedException($"Unknown shader stage: {shader.Stage}");
                }
            }

            // Only the assembly that defines GaugeBinding is scanned, and option order follows
            // GetTypes.
            var allBindings = typeof(GaugeBinding).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(GaugeBinding).IsAssignableFrom(t))
                .ToArray();

            // Option for "no binding" plus every concrete GaugeBinding.
            // Filtering for the picker is done at display time (see
            // GetBindingOptionsFor) so GaugeBindingOptions stays a flat list.
            GaugeBindingOptions.Add(new GaugeBindingOption(null));

            foreach (var bindingType in allBindings)
                GaugeBindingOptions.Add(new GaugeBindingOption(bindingType));
        }

        #endregion
    }
}
