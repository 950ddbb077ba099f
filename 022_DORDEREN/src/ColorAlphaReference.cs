using System.Xml.Serialization;
using Ellatix.Numerics;
using Color = Ellatix.Numerics.Color;

namespace DORDEREN;

public class ColorAlphaReference : IDataReference
{
    /// <summary>
    /// Channels that are not set default to opaque white.
    /// </summary>
    [XmlAttribute("R")] public float R = 1f;
    [XmlAttribute("G")] public float G = 1f;
    [XmlAttribute("B")] public float B = 1f;
    [XmlAttribute("A")] public float A = 1f;

    /// <summary>
    /// For XML Deserialiation
    /// </summary>
    public ColorAlphaReference()
    {
    }

    /// <summary>
    /// In code Construction
    /// </summary>
    public ColorAlphaReference(float4 color)
    {
        R = color.X;
        G = color.Y;
        B = color.Z;
        A = color.W;
        Value = new float4(R, G, B, A); // Implicit conversion
    }

    /// <summary>
    /// In code Construction
    /// </summary>
    public ColorAlphaReference(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
        Value = new float4(R, G, B, A); // Implicit conversion
    }
    /// <summary>
    /// Set by the in-code constructors, and by OnDataLoad after XML deserialisation. Both conversions below
    /// read this rather than R, G, B and A.
    /// </summary>
    [XmlIgnore]
    public Color.Preset Value { get; set; } = default;

    public virtual void OnDataLoad(Mod mod)
    {
        var c = new float4(R, G, B, A);
        Value = c; // Implicit conversion
    }

    public static implicit operator float4(ColorAlphaReference c) => c.Value;
    public static implicit operator byte4(ColorAlphaReference c) => c.Value;
    public bool IsValid() => true;
}
