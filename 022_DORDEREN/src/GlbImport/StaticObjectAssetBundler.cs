using System.IO;
using Ellatix.GltfApi;

namespace DORDEREN.GlbImport;

/// <summary>
/// Builds the static-object bundle for one model set: its material, one sub-object per node of its
/// mesh-atlas glb and one static object per prefab glb (<see cref="PartInputSet.PrefabGlbs"/>).
/// </summary>
public static partial class StaticObjectAssetBundler
{
    /// <summary>A child node whose name starts with this marks its parent's model as terrain.</summary>
    public const string TerrainMarkerPrefix = "_Terrain";

    public static AssetBundle Build(string setPrefix, PartInputSet set)
    {
        // Derived from the set stem, e.g. "Hull" becomes "Hull_Material". Sub-object models
        // reference the material by this id.
        string materialId = set.Stem + "_Material";

        AssetBundle bundle = new() { Id = null }; // Id lives in the filename for bundles
        FileInfo? atlas = set.MeshAtlasGlb;
        if (atlas != null)
            bundle.Assets.Add(new MeshAtlasFileReference { Id = null, LocalPath = "Meshes/" + atlas.Name });
        // The material is added even when the set has no mesh atlas.
        bundle.Assets.Add(Material(set, materialId));

        // Every atlas node becomes a sub-object, except those whose names start with '_' or end with "_VM".
        if (atlas != null)
        {
            using GltfLoader loader = new(atlas.FullName);
            Node[] nodes = loader.GltfJson.Nodes;
            Mesh[] meshes = loader.GltfJson.Meshes;

            foreach (Node node in nodes)
            {
                string name = node.Name ?? "";
                // Skips helper nodes with a '_' prefix, such as _ColPrim and _Terrain markers.
                if (name.StartsWith('_') || name.EndsWith("_VM")) continue;

                bundle.Assets.Add(SubObject(setPrefix, node, nodes, meshes, materialId));
            }
        }

        foreach (FileInfo prefab in set.PrefabGlbs)
            bundle.Assets.Add(StaticObject(setPrefix, prefab));

        return bundle;
    }

    /// <summary>The set's PBR maps, each only when its image exists.</summary>
    private static PbrMaterialReference Material(PartInputSet set, string materialId)
    {
        PbrMaterialReference material = new() { Id = materialId };

        if (set.Diffuse != null) material.DiffuseReference = Texture<TextureReference>(set.Diffuse);
        if (set.Normal != null) material.NormalReference = Texture<TexturePowerReference>(set.Normal);
        if (set.AoRoughMetal != null) material.PBRMap = Texture<TextureReference>(set.AoRoughMetal);
        if (set.ThinFilm != null) material.ThinFilmMap = Texture<TextureReference>(set.ThinFilm);
        if (set.Emissive != null) material.EmissiveMap = Texture<TextureReference>(set.Emissive);
        if (set.Alpha != null) material.AlphaMap = Texture<TextureReference>(set.Alpha);

        return material;
    }

    private static T Texture<T>(FileInfo png) where T : TextureReference, new()
    {
        return new()
        {
            Id = null,
            Category = TextureCategory.Vessel,
            LocalPath = "Textures/" + Path.GetFileNameWithoutExtension(png.Name) + ".ktx2"
        };
    }

    /// <summary>One sub-object of this model set's mesh-atlas - a single mesh its bundles place as a unit.</summary>
    private static StaticSubObjectTemplate SubObject(string setPrefix, Node node, Node[] nodes, Mesh[] meshes, string materialId)
    {
        string name = node.Name!;
        StaticSubObjectTemplate subObject = new() { Id = name };

        // The mesh is referenced by the node's name, not by the glTF mesh's name.
        subObject.Models.Add(new PartModelModule.Template
        {
            Id = name + "_Model",
            Mesh = new MeshReference { Id = name },
            Material = new PbrMaterialReference { Id = materialId },
            Terrain = HasTerrainMarker(node, nodes)
        });

        // Only the node's direct "_ColPrim" children feed its collider.
        ColliderModule.Template? collider = GlbColliders.Build(setPrefix, nodes, meshes, ColliderNodeIndices(node, nodes));
        if (collider != null) subObject.Colliders.Add(collider);

        return subObject;
    }

    /// <summary>An instanced-object template named after the prefab file, listing its mesh nodes as instances.</summary>
    private static StaticObjectTemplate StaticObject(string setPrefix, FileInfo prefab)
    {
        using GltfLoader loader = new(prefab.FullName);
        Node[] nodes = loader.GltfJson.Nodes;
        Mesh[] meshes = loader.GltfJson.Meshes;

        StaticObjectTemplate prefabTemplate = new() { Id = Path.GetFileNameWithoutExtension(prefab.Name) };

        // Nodes prefixed "_ColPrim" are collider primitives.
        List<int> primitiveScopeNodeIndices = [];
        // Unlike atlas sub-objects, a prefab collects "_ColPrim" nodes from anywhere in the file,
        // at any depth.
        for (int i = 0; i < nodes.Length; i++)
            if ((nodes[i].Name ?? "").StartsWith("_ColPrim")) primitiveScopeNodeIndices.Add(i);

        // Each mesh node whose name doesn't start with '_' places its mesh's sub-object.
        foreach (Node node in nodes)
        {
            string nodeName = node.Name ?? "";
            if (nodeName.StartsWith('_')) continue;
            // Nodes without a mesh place nothing.
            if (node.Mesh is not { } meshIndex) continue;

            // InstanceOf drops trailing digits and dots, e.g. "Tank.001" or "Tank2" become "Tank",
            // to name the atlas sub-object being placed.
            string meshName = meshes[meshIndex].Name ?? "";
            prefabTemplate.SubObjectInstances.Add(new StaticSubObjectInstance
            {
                Id = meshName,
                InstanceOf = StripTrailingNumber(meshName),
                Transform = GlbTransforms.BuildTransform(node)
            });
        }

        ColliderModule.Template? collider = GlbColliders.Build(setPrefix, nodes, meshes, primitiveScopeNodeIndices);
        if (collider != null) prefabTemplate.Colliders.Add(collider);

        return prefabTemplate;
    }

    /// <summary>True when any child of <paramref name="node"/> is a terrain-geometry marker.</summary>
    private static bool HasTerrainMarker(Node node, Node[] nodes)
    {
        int[]? children = node.Children;
        if (children == null) return false;

        foreach (int child in children)
        {
            // Ordinal comparison, so the prefix match is case-sensitive.
            if ((nodes[child].Name ?? "").StartsWith(TerrainMarkerPrefix, StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>Indices of <paramref name="node"/>'s collider primitive nodes, in enumeration order.</summary>
    private static List<int> ColliderNodeIndices(Node node, Node[] nodes)
    {
        List<int> indices = [];
        int[]? children = node.Children;
        if (children == null)
        {
            return indices;
        }

        foreach (int child in children)
        {
            if ((nodes[child].Name ?? "").StartsWith("_ColPrim")) indices.Add(child);
        }

        return indices;
    }

    private static string StripTrailingNumber(string name) => TrailingNumber().Replace(name, "");

    [System.Text.RegularExpressions.GeneratedRegex(@"[\.\d]+$")]
    private static partial System.Text.RegularExpressions.Regex TrailingNumber();
}
