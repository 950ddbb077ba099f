using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The biomes of a body. A biome's id is its position in the list, the value the id map holds
/// for it, so at most 32 fit the masks built from these ids.
/// </summary>
public class BiomesReference : IDataReference
{
    public class Biome
    {
        [XmlAttribute("Name")] public string Name = string.Empty;

        /// <summary>
        /// Sound parameter name of the biome; biomes that sound alike share one.
        /// </summary>
        [XmlAttribute("Alias")] public string Alias = string.Empty;
    }

    [XmlElement("BiomeIdMap")]
    public TextureReference? BiomeIdMap;

    [XmlElement("BiomeControlMap")]
    public TextureReference? BiomeControlMap;

    [XmlElement("Biome")]
    public List<Biome> Biomes = [];

    /// <summary>
    /// Names compare ignoring case. An unknown name is a data error and throws.
    /// </summary>
    public int GetBiomeId(string name)
    {
        for (var i = 0; i < Biomes.Count; i++)
        {
            if (string.Equals(Biomes[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        throw new Exception($"unknown biome '{name}'");
    }

    /// <summary>
    /// The alias, or the name for a biome without one; empty for an id with no biome.
    /// </summary>
    public string TryGetBiomeAlias(int id)
    {
        if (id < 0 || id >= Biomes.Count)
            return string.Empty;

        var biome = Biomes[id];
        return string.IsNullOrEmpty(biome.Alias) ? biome.Name : biome.Alias;
    }

    public bool IsValid() => BiomeIdMap != null && BiomeControlMap != null;

    public void OnDataLoad(Mod mod)
    {
        BiomeIdMap?.OnDataLoad(mod);
        BiomeControlMap?.OnDataLoad(mod);
    }
}
