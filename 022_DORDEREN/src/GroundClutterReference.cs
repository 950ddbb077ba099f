using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// The ground clutter of a body: where each kind of clutter is placed.
/// </summary>
public class GroundClutterReference : IDataReference
{
    [XmlElement("Placement")]
    public List<GroundClutterPlacementReference> Placements = [];

    public bool IsValid() => Placements.Count > 0;

    public void OnDataLoad(Mod mod)
    {
        foreach (var placement in Placements)
            placement.OnDataLoad(mod);
    }

    public void ProcessBiomes(BiomesReference biomesReference)
    {
        foreach (var placement in Placements)
            placement.ProcessBiomes(biomesReference);
    }
}
