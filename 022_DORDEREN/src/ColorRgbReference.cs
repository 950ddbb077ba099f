/*
 * Holds an RGB colour read from XML either as three float channels or as the name of one of a
 * fixed set of preset colours, and exposes it through Value, which the float3 and byte3
 * conversions read. After deserialisation OnDataLoad must run: a known name overwrites R, G and B
 * with its preset, and then Value is rebuilt from the channels. For writing, SanitizeForSerialize
 * looks for a preset within 0.0005 on each channel and stores its name, and the ShouldSerialize
 * methods then emit either the name alone or the three channels. TryGetIndexedRgb is the one table
 * of preset channels, shared by loading, matching and GetIndexedRgb.
 */
using System;
using System.Xml.Serialization;
using Ellatix.Numerics;
using Color = Ellatix.Numerics.Color;

namespace DORDEREN;

public class ColorRgbReference : IDataReference
{
    [XmlAttribute("R")] public float R = 1f;
    [XmlAttribute("G")] public float G = 1f;
    [XmlAttribute("B")] public float B = 1f;
    /// <summary>
    /// IndexedColor.Invalid means no name is set; any other value decides both the channels loaded
    /// and which attributes are written.
    /// </summary>
    [XmlAttribute("Name")] public IndexedColor IndexedColor = IndexedColor.Invalid;

    /// <summary>
    /// For XML Deserialiation
    /// </summary>
    public ColorRgbReference()
    {
    }

    /// <summary>
    /// In code Construction
    /// </summary>
    public ColorRgbReference(float3 color)
    {
        R = color.X;
        G = color.Y;
        B = color.Z;
        // Value is set here directly, so an instance built this way needs no OnDataLoad call;
        // IndexedColor stays Invalid until SanitizeForSerialize runs.
        Value = color; // Implicit conversion
    }
    
    /// <summary>
    /// Set by the float3 constructor, and by OnDataLoad after XML deserialisation.
    /// </summary>
    [XmlIgnore]
    public Color.Preset Value { get; protected set; } = default;

    public virtual void OnDataLoad(Mod mod)
    {
        float3 rgb = default;
        // A name without a table entry leaves the channels as they were read, so the R, G and B
        // attributes, or their default of 1, are used instead.
        if (IndexedColor != IndexedColor.Invalid && TryGetIndexedRgb(IndexedColor, out rgb))
        {
            R = rgb.X;
            G = rgb.Y;
            B = rgb.Z;
        }

        var c = new float3(R, G, B);
        Value = c; // Implicit conversion
    }

    /// <summary>
    /// The name and the channels never appear together in output: R, G and B are written only while
    /// no name is set.
    /// </summary>
    public bool ShouldSerializeR() => IndexedColor == IndexedColor.Invalid;
    public bool ShouldSerializeG() => IndexedColor == IndexedColor.Invalid;
    public bool ShouldSerializeB() => IndexedColor == IndexedColor.Invalid;
    public bool ShouldSerializeIndexedColor() => IndexedColor != IndexedColor.Invalid;

    /// <summary>
    /// The colour's XML attributes as the serializer writes them: the name while one is set,
    /// otherwise the three channels in the invariant culture.
    /// </summary>
    public string ToXmlAttributes()
    {
        if (ShouldSerializeIndexedColor())
            return $"Name=\"{IndexedColor}\"";

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        return $"R=\"{R.ToString("G", culture)}\" G=\"{G.ToString("G", culture)}\" B=\"{B.ToString("G", culture)}\"";
    }

    /// <summary>
    /// This will reduce the size and complexity of the generated xml but will HAVE to be called
    /// before any serialization.
    /// </summary>
    public void SanitizeForSerialize()
    {
        // A colour that matches no preset clears any earlier name, so channels edited after
        // loading are written as numbers rather than under the old name.
        IndexedColor = TryMatchIndexed(R, G, B, out var match) ? match : IndexedColor.Invalid;
    }

    private static bool TryMatchIndexed(float r, float g, float b, out IndexedColor match)
    {
        // Presets are tried in enum order and the first within 0.0005 on every channel wins. The
        // preset channels differ by far more than that, so at most one can match; for example
        // 0.13, 0.92, 0.27 matches Green.
        foreach (var candidate in Enum.GetValues<IndexedColor>())
        {
            if (candidate == IndexedColor.Invalid) continue;
            if (!TryGetIndexedRgb(candidate, out var rgb)) continue;

            if (MathF.Abs(rgb.X - r) < 0.0005f && MathF.Abs(rgb.Y - g) < 0.0005f && MathF.Abs(rgb.Z - b) < 0.0005f)
            {
                match = candidate;
                return true;
            }
        }

        match = IndexedColor.Invalid;
        return false;
    }

    public static float3 GetIndexedRgb(IndexedColor indexed)
    {
        // Invalid, and any name with no table entry, throws here instead of returning the default
        // float3.
        if (!TryGetIndexedRgb(indexed, out var rgb))
            throw new ArgumentException($"Invalid indexed color: {indexed}");

        return rgb;
    }

    public static bool TryGetIndexedRgb(IndexedColor indexed, out float3 rgb)
    {
        switch (indexed)
        {
            case IndexedColor.Red:
                rgb = new(0.7412f, 0.0078f, 0.0078f);
                return true;
            case IndexedColor.Green:
                rgb = new(0.13f, 0.92f, 0.27f);
                return true;
            case IndexedColor.Blue:
                rgb = new(0.13f, 0.27f, 0.92f);
                return true;
            case IndexedColor.Yellow:
                rgb = new(0.92f, 0.92f, 0.27f);
                return true;

            case IndexedColor.White:
                rgb = new(1.0f, 1.0f, 1.0f);
                return true;
            case IndexedColor.DarkGrey:
                rgb = new(0.22f, 0.22f, 0.22f);
                return true;
            case IndexedColor.AlmostBlack:
                rgb = new(0.07f, 0.07f, 0.07f);
                return true;
            case IndexedColor.Black:
                rgb = new(0.0f, 0.0f, 0.0f);
                return true;
            case IndexedColor.HalfGrey:
                rgb = new(0.4f, 0.4f, 0.4f);
                return true;
            case IndexedColor.LightGrey:
                rgb = new(0.75f, 0.75f, 0.75f);
                return true;
            case IndexedColor.NearWhite:
                rgb = new(0.85f, 0.85f, 0.85f);
                return true;

            default:
                rgb = default;
                return false;
        }
    }

    public static implicit operator float3(ColorRgbReference c) => c.Value;
    public static implicit operator byte3(ColorRgbReference c) => c.Value;
    public bool IsValid() => true;
}
