/*
 * Places a rectangle on screen from a gauge canvas's anchor, pivot, size and offset, scaling its
 * size by the gauge scale setting.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public readonly struct RectTransform
{
    public readonly float2 AnchorUv;

    public readonly float2 PivotUv;

    public readonly float2 OffsetPixels;

    public readonly float2 SizeUv;

    /// <summary>
    /// Recomputed on every access, so a changed gauge scale applies at once.
    /// </summary>
    public float2 SizePixels => ScreenReference.UvToPixels(SizeUv) * GameSettings.GetGaugeScale();

    public RectTransform(GaugeCanvas gaugeCanvas)
    {
        SizeUv = gaugeCanvas.Size.ToUv();
        AnchorUv = gaugeCanvas.Anchor.ToUv();
        PivotUv = gaugeCanvas.Pivot.ToUv();
        OffsetPixels = gaugeCanvas.Offset.ToPixels();
    }

    /// <summary>
    /// Inverts GetPixelsMin against the live window size, returning the combined offset that would
    /// put the minimum corner at pixelMin.
    /// </summary>
    public float2 GetOffset(float2 pixelMin)
    {
        float2 sizePixels = SizePixels;
        int2 size = Program.GetWindow().Size;
        float2 screenSize = new float2(size.X, size.Y);
        float2 anchorPixels = AnchorUv * screenSize;
        float2 pivotPixels = PivotUv * sizePixels;
        return pixelMin - anchorPixels + pivotPixels;
    }

    /// <summary>
    /// Example: width 1920, anchor 0.5, pivot 0.5 and size 200 give 960 - 100 = 860 before the
    /// offsets are added.
    /// </summary>
    public float2 GetPixelsMin(float2 screenSize, float2 customOffset, float2 customScale)
    {
        float2 anchorPixels = AnchorUv * screenSize;
        return anchorPixels + OffsetPixels + customOffset - PivotUv * SizePixels;
    }
}
