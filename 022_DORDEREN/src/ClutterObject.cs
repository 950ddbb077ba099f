using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Clutter object definition. A full entry carries exactly five LODs and a mesh atlas id, and is
/// registered in ModLibrary. An entry with no LODs is only a reference by id, and Get swaps it for
/// the registered entry.
/// </summary>
public class ClutterObjectTemplate : SerializedId, IKeyed
{
    /// <summary>
    /// The atlas group id for meshes we will use with this object
    /// </summary>
    [XmlAttribute("Atlas")]
    public string AtlasId = string.Empty;
    
    /// <summary>
    /// The clutter object's volume in cubic meters
    /// Calculated with ToTemplate
    /// </summary>
    [XmlIgnore]
    public double VolumeM3;

    /// <summary>
    /// The clutter object's mass in kg
    /// Calculated with ToTemplate
    /// </summary>
    [XmlIgnore]
    public double MassKg;

    /// <summary>
    /// A hot pointer to the mesh atlas for this group
    /// Set in ToTemplate
    /// </summary>
    [XmlIgnore]
    public MeshAtlasFileReference MeshAtlas;

    /// <summary>
    /// The list of substances grouped into this clutter object.
    /// Mass is defined by the substances within a clutter object
    /// </summary>
    [XmlElement("Substance")]
    public List<ClutterSubstanceReference> Substances = [];

    /// <summary>
    /// Only the ClutterObjectGameDataReference constructor sets this. It makes OnDataLoad stop
    /// after loading substances.
    /// </summary>
    [XmlIgnore]
    protected bool _isGameData = false;

    [XmlArray("LODs")]
    [XmlArrayItem("LOD")]
    public List<GroundClutterLodReference> Lods = [];

    [XmlArray("Colliders")]
    [XmlArrayItem("Box", typeof(BoxColliderTemplate))]
    [XmlArrayItem("Capsule", typeof(CapsuleColliderTemplate))]
    [XmlArrayItem("Cylinder", typeof(CylinderColliderTemplate))]
    [XmlArrayItem("Sphere", typeof(SphereColliderTemplate))]
    [XmlArrayItem("ConvexHull", typeof(ConvexHullColliderTemplate))]
    public List<ColliderTemplate> Colliders = [];

    [XmlIgnore]
    public int LookupIndex { get; set; }

    // Number of LODs. Always 5.
    public int NumLods => Lods.Count;

    /// <summary>
    /// Mass grows with the cube of a uniform scale, so 10 kg at scale 2 gives 80 kg. MassKg stays
    /// zero until Resolve has run.
    /// </summary>
    public double GetMass(double scale) => MassKg * scale * scale * scale;

    private bool _isReference;
    public override bool IsReference() => _isReference;

    /// <summary>
    /// References resolve by Id through ModLibrary, while full entries return themselves.
    /// </summary>
    public ClutterObjectTemplate Get() => IsReference() ? ModLibrary.Get<ClutterObjectTemplate>(Id) : this;

    /// <summary>
    /// Counts only meshes that Resolve has attached to each LOD, so it gives zero before that.
    /// </summary>
    public int GetNumMeshPrimitives()
    {
        int count = 0;

        foreach (var grass in Lods)
        {
            count += grass.GetNumMeshPrimitives();
        }

        return count;
    }

    /// <summary>
    /// >>> TEMPLATE-ONLY
    /// Check if the clutter ID, raw LODs and LOD count are valid
    /// </summary>
    public bool IsValid()
    {
        // Check the LOD count before referencing it within the loop
        bool valid = Lods.Count == 5;
        
        if (!valid)
            Log.Error($"Clutter Object {Id} defines {Lods.Count} LODs. Exactly {5} are required");

        // Check lods after ensuring the list has the expected count
        foreach (var rawLod in Lods)
        {
            // &= keeps going after a failure, so every LOD is validated, not just up to the first
            // bad one.
            valid &= rawLod.IsValid();
        }

        return valid;
    }

    #region Loading Resources
    /// <summary>
    /// >>> TEMPLATE-ONLY
    /// Load LODs, colliders and substances for the Clutter Object, and its child meshes and colliders
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        // Substances load before the game data early return, so GameData entries also carry loaded
        // volumes.
        foreach (var substanceRef in Substances)
            substanceRef.OnDataLoad(mod);
        
        if (_isGameData)
            return;
        
        // No LODs means this entry points at another clutter object by id.
        _isReference = Lods.Count == 0;

        // If preloading and validating, don't load references
        if (mod.Preload || _isReference) return;
        // Only full definitions reach these checks and registration. References and preload passes
        // skip them.
        if (string.IsNullOrEmpty(AtlasId))
            throw new Exception($"Clutter Object {Id} does not name a mesh atlas");

        if (Lods.Count != 5)
            throw new Exception($"Clutter Object {Id} defines {Lods.Count} LODs. Exactly {5} are required");
        
        foreach (var clutter in Lods)
            clutter.OnDataLoad(mod);
        
        foreach (var collider in Colliders)
            collider.OnDataLoad(mod);

