using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Defines an LOD in the GroundClutter system.
/// Required reference for clutter objects and environments
/// </summary>
public class GroundClutterLodReference : IDataReference
{
    /// <summary>
    /// The Mesh or MeshSequence asset containing the mesh data for this LOD.
    /// Resolved to Meshes in <see cref="Resolve"/>
    /// </summary>
    [XmlElement("Mesh")]
    public List<SerializedReference> MeshIds;
    
    /// <summary>
    /// The minimum size in pixels on the screen of this asset before it's rendered.
    /// </summary>
    [XmlAttribute("MinScreenSize")]
    public float MinScreenSizePixels = 0;
    
    [XmlAttribute("CastShadows")]
    [DefaultValue(true)]
    public bool CastShadows = true;
    
    /// <summary>
    /// The materials per asset for this LOD group.
    /// These are mapped to this LOD's mesh(es) in <see cref="Resolve"/>
    /// </summary>
    [XmlElement("Material")]
    public List<GroundClutterMaterialReference> MaterialReferences;

    /// <summary>
    /// The resolved meshes at each MeshId
    /// </summary>
    [XmlIgnore]
    public readonly List<MeshReference> Meshes = []; 

    /// <summary>
    /// Indexed by atlas material index. Each slot holds an index into MaterialReferences, or -1 for
    /// atlas materials that no mesh on this LOD uses. Empty until Resolve.
    /// </summary>
    private int[] _atlasToLocalMaterial = [];

    /// <summary>
    /// Comma-joined mesh ids for error messages, e.g. "a, b".
    /// </summary>
    private string GetMeshNames()
    {
        var names = "";
        
        for (int i = 0; i < MeshIds.Count; i++)
        {
            var id = MeshIds[i];
            var meshId = id.Id;
            
            if (i == 0) names += meshId;
            else names += $", {meshId}";
        }
        
        return names;
    }

    public int GetNumMeshPrimitives()
    {
        var count = 0;

        foreach (var meshRef in Meshes)
            count += meshRef.PrimitiveCount;

        return count;
    }

    /// <summary>
    /// Map an atlas material index (from a mesh primitive) to this LOD's
    /// material references. The communicated material set is the union of
    /// atlas indexes used by every mesh on this LOD and so does not align
    /// one-to-one with atlas indexes: each distinct atlas material used
    /// here maps to one entry in <see cref="MaterialReferences"/>.
    /// </summary>
    public GroundClutterMaterialReference ResolveMaterial(int atlasMaterialIndex)
    {
        // An index beyond the table, or one not used by this LOD's meshes, has no material. It
        // throws rather than return a wrong entry.
        if (atlasMaterialIndex < 0
            || atlasMaterialIndex >= _atlasToLocalMaterial.Length
            || _atlasToLocalMaterial[atlasMaterialIndex] < 0)
        {
            throw new Exception($"{GetMeshNames()}': no material listed for atlas material index {atlasMaterialIndex}");
        }

        return MaterialReferences[_atlasToLocalMaterial[atlasMaterialIndex]];
    }

    #region Loading Resource
    /// <summary>
    /// Validate the LOD's meshes and load its referenced materials
    /// </summary>
    public void OnDataLoad(Mod mod)
    {
        // During preload nothing is checked; mesh and material checks wait for the full load.
        if (mod.Preload)
            return;
        
        if (MeshIds == null || MeshIds.Count == 0)
            throw new Exception($"No meshes defined for LOD in clutter object '{mod.Id}'");

        if (MaterialReferences == null || MaterialReferences.Count == 0)
            throw new Exception($"{GetMeshNames()}': No material references defined");

        foreach (var materialRef in MaterialReferences)
        {
            materialRef.OnDataLoad(mod);

            // A reference that also sets Opacity or Thickness maps counts as a definition here and
            // throws. The material's OnDataLoad clears its reference flag in that case.
            if (!materialRef.IsReference())
                throw new Exception($"{GetMeshNames()}': Material definition found on a ground clutter LOD. All materials " +
                                    "must be defined as assets, then ID-Referenced by the LOD");
        }
    }

    /// <summary>
    /// Resolve material references and mesh references to hot pointers at renderer start
    /// </summary>
    public void Resolve(string objectId)
    {
        // Meshes are filled once, and later calls keep the first resolution.
        if (Meshes.Count > 0)
            return;

        foreach (var meshId in MeshIds)
        {
            var meshRef = ModLibrary.Get<MeshReference>(meshId.Id);

            // A mesh still marked as a reference has no primitive data to build the material table
            // from.
            if (meshRef.IsReference())
                throw new Exception($"Clutter Object {objectId}: mesh '{meshId.Id}' was never loaded");

            Meshes.Add(meshRef);
        }

        BuildMaterialIndirection();
    }

    /// <summary>
    /// The material-layout contract: the communicated materials are the
    /// distinct atlas material indexes used by the meshes on this LOD,
    /// ordered ascending by atlas index. Establishes <see cref="_atlasToLocalMaterial"/>.
    /// </summary>
    private void BuildMaterialIndirection()
    {
        // SortedSet drops duplicates and yields ascending order. That order is the order
        // MaterialReferences must follow.
        var atlasIndexes = new SortedSet<int>();

        foreach (var meshRef in Meshes)
        {
            for (var i = 0; i < meshRef.PrimitiveCount; i++)
                atlasIndexes.Add(meshRef.PrimitiveMaterialIds[i]);
        }

        // Every distinct atlas material needs exactly one listed material. For example, primitives
        // using atlas indexes 7, 2, 7 and 4 give {2, 4, 7}. That requires three materials, listed
        // for 2, 4 and 7 in that order.
        if (atlasIndexes.Count != MaterialReferences.Count)
        {
            throw new Exception($"{GetMeshNames()}': meshes use {atlasIndexes.Count} atlas materials but " +
                                $"{MaterialReferences.Count} materials are listed");
        }

        // Sized to the largest used index. The example above gives length 8, with [2]=0, [4]=1,
        // [7]=2 and -1 everywhere else.
        _atlasToLocalMaterial = new int[atlasIndexes.Max + 1];
        Array.Fill(_atlasToLocalMaterial, -1);

        var localIndex = 0;
        foreach (var atlasIndex in atlasIndexes)
            _atlasToLocalMaterial[atlasIndex] = localIndex++;
    }
    #endregion
    
    /// <summary>
    /// Checks only that meshes are listed and materials are present. Counts are checked in
    /// OnDataLoad and Resolve.
    /// </summary>
    public bool IsValid() => 
        MeshIds is { Count: > 0 }
        && MaterialReferences != null;
}
