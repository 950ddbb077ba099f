using Ellatix.Logging;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Holds the global GradientScale and the planet's modifiers. XmlSerializer cannot build the
/// modifiers directly, because each modifier's class depends on its Type attribute.
/// </summary>
public class ProceduralModifiersReference : IDataReference
{
    [XmlElement("GradientScale")]
    public FloatReference GradientScale = new(1.0f);

    [XmlIgnore]
    public int ModifierCount => Modifiers.Count;

    /// <summary>
    /// Public list of modifiers. Create this directly with new() or as a list initializer.
    /// </summary>
    [XmlIgnore]
    public readonly List<ModifierReference> Modifiers = [];

    /// <summary>
    /// Raw XML elements preserved for polymorphic deserialization.
    /// </summary>
    [XmlAnyElement("Modifier")]
    public List<XmlElement> ModifierElements = [];

    /// <summary>
    /// Called after XML parsing. Deserializes and loads each raw modifier element.
    /// </summary>
    public void OnDataLoad(Mod mod)
    {
        // Modifiers are appended in document order, and the list is not cleared first.
        foreach (XmlElement element in ModifierElements)
        {
            // GetAttribute returns an empty string when Type is absent, so such an element reaches
            // the default branch.
            string typeAttr = element.GetAttribute("Type");
            ModifierReference modifier;

            switch (typeAttr)
            {
                case "Simplex":
                    modifier = Deserialize<FbmSimplexModifierReference>(element);
                    break;
                case "HybridMultifractal":
                    modifier = Deserialize<HybridMultifractalModifierReference>(element);
                    break;
                case "Erosion":
                    modifier = Deserialize<ErosionModifierReference>(element);
                    break;
                case "MountainErosion":
                    modifier = Deserialize<MountainErosionModifierReference>(element);
                    break;
                case "Decal":
                    modifier = Deserialize<DecalModifierReference>(element);
                    break;
                case "Dunes":
                    modifier = Deserialize<DunesModifierReference>(element);
                    break;
                case "ComplexCraters":
                    modifier = Deserialize<ComplexCratersModifierReference>(element);
                    break;
                case "SimpleCraters":
                    modifier = Deserialize<SimpleCratersModifierReference>(element);
                    break;
                case "SimpleCratersEjecta":
                    modifier = Deserialize<SimpleCratersEjectaModifierReference>(element);
                    break;
                case "ErodedCraters":
                    modifier = Deserialize<ErodedCratersModifierReference>(element);
                    break;
                case "WarpedHybridMultifractal":
                    modifier = Deserialize<WarpedHybridMultifractalModifierReference>(element);
                    break;
                case "TilingDetail":
                    modifier = Deserialize<TilingDetailModifierReference>(element);
                    break;
                default:
                    DefaultCategory.Log.Error($"Unknown Modifier Type: {typeAttr}");
                    // The element is logged and skipped, and loading carries on with the rest.
                    continue;
            }

            // Each modifier finishes its own loading before it is added to Modifiers.
            modifier.OnDataLoad(mod);
            Modifiers.Add(modifier);
        }
    }

    /// <summary>
    /// Processes biome references for all modifiers.
    /// </summary>
    public void ProcessBiomes(BiomesReference biomesReference)
    {
        foreach (ModifierReference mod in Modifiers)
        {
            mod.ProcessBiomes(biomesReference);
        }
    }

    /// <summary>
    /// Checks validity of all modifiers, returning false if any are invalid.
    /// </summary>
    public bool IsValid()
    {
        foreach (ModifierReference mod in Modifiers)
        {
            // Stops at the first invalid modifier, so later ones are neither checked nor logged.
            if (!mod.IsValid())
            {
                DefaultCategory.Log.Error($"Invalid modifier: {mod.Name}");
                return false;
            }
        }
        return true;
    }

    private static T Deserialize<T>(XmlElement element) where T : ModifierReference
    {
        // The root is overridden to "Modifier" so the element name matches whatever T's class name
        // is. One serializer is built per modifier type and reused.
        XmlSerializer serializer = ModifierSerializer<T>.Serializer;
        using XmlNodeReader reader = new(element);
        return (T)serializer.Deserialize(reader)!;
    }

    private static class ModifierSerializer<T> where T : ModifierReference
    {
        public static readonly XmlSerializer Serializer = new(typeof(T), new XmlRootAttribute("Modifier"));
    }
}
