using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// What the editor is currently focused on. Every dataflow that asks "what is selected /
    /// where is it / where is its chrome" goes through this abstraction so canvases, components,
    /// rects, and multi-selections share one render, click, and gizmo path.
    /// </summary>
    public abstract class EditorTarget
    {
        /// <summary>Owning canvas — for parent walks (e.g. component chevron needs its canvas).</summary>
        public abstract GaugeCanvas Canvas { get; }

        /// <summary>The gauge object that single-target operations should act on (e.g. binding).</summary>
        public abstract object? UnderlyingObject { get; }

        /// <summary>
        /// The float4 is (minX, minY, maxX, maxY) in screen pixels, main viewport position
        /// included; ApplyScreenRect takes the same layout.
        /// </summary>
        public abstract float4 GetScreenRect();
        public abstract float2 GetPivotScreen();
        public abstract float2 GetAnchorScreen();

        /// <summary>Parent target, or null at the top of the hierarchy (canvas).</summary>
        public abstract EditorTarget? GetParent();

        /// <summary>Replace this target's bounds with the supplied screen rect (drag / corner / edge resize).</summary>
        public abstract void ApplyScreenRect(float4 newRect);
    }

    /// <summary>Whole-canvas selection.</summary>
    public sealed class CanvasTarget : EditorTarget
    {
        public override GaugeCanvas Canvas { get; }
        public override object? UnderlyingObject => Canvas;

        public CanvasTarget(GaugeCanvas canvas) => Canvas = canvas;

        public override float4 GetScreenRect()
        {
            float2 origin = ImGui.GetMainViewport().Pos + Canvas.GetPixelsMin();
            float2 size = Canvas.GetPixelsSize();
            return new float4(origin.X, origin.Y, origin.X + size.X, origin.Y + size.Y);
        }

        public override float2 GetPivotScreen()
        {
            float2 origin = ImGui.GetMainViewport().Pos + Canvas.GetPixelsMin();
            float2 size = Canvas.GetPixelsSize();
            return origin + Canvas.Pivot.ToUv() * size;
        }

        public override float2 GetAnchorScreen()
        {
            float2 windowSize = float2.Unpack(Program.GetWindow().Size);
            float2 anchorPx = Canvas.Anchor.ToUv(windowSize);
            return ImGui.GetMainViewport().Pos + anchorPx * windowSize;
        }

        public override EditorTarget? GetParent() => null;

        public override void ApplyScreenRect(float4 newRect)
        {
            float2 windowSize = float2.Unpack(Program.GetWindow().Size);
            // A zero-area window would make the UV conversions below divide by zero, so the resize
            // is dropped.
            if (windowSize.X <= 0f || windowSize.Y <= 0f) return;

            float2 viewportPos = ImGui.GetMainViewport().Pos;
            float2 origin     = new(newRect.X, newRect.Y);
            float2 newSize    = new(newRect.Z - newRect.X, newRect.W - newRect.Y);

            // Capture before we overwrite Size — needed for the child rebase below.
            float2 oldPixelSize = Canvas.RenderResolution;

            // Write size first so the offset below is computed against the new size.
            float2 newSizeUnscaled = newSize / GameSettings.GetGaugeScale();
            float2 newSizeUv = ScreenReference.PixelsToUv(newSizeUnscaled);
            SetReferencePixels(Canvas.Size, newSizeUv, newSizeUnscaled);
            Canvas.Size.OnDataLoad(Mod.Empty);

            // When ScaleChildrenOnResize is off, rebase each component's size and offset
            // so their absolute pixel values are preserved across the resize.
            if (!GaugeEditor.ScaleChildrenOnResize && oldPixelSize.X > 0f && oldPixelSize.Y > 0f &&
                (MathF.Abs(oldPixelSize.X - newSize.X) > 0.0001f || MathF.Abs(oldPixelSize.Y - newSize.Y) > 0.0001f))
            {
                foreach (var c in Canvas.Components)
                {
                    var childPixels = c.Size.ToPixels(oldPixelSize);
                    // Example: canvas from 400 to 800 px wide, a 100 px child becomes 0.125 of the
                    // new width, still 100 px.
                    c.Size = UvReference.FromWindow(newSize, childPixels);
                    c.Size.OnDataLoad(Mod.Empty);

                    var offsetPx = c.Offset.ToPixels(oldPixelSize);
                    c.Offset = UvReference.FromWindow(newSize, offsetPx);
                    c.Offset.OnDataLoad(Mod.Empty);
                }
            }

            float2 anchorUv  = Canvas.Anchor.ToUv();
            float2 pivotUv   = Canvas.Pivot.ToUv();

            float2 originRel     = origin - viewportPos;
            // Example: window 1920 wide, anchor 0.5, pivot 0.5, new width 200, left edge 860 with
            // the viewport at 0: 860 - 960 + 100 = 0, a centred canvas.
            float2 newOffsetPx   = originRel - anchorUv * windowSize + pivotUv * newSize;
            float2 newOffsetUv   = ScreenReference.PixelsToUv(newOffsetPx);

            SetReferencePixels(Canvas.Offset, newOffsetUv, newOffsetPx);
            Canvas.Offset.OnDataLoad(Mod.Empty);

            Canvas.OnDataLoad(Mod.Empty);
            Canvas.EditorRebuildTransform();
            Canvas.MarkEditorWindowDirty();
        }

        private static void SetReferencePixels(ScreenReference reference, float2 uv, float2 pixels)
        {
            // UV references store fractions and all others raw pixels, so each gets the matching
            // value.
            if (reference is UvReference)
            {
                reference.X = uv.X;
                reference.Y = uv.Y;
            }
            else
            {
                reference.X = pixels.X;
                reference.Y = pixels.Y;
            }
        }
    }

    /// <summary>Per-component selection — drag/resize move the component within its canvas.</summary>
    public sealed class ComponentTarget : EditorTarget
    {
        public override GaugeCanvas Canvas { get; }
        public override object? UnderlyingObject => Component;
        public GaugeComponent Component { get; }

        public ComponentTarget(GaugeCanvas canvas, GaugeComponent component)
        {
            Canvas = canvas;
            Component = component;
        }

        public override float4 GetScreenRect()
        {
            var rect = new CanvasRect(Component);
            return new float4(rect.TopLeft.X, rect.TopLeft.Y, rect.TopLeft.X + rect.Size.X, rect.TopLeft.Y + rect.Size.Y);
        }

        public override float2 GetPivotScreen()
        {
            var rect = new CanvasRect(Component);
            float2 pivotUv = Component.Pivot.ToUv(Canvas.GetPixelsSize());
            return rect.TopLeft + pivotUv * rect.Size;
        }

        public override float2 GetAnchorScreen()
        {
            float2 canvasSize = Canvas.GetPixelsSize();
            float2 canvasTopLeft = ImGui.GetMainViewport().Pos + Canvas.GetPixelsMin();
            float2 anchorUv = Component.Anchor.ToUv(canvasSize);
            return canvasTopLeft + anchorUv * canvasSize;
        }

        /// <summary>
        /// Returns a new instance per call; compare targets through UnderlyingObject, not by
        /// reference.
        /// </summary>
        public override EditorTarget? GetParent() => new CanvasTarget(Canvas);

        public override void ApplyScreenRect(float4 newRect)
        {
            // GetPixelsMin excludes the viewport position, which is subtracted from the origin
            // separately below.
            float2 canvasTopLeft = Canvas.GetPixelsMin();
            float2 canvasSize = Canvas.GetPixelsSize();

            // A zero-area canvas would divide by zero in the UV conversions.
            if (canvasSize.X <= 0f || canvasSize.Y <= 0f) return;

            float2 origin = new(newRect.X, newRect.Y);
            float2 newSize = new(newRect.Z - newRect.X, newRect.W - newRect.Y);

            // Capture before we write Size — used to rebase child rects below.
            float2 oldPixelSize = Component.Size.ToPixels(canvasSize);

            // Size and Offset are replaced by UV references, so a previously pixel-based reference
            // is converted.
            Component.Size = UvReference.FromWindow(canvasSize, newSize);
            Component.Size.OnDataLoad(Mod.Empty);

            // Recompute offset so that originRel == anchorUv*canvasSize + offsetPx - pivotUv*newSize.
            float2 viewportPos = ImGui.GetMainViewport().Pos;
            float2 anchorUv = Component.Anchor.ToUv(canvasSize);
            float2 pivotUv = Component.Pivot.ToUv(canvasSize);
            float2 pivotComp = pivotUv * newSize;

            float2 originRel = origin - viewportPos;
            float2 offsetPx = originRel - canvasTopLeft - anchorUv * canvasSize + pivotComp;

            // Example: canvas 400 px wide at x 50, anchor and pivot 0, new left edge 150: offset
            // 100 px, stored as 0.25.
            float2 newOffsetUv = offsetPx / canvasSize;
            Component.Offset = new UvReference(newOffsetUv.X, newOffsetUv.Y);
            Component.Offset.OnDataLoad(Mod.Empty);

            // Runs last, with the size captured before the write, so child rects are rebased from
            // the old size to the new one.
            GaugeEditor.ReflowComponentChildren(Component, oldPixelSize, newSize);
        }
    }
}
