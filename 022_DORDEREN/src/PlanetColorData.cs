/*
 * Describes planetary rings as XML-serialized data: orbit orientation, inner and outer radii,
 * textures, an optional raymarched volume and optional mesh-based ring objects with LODs. Each
 * type implements IDataReference with the same two steps: OnDataLoad passes the mod down to its
 * child references, and IsValid combines the children's checks. Optional children are skipped when
 * null. PlanetaryRingsReference also replaces its two angles after loading, so its OnDataLoad has
 * to run before those angles are read.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class PlanetaryRingsReference : IDataReference
{
    [XmlAttribute] public OrbitDefinitionFrame DefinitionFrame = OrbitDefinitionFrame.Equatorial;
    [XmlElement("Inclination")] public RadianReference Inclination = new();
    [XmlElement("LongitudeOfAscendingNode")] public RadianReference LongitudeOfAscendingNode = new();
    [XmlElement("InnerRadius")] public DistanceReference InnerRadius = new(0, DistanceUnit.Kilometers);
    [XmlElement("OuterRadius")] public DistanceReference OuterRadius = new(0, DistanceUnit.Kilometers);
    [XmlElement("Texture")] public TextureReference? Texture;
    [XmlElement("ControlTexture")] public TextureReference? ControlTexture;
    [XmlElement("DetailScale")] public DoubleReference DetailScale = new (300);
    [XmlElement("Volume")] public PlanetaryRingsVolumeReference? Volume;
    [XmlElement("RingObjects")] public RingObjectsReference? RingObjects;
    
    /// <summary>
    /// A null Volume or RingObjects gives null, and null != false is true, so an absent optional
    /// part passes; LongitudeOfAscendingNode and the two textures take no part in this check.
    /// </summary>
    public bool IsValid() =>
        InnerRadius.IsValid() &&
        OuterRadius.IsValid() &&
        Inclination.IsValid() &&
        Volume?.IsValid() != false &&
        DetailScale.IsValid() &&
        RingObjects?.IsValid() != false;

    public void OnDataLoad(Mod mod)
    {
        Inclination.OnDataLoad(mod);
        LongitudeOfAscendingNode.OnDataLoad(mod);
        InnerRadius.OnDataLoad(mod);
        OuterRadius.OnDataLoad(mod);
        Texture?.OnDataLoad(mod);
        ControlTexture?.OnDataLoad(mod);
        DetailScale.OnDataLoad(mod);
        Volume?.OnDataLoad(mod);
        RingObjects?.OnDataLoad(mod);

        // This runs after the child loads above, so the angle is converted from its loaded value;
        // an invalid inclination is left unconverted.
        if (Inclination.IsValid())
        {
            Inclination = new RadianReference(mod, MathEx.ToDeviationAngle(Inclination));
        }

        // Same rule for the node longitude, but it goes through ToCompassAngle; each branch
        // replaces the field with a new RadianReference built with this mod.
        if (LongitudeOfAscendingNode.IsValid())
        {
            LongitudeOfAscendingNode = new RadianReference(mod,
                MathEx.ToCompassAngle(LongitudeOfAscendingNode));
        }
    }
}

public class RingRaymarchingStepReference : IDataReference
{
    /// <summary>
    /// Scale is a plain attribute with no load or validity step; only MinSize and MaxSize take part
    /// in IsValid and OnDataLoad.
    /// </summary>
    [XmlAttribute("Scale")] public float Scale = 6e-3f;
    [XmlElement("MinSize")] public DistanceReference MinSize = new(0.1, DistanceUnit.Kilometers);
    [XmlElement("MaxSize")] public DistanceReference MaxSize = new(100, DistanceUnit.Kilometers);

    public bool IsValid() => MinSize.IsValid() && MaxSize.IsValid();

    public void OnDataLoad(Mod mod)
    {
        MinSize.OnDataLoad(mod);
        MaxSize.OnDataLoad(mod);
    }
}

public class PlanetaryRingsVolumeReference : IDataReference
{
    /// <summary>
    /// When the XML omits an element, the field keeps the default set here, so every member of the
    /// volume is always present.
    /// </summary>
    [XmlElement("MinThickness")] public DistanceReference MinThickness = new (1, DistanceUnit.Kilometers);
    [XmlElement("MaxThickness")] public DistanceReference MaxThickness = new (10, DistanceUnit.Kilometers);
    [XmlElement("MinRenderDistance")] public DistanceReference MinRenderDistance = new (1000, DistanceUnit.Kilometers);
    [XmlElement("MaxRenderDistance")] public DistanceReference MaxRenderDistance = new (100000, DistanceUnit.Kilometers);
    [XmlElement("Step")] public RingRaymarchingStepReference Step = new();
    [XmlElement("FadeToMeshes")] public BoolReference FadeToMeshes = new(true);
    public bool IsValid() => MinThickness.IsValid() &&
                             MaxThickness.IsValid() &&
                             MinRenderDistance.IsValid() &&
                             MaxRenderDistance.IsValid() &&
                             FadeToMeshes.IsValid() &&
                             Step.IsValid();

    public void OnDataLoad(Mod mod)
    {
        MinThickness.OnDataLoad(mod);
        MaxThickness.OnDataLoad(mod);
        MinRenderDistance.OnDataLoad(mod);
        MaxRenderDistance.OnDataLoad(mod);
        FadeToMeshes.OnDataLoad(mod);
        Step.OnDataLoad(mod);
    }
}

public class RingObjectsReference : IDataReference
{
    [XmlAttribute("Name")] public string Name = "DefaultRingObjects";
    [XmlElement("Thickness")] public DistanceReference Thickness = new (1, DistanceUnit.Kilometers);
    [XmlElement("Size")] public DistanceReference Size  = new (10, DistanceUnit.Meters);
    [XmlElement("RenderDistance")] public DistanceReference RenderDistance  = new (20, DistanceUnit.Kilometers);
    [XmlElement("Density")] public DoubleReference Density  = new (100);
    /// <summary>
    /// Read from a LODs element holding one LOD element per entry; the list order is kept as
    /// written.
    /// </summary>
    [XmlArray("LODs")] [XmlArrayItem("LOD")] public List<RingLodReference> Lods = [];
    [XmlElement("Material")] public PbrMaterialReference MaterialReference = new();

    public int NumLods => Lods.Count;

    public bool IsValid()
    {
        // The limit of five is fixed here; with six LODs this logs an error and the whole object
        // is invalid.
        var lodCountValid = Lods.Count <= 5;
        if (!lodCountValid)
        {
            Log.Error($"Ring Object {Name} has too many LODs: {Lods.Count}. Max is {5}");
        }

        // An empty LOD list is also invalid. The &= does not short-circuit, so IsValid runs on
        // every LOD even after one has failed.
        var lodsValid = Lods.Count > 0 && lodCountValid;
        foreach (var lod in Lods)
        {
            lodsValid &= lod.IsValid();
        }

        return lodsValid &&
               MaterialReference.IsValid() &&
               Size.IsValid() &&
               Thickness.IsValid() &&
               RenderDistance.IsValid() &&
               Density.IsValid();
    }

    public void OnDataLoad(Mod mod)
    {
        MaterialReference.OnDataLoad(mod);
        Thickness.OnDataLoad(mod);
        Size.OnDataLoad(mod);
        RenderDistance.OnDataLoad(mod);
        Density.OnDataLoad(mod);

        foreach (var lod in Lods)
        {
            lod.OnDataLoad(mod);
        }
    }
}

public class RingLodReference : IDataReference
{
    [XmlAttribute("MinScreenSize")] public float MinScreenSizePixels = 0;
    [XmlElement("Mesh")] public MeshFileReference? MeshFileReference;

    public void OnDataLoad(Mod mod)
    {
        // During a preload the mesh is not loaded; it is loaded only when the mod is not in
        // preload.
        if (mod.Preload)
            return;

        MeshFileReference?.OnDataLoad(mod);
    }

    /// <summary>
    /// A LOD is valid only when it has a mesh; MinScreenSizePixels is not checked.
    /// </summary>
    public bool IsValid() => MeshFileReference != null;
}
