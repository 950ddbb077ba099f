/*
 * Turns one GLB, plus the PNG textures offered to its input set, into an AssetBundle holding one
 * mesh atlas reference, one material per glTF material and one clutter object template per object
 * root node. Build drives the whole path. Material ids are taken from the glTF material array in
 * index order, so a primitive's material index can index that array directly, and only then are
 * the set's textures trimmed to those ids. Each object root yields five LOD slots filled from its
 * _Lod children, with screen sizes, mesh ids and material references checked along the way, and
 * colliders gathered from its whole subtree. Invalid input throws, while softer problems are
 * printed as warnings that begin with setPrefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ellatix.GltfApi;

namespace DORDEREN.GlbImport;

/// <summary>
///     Builds ground-clutter asset bundles from authored glTFs.
/// </summary>
public static partial class ClutterAssetBundler
{
    /// <summary>
    ///     The custom properties an object, LOD or material is allowed to carry.
    ///
    ///     Anything else is reported. A misspelt property is otherwise invisible: the value simply never applies
    ///     and the object looks as though the feature is broken.
    /// </summary>
    private static readonly HashSet<string> ObjectProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "lodScreenSizes",
    };

    /// <summary>
    /// Keys checked on each LOD node. castShadows is the only one read, and it sets the LOD
    /// reference's CastShadows directly.
    /// </summary>
    private static readonly HashSet<string> LodProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "castShadows",
    };

    /// <summary>
    /// Keys checked on each glTF material. Every name here is read in Material. castShadows also
    /// appears at LOD level, where it is a separate setting on a different object.
    /// </summary>
    private static readonly HashSet<string> MaterialProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "doubleSided",
        "alphaCutoff",
        "useTerrainMask",
        "receiveShadows",
        "castShadows",
        "biasNormalsUp",
        "applyExtraSpec",
        "distanceFadeDither",
    };

    /// <summary>
    ///     Node names that mark a LOD: "&lt;object&gt;_Lod&lt;index&gt;".
    /// </summary>
    [GeneratedRegex(@"_Lod(?<index>\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex LodSuffix();

    /// <summary>
    /// setPrefix begins every console message and is passed to the key checks, and contentSubpath
    /// goes into every local path through ContentPath. Any exception aborts the whole set, so a
    /// bundle is returned only after every material and every object has been built.
    /// </summary>
    public static AssetBundle Build(string setPrefix, ClutterInputSet set, string contentSubpath)
    {
        // The loader is disposed when Build returns or throws. The extras are read separately,
        // straight from the same file path.
        using var loader = new GltfLoader(set.Glb.FullName);
        var extras = GlbExtras.Read(set.Glb.FullName);
        var gltf = loader.GltfJson;

        var bundle = new AssetBundle { Id = null };

        // The mesh atlas is the single asset that references the GLB itself.
        bundle.Assets.Add(new MeshAtlasFileReference
        {
            Id = set.Stem,
            LocalPath = ContentPath("Meshes", contentSubpath, set.Glb.Name),
            HostOnly = true,
        });

        // Materials are assembled from the textures that sit next to the GLB. Their order has to match the
        // order of the materials inside it, because primitives refer to materials by index.
        var materialIds = MaterialIds(set, gltf);

        // Material i is built from glTF material i. This keeps materialIds usable as the index map
        // that ClutterObject relies on later.
        for (var materialIndex = 0; materialIndex < materialIds.Length; materialIndex++)
        {
            bundle.Assets.Add(Material(
                setPrefix, materialIds[materialIndex], set, contentSubpath, extras, materialIndex));
        }

        // Must run after MaterialIds. Texture groups whose material name is not among this GLB's
        // materials (compared case-insensitively) are removed from the set.
        set.KeepOnly(materialIds);

        // Shared between the mesh ids of every object, and checked against the glTF mesh data. The game can
        // only address a mesh atlas entry by the mesh data's name, so the two have to agree.
        var meshNameCounts = MeshNameCounts(gltf);

        var objectCount = 0;
        // Indices of collider marker nodes claimed by some object. The loop after the object scan
        // uses them to warn about stray colliders.
        var ownedMarkers = new HashSet<int>();

        // Every node is tested, so templates are added in glTF node order, after the atlas and the
        // materials.
        for (var nodeIndex = 0; nodeIndex < gltf.Nodes.Length; nodeIndex++)
        {
            if (!IsObjectRoot(gltf, nodeIndex)) continue;

            ownedMarkers.UnionWith(GlbColliders.MarkersUnder(gltf.Nodes, nodeIndex));

            bundle.Assets.Add(ClutterObject(
                setPrefix, gltf, nodeIndex, set.Stem, materialIds, meshNameCounts, extras));
            objectCount++;
        }

        // A GLB without object roots is an error rather than an empty bundle.
        if (objectCount == 0)
        {
            throw new Exception(
                $"'{set.Glb.Name}' has no clutter objects. Each object needs an Empty named after it, with "
                + $"'<Empty>_Lod<N>' children.");
        }

        // Anything else named like a collider is almost certainly a mistake.
        for (var nodeIndex = 0; nodeIndex < gltf.Nodes.Length; nodeIndex++)
        {
            var name = gltf.Nodes[nodeIndex].Name ?? "";
            // The prefix test is ordinal, so a name such as '_colprim1' is neither matched nor
            // warned about here.
            if (name.StartsWith("_ColPrim", StringComparison.Ordinal) && !ownedMarkers.Contains(nodeIndex))
            {
                Console.WriteLine($"{setPrefix}[WARNING] Collider '{name}' is not under a clutter object and was ignored.");
            }
        }

        return bundle;
    }

    /// <summary>
    ///     Builds one clutter object from its LOD nodes. The LOD nodes are children named
    ///     "&lt;object&gt;_Lod&lt;N&gt;".
    /// </summary>
    private static ClutterObjectTemplate ClutterObject(
        string setPrefix,
        Gltf gltf,
        int nodeIndex,
        string atlasId,
        string[] materialIds,
        Dictionary<string, int> meshNameCounts,
        GlbExtras extras)
    {
        var node = gltf.Nodes[nodeIndex];
        var objectName = node.Name!;
        var objectExtras = extras.ForNode(nodeIndex);

        GlbExtras.CheckKeys(setPrefix, objectExtras, ObjectProperties, $"Clutter object '{objectName}'");

        // Read before any LOD is examined, so a missing or malformed lodScreenSizes fails first.
        var screenSizes = ScreenSizes(objectName, objectExtras);

        var lodNodeIndices = LodNodes(gltf, node, objectName);

        var template = new ClutterObjectTemplate
        {
            Id = objectName,
            AtlasId = atlasId,
        };

        // Example: with only LOD 0 and LOD 1, Math.Min gives index 1 for slots 2, 3 and 4. All
        // three reuse LOD 1's node, each with its own size from screenSizes[2], [3] and [4].
        for (var slot = 0; slot < 5; slot++)
        {
            // Missing slots repeat the final LOD.
            var lod = lodNodeIndices[Math.Min(slot, lodNodeIndices.Count - 1)];
            var lodNode = gltf.Nodes[lod];
            var meshNodes = LodMeshNodes(gltf, lod, objectName);
            // A repeated LOD node has its keys checked again for every slot it fills.
            var lodExtras = extras.ForNode(lod);

            GlbExtras.CheckKeys(setPrefix, lodExtras, LodProperties, $"LOD '{lodNode.Name}' of '{objectName}'");

            var lodReference = new GroundClutterLodReference
            {
                MinScreenSizePixels = screenSizes[slot],
                MeshIds = [],
                MaterialReferences = [],
            };

            if (GlbExtras.TryGetBool(lodExtras, "castShadows", out var castShadows))
            {
                lodReference.CastShadows = castShadows;
            }

            // The sorted set gives each material one reference per LOD, in ascending index order,
            // even when several meshes share it.
            var materialIndices = new SortedSet<int>();

            foreach (var meshNode in meshNodes)
            {
                var meshNodeData = gltf.Nodes[meshNode];
                // LodMeshNodes only returns nodes whose Mesh is set, so Value is present here.
                var meshIndex = meshNodeData.Mesh!.Value;
                var meshName = gltf.Meshes[meshIndex].Name ?? "";

                // The game can only address a mesh atlas entry by the mesh data's name, so the two have to
                // match.
                if (meshName != (meshNodeData.Name ?? ""))
                {
                    throw new Exception(
                        $"'{meshNodeData.Name}' in LOD '{lodNode.Name}' of '{objectName}' has mesh data named "
                        + $"'{meshName}'. The mesh data and the object must share a name, otherwise the game "
                        + $"cannot address the mesh.");
                }

                // The lookup cannot miss, because meshName came from gltf.Meshes. The counts cover
                // every mesh in the file, so a clash with a mesh of an unrelated object also
                // fails.
                if (meshNameCounts[meshName] > 1)
                {
                    throw new Exception(
                        $"Mesh '{meshName}' appears {meshNameCounts[meshName]} times in the atlas. Mesh names "
                        + $"must be unique.");
                }

                lodReference.MeshIds.Add(new SerializedReference(meshName));

                materialIndices.UnionWith(UsedMaterials(gltf, meshIndex));
            }

            foreach (var materialIndex in materialIndices)
            {
                // Primitive material indices are not validated elsewhere, so one past the end of
                // the material array is caught here.
                if (materialIndex >= materialIds.Length)
                {
                    throw new Exception(
                        $"LOD '{lodNode.Name}' of '{objectName}' uses material index {materialIndex}, "
                        + $"which the atlas does not define.");
                }

                lodReference.MaterialReferences.Add(MaterialReference(materialIds[materialIndex]));
            }

            template.Lods.Add(lodReference);
        }

        // Only a note, not a warning: fewer than five LODs is allowed.
        if (lodNodeIndices.Count < 5)
        {
            Console.WriteLine(
                $"{setPrefix}'{objectName}' defines {lodNodeIndices.Count} LODs; "
                + $"LOD {lodNodeIndices.Count - 1} was repeated to fill 5 slots.");
        }

        // Collider markers may sit anywhere under the object, and may belong to any of its LODs. They are
        // object-wide, so they are gathered across the whole subtree.
        var markerIndices = GlbColliders.MarkersUnder(gltf.Nodes, nodeIndex);
        template.Colliders.AddRange(GlbColliders.BuildList(
            setPrefix, gltf.Nodes, gltf.Meshes, markerIndices, nodeIndex));

        return template;
    }

    /// <summary>
    ///     The child nodes named "&lt;object&gt;_Lod&lt;N&gt;", ordered by N. They must be contiguous from LOD 0.
    /// </summary>
    private static List<int> LodNodes(Gltf gltf, Node node, string objectName)
    {
        // Keyed by LOD index, so Values come back sorted by index whatever the child order.
        // Example: children Rock_Lod2, Rock_Lod0 and Rock_Lod1 yield their node indices in order
        // 0, 1, 2.
        var byIndex = new SortedDictionary<int, int>();

        foreach (var child in node.Children ?? [])
        {
            var childNode = gltf.Nodes[child];
            var name = childNode.Name ?? "";

            // The suffix regex ignores case but the prefix test is ordinal. So 'Rock_lod0' under
            // 'Rock' matches the regex, fails the prefix test and throws. Children without the
            // suffix are skipped silently.
            var match = LodSuffix().Match(name);
            if (!match.Success) continue;

            if (!name.StartsWith($"{objectName}_Lod", StringComparison.Ordinal))
            {
                throw new Exception(
                    $"LOD '{name}' of '{objectName}' must be named '{objectName}_Lod<N>'.");
            }

            // \d+ can match more digits than an int holds, in which case int.Parse throws
            // OverflowException.
            var lodIndex = int.Parse(match.Groups["index"].Value);
            if (lodIndex >= 5)
            {
                throw new Exception(
                    $"LOD '{name}' of '{objectName}' is out of range. LOD indices are "
                    + $"0 to 4.");
            }

            if (!byIndex.TryAdd(lodIndex, child))
            {
                throw new Exception($"'{objectName}' defines LOD {lodIndex} more than once.");
            }
        }

        if (byIndex.Count == 0)
        {
            throw new Exception(
                $"'{objectName}' has no LOD children named '{objectName}_Lod<N>'.");
        }

        // Keys are ascending, so comparing each one with a running counter finds the first gap.
        // Example: keys 0, 1, 3. The third comparison is 3 against 2, expected then advances to 3,
        // and the message reports LOD 2.
        var expected = 0;
        foreach (var index in byIndex.Keys)
        {
            if (index != expected++)
            {
                throw new Exception(
                    $"'{objectName}' is missing LOD {expected - 1}. LODs must start at 0 with no gaps.");
            }
        }

        return byIndex.Values.ToList();
    }

    /// <summary>
    ///     The meshes that make up one LOD.
    ///
    ///     A LOD node usually carries the mesh itself. Otherwise its mesh children are used, skipping those
    ///     whose names start with an underscore, ordered by name.
    /// </summary>
    private static List<int> LodMeshNodes(Gltf gltf, int lodNodeIndex, string objectName)
    {
        var node = gltf.Nodes[lodNodeIndex];

        // A LOD node that carries its own mesh uses only that mesh, and its children are not
        // examined.
        if (node.Mesh != null)
        {
            return [lodNodeIndex];
        }

        var meshNodes = new List<int>();

        foreach (var child in node.Children ?? [])
        {
            var childNode = gltf.Nodes[child];
            // Underscore-prefixed children, such as collider markers, are skipped. So are children
            // without a mesh, and grandchildren are never searched.
            if ((childNode.Name ?? "").StartsWith('_')) continue;

            if (childNode.Mesh != null)
            {
                meshNodes.Add(child);
            }
        }

        if (meshNodes.Count == 0)
        {
            throw new Exception(
                $"LOD '{node.Name}' of '{objectName}' has no mesh, and no mesh children to group.");
        }

        // The ordinal sort makes the mesh id order independent of child order in the file.
        meshNodes.Sort((left, right) => string.CompareOrdinal(gltf.Nodes[left].Name, gltf.Nodes[right].Name));

        return meshNodes;
    }

    /// <summary>
    /// Requires exactly five strictly decreasing values, and slot N's MinScreenSizePixels is
    /// sizes[N]. Example: 400, 200, 100, 50, 25 passes, while 400, 200, 200, 50, 25 fails because
    /// equal neighbours are rejected.
    /// </summary>
    private static float[] ScreenSizes(string objectName, IReadOnlyDictionary<string, JsonElement> objectExtras)
    {
        if (!GlbExtras.TryGetFloats(objectExtras, "lodScreenSizes", out var sizes))
        {
            throw new Exception($"Clutter object '{objectName}' has no 'lodScreenSizes' custom property.");
        }

        if (sizes.Length != 5)
        {
            throw new Exception(
                $"Clutter object '{objectName}' lists {sizes.Length} LOD screen sizes. "
                + $"Exactly 5 are required.");
        }

        for (var i = 1; i < sizes.Length; i++)
        {
            if (sizes[i] >= sizes[i - 1])
            {
                throw new Exception(
                    $"Clutter object '{objectName}' has LOD screen sizes that do not decrease: "
                    + $"{string.Join(", ", sizes)}.");
            }
        }

        return sizes;
    }

    /// <summary>
    /// A primitive without a material is counted as material 0, so it pulls in a reference to the
    /// first material.
    /// </summary>
    private static SortedSet<int> UsedMaterials(Gltf gltf, int meshIndex)
    {
        var indices = new SortedSet<int>();
        foreach (var primitive in gltf.Meshes[meshIndex].Primitives)
        {
            indices.Add(primitive.Material ?? 0);
        }

        return indices;
    }

    /// <summary>
    /// A root is a node whose name does not start with an underscore, that has no mesh and no null
    /// Children array, and that has at least one child ending in _Lod plus digits (ignoring case).
    /// Build tests every node, so a root nested under another root also becomes an object.
    /// </summary>
    private static bool IsObjectRoot(Gltf gltf, int nodeIndex)
    {
        var node = gltf.Nodes[nodeIndex];
        var name = node.Name ?? "";

        // Underscore-prefixed nodes and mesh nodes are never roots.
        if (name.StartsWith('_') || node.Mesh != null || node.Children == null) return false;

        foreach (var child in node.Children)
        {
            if (LodSuffix().IsMatch(gltf.Nodes[child].Name ?? "")) return true;
        }

        return false;
    }

#region Materials

    /// <summary>
    /// Ids are the glTF material names in array order. Blank names are rejected, and so are names
    /// that differ only in case, which matches the case-insensitive texture lookup in
    /// ClutterInputSet.
    /// </summary>
    private static string[] MaterialIds(ClutterInputSet set, Gltf gltf)
    {
        var materials = gltf.Materials ?? [];
        if (materials.Length == 0) throw new Exception($"'{set.Glb.Name}' has no materials.");

        var ids = new string[materials.Length];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < materials.Length; i++)
        {
            var name = materials[i].Name ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new Exception($"'{set.Glb.Name}' has an unnamed material at index {i}.");
            }

            if (!seen.Add(name))
            {
                throw new Exception($"'{set.Glb.Name}' defines material '{name}' more than once.");
            }

            ids[i] = name;
        }

        return ids;
    }

    /// <summary>
    ///     Counts how often each mesh name appears in the glTF.
    /// </summary>
    private static Dictionary<string, int> MeshNameCounts(Gltf gltf)
    {
        // Unnamed meshes are all counted under the empty string, so two of them count as a
        // duplicate.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var mesh in gltf.Meshes)
        {
            var name = mesh.Name ?? "";
            counts.TryGetValue(name, out var count);
            counts[name] = count + 1;
        }

        return counts;
    }

    /// <summary>
    /// Textures are found by material id. At least one is required, while a missing diffuse only
    /// prints a warning. Texture returns a TexturePowerReference for normal maps, which is what the
    /// cast in the Normal case relies on.
    /// </summary>
    private static GroundClutterMaterialReference Material(
        string setPrefix,
        string materialId,
        ClutterInputSet set,
        string contentSubpath,
        GlbExtras extras,
        int materialIndex)
    {
        var reference = MaterialReference(materialId);
        var textures = set.TexturesFor(materialId);

        if (textures.Count == 0)
        {
            throw new Exception(
                $"Material '{materialId}' has no textures. Name them "
                + $"'{materialId}_Diffuse.png', '{materialId}_Normal.png' and so on, alongside the GLB.");
        }

        if (!textures.ContainsKey(ClutterMapType.Diffuse))
        {
            Console.WriteLine($"{setPrefix}[WARNING] Material '{materialId}' has no diffuse texture.");
        }

        // Each map type appears at most once per material, so each texture slot is assigned at
        // most once.
        foreach (var (type, png) in textures)
        {
            var texture = Texture(type, png, contentSubpath);

            switch (type)
            {
                case ClutterMapType.Diffuse:
                    reference.DiffuseReference = texture; break;
                case ClutterMapType.Normal:
                    reference.NormalReference = (TexturePowerReference)texture; break;
                case ClutterMapType.Pbr:
                    reference.PBRMap = texture; break;
                case ClutterMapType.Opacity:
                    reference.OpacityMap = texture; break;
                case ClutterMapType.Thickness:
                    reference.ThicknessMap = texture; break;
            }
        }

        // Extras are looked up by glTF material index, the same index materialIds uses.
        var materialExtras = extras.ForMaterial(materialIndex);
        GlbExtras.CheckKeys(setPrefix, materialExtras, MaterialProperties, $"Material '{materialId}'");

        // Each setting is applied only when its key is present. Absent ones keep the null set by
        // MaterialReference.
        if (GlbExtras.TryGetFloat(materialExtras, "alphaCutoff", out var cutoff))
        {
            reference.AlphaCutoff = new FloatReference(cutoff);
        }

        if (GlbExtras.TryGetBool(materialExtras, "useTerrainMask", out var terrainMask))
        {
            reference.UseTerrainMask = new BoolReference(terrainMask);
        }

        if (GlbExtras.TryGetBool(materialExtras, "doubleSided", out var doubleSided))
        {
            reference.DoubleSided = new BoolReference(doubleSided);
        }

        if (GlbExtras.TryGetBool(materialExtras, "castShadows", out var material_cast))
        {
            reference.CastShadows = new BoolReference(material_cast);
        }

        if (GlbExtras.TryGetBool(materialExtras, "receiveShadows", out var receiveShadows))
        {
            reference.ReceiveShadows = new BoolReference(receiveShadows);
        }

        if (GlbExtras.TryGetBool(materialExtras, "biasNormalsUp", out var biasNormalsUp))
        {
            reference.BiasNormalsUp = new BoolReference(biasNormalsUp);
        }

        if (GlbExtras.TryGetBool(materialExtras, "applyExtraSpec", out var applyExtraSpec))
        {
            reference.ApplyExtraSpec = new BoolReference(applyExtraSpec);
        }

        if (GlbExtras.TryGetBool(materialExtras, "distanceFadeDither", out var distanceFadeDither))
        {
            reference.DistanceFadeDither = new BoolReference(distanceFadeDither);
        }

        return reference;
    }

    /// <summary>
    /// Also used by ClutterObject for per-LOD material references, where only the Id is filled and
    /// every optional setting stays null.
    /// </summary>
    private static GroundClutterMaterialReference MaterialReference(string materialId)
        => new GroundClutterMaterialReference
        {
            Id = materialId,
            AlphaCutoff = null,
            UseTerrainMask = null,
            DoubleSided = null,
            CastShadows = null,
            ReceiveShadows = null,
            BiasNormalsUp = null,
            ApplyExtraSpec = null,
            DistanceFadeDither = null,
        };

    /// <summary>
    /// The path names the .ktx2 file and keeps the PNG's base name. Example: 'Grass_Normal.png'
    /// with subpath 'Nature' gives 'Textures/Nature/Grass_Normal.ktx2'.
    /// </summary>
    private static TextureReference Texture(ClutterMapType type, FileInfo png, string contentSubpath)
    {
        var path = ContentPath("Textures", contentSubpath, Path.GetFileNameWithoutExtension(png.Name) + ".ktx2");

        if (type == ClutterMapType.Normal)
        {
            return new TexturePowerReference { Id = null, Category = TextureCategory.Terrain, LocalPath = path };
        }

        return new TextureReference { Id = null, Category = TextureCategory.Terrain, LocalPath = path };
    }

    /// <summary>
    ///     Builds a content path. An empty subpath leaves just the category folder.
    /// </summary>
    private static string ContentPath(string root, string contentSubpath, string fileName)
        => string.IsNullOrEmpty(contentSubpath)
            ? $"{root}/{fileName}"
            : $"{root}/{contentSubpath.Replace('\\', '/').Trim('/')}/{fileName}";

#endregion
}
