using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The ground clutter of a body: its ecotypes, each a kind of clutter and where it is placed.
/// </summary>
public class GroundClutterReference : IDataReference
{
    [XmlElement("Ecotype")]
    public List<ClutterEcotypeReference> Ecotypes = [];

    public bool IsValid() => Ecotypes.Count > 0;

    public void OnDataLoad(Mod mod)
    {
        foreach (var ecotype in Ecotypes)
            ecotype.OnDataLoad(mod);
    }

    public void ProcessBiomes(BiomesReference biomesReference)
    {
        foreach (var ecotype in Ecotypes)
            ecotype.Placement.ProcessBiomes(biomesReference);
    }
}
