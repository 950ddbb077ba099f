/*
 * A box gauge rect with a color and an optional rounding. It loads its color after the base rect
 * data and packs both into a four-word value for rendering.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class GaugeBoxReference : GaugeRectReference
{
    [XmlElement("Color")]
    public ColorRgbReference ColorRgb = new();

    [XmlElement("Rounding")]
    public FloatReference? Rounding;

    public override string ClassName => "Box";

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        ColorRgb.OnDataLoad(mod);
    }

    /// <summary>
    /// Each channel is clamped to 0..1, scaled and truncated, so R=0.5 gives 127 in bits 0-7, G
    /// goes to bits 8-15 and B to bits 16-23. A missing Rounding packs as 0 in the second word.
    /// </summary>
    public override uint4 PackData0()
    {
        uint packed = 0;
        packed |= (uint)(Math.Clamp(ColorRgb.R, 0, 1) * 255.0f);
        packed |= (uint)(Math.Clamp(ColorRgb.G, 0, 1) * 255.0f) << 8;
        packed |= (uint)(Math.Clamp(ColorRgb.B, 0, 1) * 255.0f) << 16;

        uint packed2 = 0;
        packed2 |= (uint)(Math.Clamp(Rounding?.Value ?? 0, 0, 1) * 255.0f);

        return new uint4(packed, packed2, 0, 0);
    }


    public static implicit operator float3(GaugeBoxReference c) => c.ColorRgb;
    public static implicit operator byte3(GaugeBoxReference c) => c.ColorRgb;
}