        ModLibrary.Register(this);
    }

    /// <summary>
    /// >>> TEMPLATE-ONLY
    /// Overwrites default materials with GameData values
    /// </summary>
    public void ApplyGameData(ClutterObjectGameDataReference gameData)
    {
        // An empty list leaves the defined substances untouched. Otherwise the list is replaced
        // wholesale, not merged.
        if (gameData.Substances.Count == 0) return;

        Substances.Clear();
        Substances.AddRange(gameData.Substances);
    }

    /// <summary>
    /// >>> TEMPLATE-ONLY
    /// Get the atlas reference if the clutter object references one
    /// Resolve LODs and colliders
    /// </summary>
    public void Resolve()
    {
        // The atlas is looked up once, and later calls keep the first result.
        if (MeshAtlas == null)
            MeshAtlas = ModLibrary.Get<MeshAtlasFileReference>(AtlasId);
        
        foreach (var lod in Lods)
            lod.Resolve(Id);

        foreach (var collider in Colliders)
            collider.Resolve();
        
        // Substance totals are recomputed on every Resolve, unlike the atlas and LOD meshes.
        ResolveSubstances();
    }

    /// <summary>
    /// >>> TEMPLATE-ONLY
    /// Sum volumes across listed substances, accumulating mass using each substance solid
    /// </summary>
    private void ResolveSubstances()
    {
        // Reset so that a second Resolve does not double the totals.
        VolumeM3 = 0;
        MassKg = 0;

        foreach (var substance in Substances)
        {
            substance.Resolve(Id);
            
            // Substances that failed to resolve add neither volume nor mass, so VolumeM3 covers
            // only substances with a solid phase.
            if (substance.Substance == null) continue;
            
            VolumeM3 += substance.Volume.InMetersCubed();
            // For example, 0.5 m³ of a solid with storage density 2000 kg/m³ adds 1000 kg.
            MassKg += substance.MassKg;
        }
    }
    #endregion

    public override TableString.Row ToRow()
    {
        var id = Id;
        var atlasId = AtlasId;
        
        return TableString.Row.Create([
            "clutterobject",
            id,
            atlasId,
        ]);
    }
}

/// <summary>
/// Special template used for instances of the GameData release.
/// Its substances overwrite those of an already registered entry with the same id
/// </summary>
public class ClutterObjectGameDataReference : ClutterObjectTemplate
{
    public ClutterObjectGameDataReference()
    {
        _isGameData = true;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        if (mod.Preload)
            return;

        // When Register returns true, this entry stands on its own. Otherwise the entry with the
        // same id hash already in AllClutterObjectGameData takes this entry's substances.
        if (ModLibrary.Register(this)) return;
        
        var gameData = ModLibrary.AllClutterObjectGameData.Find(KeyHash.Make(Id.AsSpan()));
        gameData?.ApplyGameData(this);
    }

    public override TableString.Row ToRow()
    {
        var id = Id;
        var substanceList = Substances.Count;
        
        return TableString.Row.Create([
            "clutterobjectgamedata",
            id,
            $"{substanceList}",
        ]);
    }
}

/// <summary>
/// One substance of a clutter object: an id looked up in SubstanceLibrary, and the volume it takes
/// up in the object.
/// </summary>
public class ClutterSubstanceReference : IDataReference
{
    /// <summary>
    /// The substance's name, mapped directly back to SubstanceLibrary
    /// </summary>
    [XmlAttribute("Id")]
    public string Id = string.Empty;

    /// <summary>
    /// The volume of the substance within the clutter object in cubic meters
    /// </summary>
    [XmlElement("Volume")]
    public VolumeReference Volume = new();

    /// <summary>
    /// The solid phase instance, mapped to Id
    /// Set in <see cref="ClutterObjectTemplate.Resolve"/>
    /// </summary>
    [XmlIgnore]
    public Solid Substance;

    /// <summary>
    /// Mass contribution in kg as a function of Volume * Density
    /// </summary>
    public double MassKg => Substance == null ? 0 : Substance.StorageDensity * Volume.InMetersCubed();

    public bool IsValid() => !string.IsNullOrEmpty(Id) && Volume.IsValid();

    public void OnDataLoad(Mod mod)
    {
        Volume.OnDataLoad(mod);
    }

    /// <summary>
    /// Point the Substance instance to the correct solid out of SubstanceLibrary
    /// </summary>
    public void Resolve(string objectId)
    {
        // Already resolved, so the first match is kept.
        if (Substance != null) return;

        // Each failure below logs and leaves Substance null. This substance then adds zero mass
        // and is skipped by the parent's totals.
        if (string.IsNullOrEmpty(Id))
        {
            Log.Error($"Clutter object {objectId} lists a substance with no id");
            return;
        }

        if (!Volume.IsValid())
        {
            Log.Error($"Clutter object {objectId} substance '{Id}' has no volume");
            return;
        }

        var substance = SubstanceLibrary.TryGetSubstance(KeyHash.Make(Id.AsSpan()));
        if (substance == null)
        {
            Log.Error($"Clutter object {objectId} names unknown substance '{Id}'");
            return;
        }

        // Only the solid phase is used, so a substance without one is rejected.
        if (substance.Solid == null)
        {
            Log.Error($"Clutter object {objectId} names substance '{Id}' which defines no solid phase");
            return;
        }

        Substance = substance.Solid;
    }
}
