using Ellatix.Numerics;

namespace DORDEREN
{

// GaugeRectReference-backed target.
// Drag writes x/y/z/w normalised UVs and calls UpdateCache so the rect re-resolves.
public sealed class RectTarget : EditorTarget
{
    public override GaugeCanvas Canvas { get; }
    public override object UnderlyingObject => Rect;

    public GaugeComponent Component { get; }
    public GaugeRectReference Rect { get; }

    public RectTarget(GaugeCanvas canvas, GaugeComponent component, GaugeRectReference rect)
    {
        Canvas = canvas;
        Component = component;
        Rect = rect;
    }

    /// <summary>
    /// X/Y and Z/W are the top-left and bottom-right corners as UVs of the component's CanvasRect.
    /// For example, a rect at (10,20) of size 200x100 with X=0.25 puts the left edge at 10 +
    /// 0.25*200 = 60.
    /// </summary>
    public override float4 GetScreenRect()
    {
        CanvasRect cr = new(Component);
        float2 tl = cr.TopLeft + cr.Size * new float2((float)Rect.X, (float)Rect.Y);
        float2 br = cr.TopLeft + cr.Size * new float2((float)Rect.Z, (float)Rect.W);
        return new float4(tl.X, tl.Y, br.X, br.Y);
    }

    public override float2 GetPivotScreen()
    {
        CanvasRect cr = new(Component);
        // The pivot handle of a rect sits at the midpoint of its two corners.
        float2 p = new((float)(Rect.X + Rect.Z) * 0.5f, (float)(Rect.Y + Rect.W) * 0.5f);
        return cr.TopLeft + p * cr.Size;
    }

    public override float2 GetAnchorScreen()
    {
        CanvasRect cr = new(Component);
        return cr.TopLeft + cr.Size * new float2((float)Rect.X, (float)Rect.Y);
    }

    public override EditorTarget GetParent()
    {
        return new ComponentTarget(Canvas, Component);
    }

    public override void ApplyScreenRect(float4 newRect)
    {
        int rectIndex = Component.Rects.IndexOf(Rect);
        // A rect that is no longer in the component's list is left untouched, because
        // UpdateRectInstance needs its index.
        if (rectIndex < 0) return;
        CanvasRect cr = new(Component);
        float2 size = cr.Size;
        // A zero or negative component size would divide by zero in the normalisation below.
        if (size.X <= 0.0f || size.Y <= 0.0f) return;
        float2 tl = new(newRect.X, newRect.Y);
        float2 br = new(newRect.Z, newRect.W);
        // This is the inverse of GetScreenRect: subtract the top-left, then divide by the size.
        float2 normTl = (tl - cr.TopLeft) / size;
        float2 normBr = (br - cr.TopLeft) / size;
        Rect.X = normTl.X;
        Rect.Y = normTl.Y;
        Rect.Z = normBr.X;
        Rect.W = normBr.Y;
        // Clear Rect.Width / Rect.Height — those act as size override
        // and if non-NaN mask the dragged z/w.
        Rect.Width = double.NaN;
        Rect.Height = double.NaN;
        Rect.UpdateCache();
        // Push the new transform into the live instance so the handles
        // follow the drag.
        Component.UpdateRectInstance(Rect, rectIndex);
    }
}

} // namespace DORDEREN
