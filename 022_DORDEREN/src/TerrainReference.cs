/*
 * Groups a terrain's biome materials and procedural modifiers read from XML, and builds
 * TerrainModifiers, the modifier list sorted by Order. OnDataLoad does nothing during a preload;
 * otherwise it loads both children, sets every modifier's BiomeMask bits, and builds the sorted
 * list that ProcessBiomes later walks.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace DORDEREN;

public class TerrainReference : IDataReference
{
    [XmlElement("BiomeMaterials")]
    public BiomeMaterialsReference BiomeMaterials = new();

    [XmlElement("ProceduralModifiers")]
    public ProceduralModifiersReference ProceduralModifiers = new();

    [XmlIgnore] public readonly List<ModifierReference> TerrainModifiers = [];
    public bool IsValid() => BiomeMaterials.IsValid() && ProceduralModifiers.IsValid();

    public void OnDataLoad(Mod mod)
    {
        if (mod.Preload)
            return;
        BiomeMaterials.OnDataLoad(mod);
        ProceduralModifiers.OnDataLoad(mod);

        foreach (ModifierReference modifier in ProceduralModifiers.Modifiers)
        {
            // Sets all 32 bits of each modifier's mask.
            modifier.BiomeMask = uint.MaxValue;
        }

        ProcessModifiers();
    }

    public void ProcessBiomes(BiomesReference biomesReference)
    {
        ProceduralModifiers.ProcessBiomes(biomesReference);
        foreach (var modifier in TerrainModifiers)
        {
            modifier.ProcessBiomes(biomesReference);
        }
        BiomeMaterials.ProcessBiomes(biomesReference);
    }

    public void ProcessModifiers()
    {
        // The list is not cleared first, so each call appends the modifiers again.
        TerrainModifiers.AddRange(ProceduralModifiers.Modifiers);
        // List.Sort is not stable, so modifiers with equal Order may end up in any relative order.
        TerrainModifiers.Sort((a, b) => a.Order.Value.CompareTo(b.Order.Value));

        for (int i = 0; i < TerrainModifiers.Count; i++)
        {
            var modifier = TerrainModifiers[i];

            // If this modifier needs derivative information...
            if ((modifier.Requirements & ProceduralModifiersRenderData.ModifierRequirements.DerivativesRead) != 0)
            {
                // Look backward at all previous modifiers
                for (int j = 0; j < i; j++)
                {
                    // Every modifier before a derivative reader in sorted order is flagged to
                    // write derivatives; a reader at index 3 flags indices 0, 1 and 2. This relies
                    // on the sort having run first.
                    var prev = TerrainModifiers[j];

                    // Force them to save full derivatives
                    prev.Requirements |= ProceduralModifiersRenderData.ModifierRequirements.DerivativesWrite;
                }
            }
        }
    }
}
