using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// An RGB colour, or a palette name, with alpha.
/// </summary>
public class ColorRgbaReference : ColorRgbReference
{
    [XmlAttribute("A")] public float A = 1f;

    /// <summary>
    /// For XML Deserialiation
    /// </summary>
    public ColorRgbaReference()
    {
    }

    /// <summary>
    /// In code Construction
    /// </summary>
    public ColorRgbaReference(float4 color) : base(new float3(color.X, color.Y, color.Z))
    {
        A = color.W;
        Value = color; // Implicit conversion
    }

    /// <summary>
    /// The palette name, when set, replaces R, G and B; A is kept.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Value = new float4(R, G, B, A);
    }

    public static implicit operator float4(ColorRgbaReference c) => c.Value;
}
