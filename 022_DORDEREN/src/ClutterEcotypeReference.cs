using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// A kind of ground clutter on a body: the clutter objects placed together under one placement,
/// and whether they collide.
/// </summary>
public class ClutterEcotypeReference : IDataReference
{
    [XmlAttribute("Name")]
    public string Name = "";

    [XmlElement("Placement")]
    public GroundClutterPlacementReference Placement = new();

    [XmlElement("CollisionType")]
    public ClutterCollisionTypeReference CollisionType = new();

    /// <summary>
    /// Entries that only name an object by id are swapped for the registered object on load.
    /// </summary>
    [XmlElement("ClutterObject")]
    public List<ClutterObjectTemplate> ClutterObjects = [];

    /// <summary>
    /// Every distinct material the objects' LODs use, filled on load.
    /// </summary>
    [XmlIgnore]
    public List<GroundClutterMaterialReference> MaterialReferences = [];

    public int NumClutterObjects => ClutterObjects.Count;

    public bool Collideable => CollisionType.Type != ClutterEcotypePhysicalData.CollisionType.None;

    public double GetMass(int objectId, double scale) => ClutterObjects[objectId].GetMass(scale);

    public int GetNumMeshPrimitives()
    {
        int count = 0;
        foreach (var clutterObject in ClutterObjects)
            count += clutterObject.GetNumMeshPrimitives();
        return count;
    }

    public bool IsValid() => Placement.IsValid() && CollisionType.IsValid() && ClutterObjects.Count > 0;

    public void OnDataLoad(Mod mod)
    {
        Placement.OnDataLoad(mod);
        CollisionType.OnDataLoad(mod);
        for (int i = 0; i < ClutterObjects.Count; i++)
        {
            ClutterObjects[i].OnDataLoad(mod);
            ClutterObjects[i] = ClutterObjects[i].Get();
        }

        MaterialReferences.Clear();
        foreach (var clutterObject in ClutterObjects)
        {
            foreach (var lod in clutterObject.Lods)
            {
                foreach (var material in lod.MaterialReferences ?? [])
                {
                    var resolved = material.Get();
                    if (!MaterialReferences.Contains(resolved)) MaterialReferences.Add(resolved);
                }
            }
        }
    }
}
