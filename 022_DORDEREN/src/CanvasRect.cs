/*
 * Turns a gauge component's anchor, size, offset and pivot references into pixel geometry. Each
 * field is computed on its own at construction, from the component's canvas pixel origin and size.
 * Size is the canvas size scaled by the component's size uv. The pivot uv is scaled by that size
 * and subtracted, so the pivot point lands exactly at anchor plus offset. GetOffsetFromTopLeft
 * runs the same formula backwards to recover an offset from a given top-left.
 */
using System.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Resolved on-screen rectangle of a gauge component, computed from its
/// anchor/size/offset/pivot references.
/// </summary>
public struct CanvasRect(GaugeComponent component)
{
    // minX, minY, maxX, maxY of the element in ImGui screen pixels.
    public float4 Rect = ComputePositionAndSize(component);

    // The element's size in ImGui screen pixels.
    public float2 Size = ComputeSize(component);

    // The element's pivot/origin point in ImGui screen pixels.
    public float2 Pivot = ComputePivot(component);

    // Top-left of this component relative to the main viewport.
    public float2 ComponentMin = ComputeComponentMin(component);

    // Element's top-left corner in ImGui screen pixels.
    public float2 TopLeft = ComputeTopLeft(component);

    /// <summary>
    /// Inverts ComputeTopLeft. It removes the viewport origin, the canvas origin and the anchor,
    /// adds the pivot back, then divides by the canvas size, so the returned offset is a fraction
    /// of canvas pixels rather than a pixel count.
    /// </summary>
    public static UvReference GetOffsetFromTopLeft(GaugeComponent component, float2 actualTopLeft)
    {
        var viewportPos = ImGui.GetMainViewport().Pos;
        var gaugeWindowPixelsMin = component.Canvas.GetPixelsMin();
        var gaugeWindowPixelsSize = component.Canvas.GetPixelsSize();
        var size = gaugeWindowPixelsSize * component.Size.ToUv(gaugeWindowPixelsSize);
        var specifiedPivotPx = component.Pivot.ToUv(gaugeWindowPixelsSize) * size;
        var anchorUv = component.Anchor.ToUv(gaugeWindowPixelsSize);

        var abs = actualTopLeft - viewportPos;
        var offset = (abs - gaugeWindowPixelsMin - anchorUv * gaugeWindowPixelsSize + specifiedPivotPx) / gaugeWindowPixelsSize;
        return new(offset.X, offset.Y);
    }

    /// <summary>
    /// Same sum as ComputeTopLeft, but without the main viewport position term.
    /// </summary>
    static float2 ComputeComponentMin(GaugeComponent component)
    {
        var gaugeWindowPixelsSize = component.Canvas.GetPixelsSize();
        var size = gaugeWindowPixelsSize * component.Size.ToUv(gaugeWindowPixelsSize);
        var specifiedPivotPx = component.Pivot.ToUv(gaugeWindowPixelsSize) * size;

        return component.Canvas.GetPixelsMin()
            + component.Anchor.ToUv(gaugeWindowPixelsSize) * gaugeWindowPixelsSize
            + component.Offset.ToPixels(gaugeWindowPixelsSize) - specifiedPivotPx;
    }

    /// <summary>
    /// Adding the pivot pixels back cancels their earlier subtraction, leaving viewport + canvas
    /// min + anchor + offset, the point the pivot is pinned to.
    /// </summary>
    static float2 ComputePivot(GaugeComponent component)
    {
        var viewportPos = ImGui.GetMainViewport().Pos;
        var gaugeWindowPixelsMin = component.Canvas.GetPixelsMin();
        var gaugeWindowPixelsSize = component.Canvas.GetPixelsSize();
        var size = gaugeWindowPixelsSize * component.Size.ToUv(gaugeWindowPixelsSize);
        var specifiedPivotPx = component.Pivot.ToUv(gaugeWindowPixelsSize) * size;
        var nonRotatedMin = viewportPos + gaugeWindowPixelsMin + component.Anchor.ToUv(gaugeWindowPixelsSize)
            * gaugeWindowPixelsSize + component.Offset.ToPixels(gaugeWindowPixelsSize) - specifiedPivotPx;

        return nonRotatedMin + specifiedPivotPx;
    }

    static float2 ComputeSize(GaugeComponent component)
    {
        var gaugeWindowPixelsSize = component.Canvas.GetPixelsSize();
        return gaugeWindowPixelsSize * component.Size.ToUv(gaugeWindowPixelsSize);
    }

    static float2 ComputeTopLeft(GaugeComponent component)
    {
        var viewportPos = ImGui.GetMainViewport().Pos;
        var gaugeWindowPixelsMin = component.Canvas.GetPixelsMin();
        var gaugeWindowPixelsSize = component.Canvas.GetPixelsSize();
        var size = gaugeWindowPixelsSize * component.Size.ToUv(gaugeWindowPixelsSize);
        var specifiedPivotPx = component.Pivot.ToUv(gaugeWindowPixelsSize) * size;

        // Example with the viewport at (0,0), canvas min (100,50), canvas size (800,600), size uv
        // (0.25,0.1), pivot (0.5,0.5), anchor (0.5,0) and offset (10,20) px: size is (200,60) and
        // pivot px is (100,30), so top-left is (100+400+10-100, 50+0+20-30) = (410,40).
        return viewportPos + gaugeWindowPixelsMin + component.Anchor.ToUv(gaugeWindowPixelsSize)
            * gaugeWindowPixelsSize + component.Offset.ToPixels(gaugeWindowPixelsSize) - specifiedPivotPx;
    }

    static float4 ComputePositionAndSize(GaugeComponent component)
    {
        var positionMin = ComputeTopLeft(component);
        var size = ComputeSize(component);

        // Packs min then max corners; with the example above this gives (410,40,610,100).
        return new(
            positionMin.X,
            positionMin.Y,
            positionMin.X + size.X,
            positionMin.Y + size.Y
        );
    }
}
