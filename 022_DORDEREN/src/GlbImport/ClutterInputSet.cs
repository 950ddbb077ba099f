using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORDEREN.GlbImport;

public sealed class ClutterInputSet
{
    public required string Stem;
    public required FileInfo Glb;

    /// <summary>
    ///     Textures keyed by the material name. A material name may itself contain underscores, so the file
    ///     name is split at its final underscore.
    /// </summary>
    public readonly Dictionary<string, Dictionary<ClutterMapType, FileInfo>> MaterialTextures =
        new Dictionary<string, Dictionary<ClutterMapType, FileInfo>>(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<FileInfo> AllTextures
    {
        get
        {
            foreach (var (_, types) in MaterialTextures)
            {
                foreach (var (_, texture) in types)
                {
                    yield return texture;
                }
            }
        }
    }

    /// <summary>
    ///     Groups one directory into clutter input sets, one per GLB, and offers every texture in it to every
    ///     set.
    /// </summary>
    public static IEnumerable<ClutterInputSet> FromDirectory(DirectoryInfo directory)
    {
        var sets = new List<ClutterInputSet>();
        var textures = new List<FileInfo>();

        // Only the top level of the directory is read, and only .glb and .png files count.
        foreach (var file in directory.GetFiles())
        {
            if (file.Name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
            {
                sets.Add(new ClutterInputSet
                {
                    Stem = Path.GetFileNameWithoutExtension(file.Name),
                    Glb = file,
                });
            }
            else if (file.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                textures.Add(file);
            }
        }

        // A texture may belong to more than one set, since two objects can be different models sharing a
        // material.
        foreach (var set in sets)
        {
            // Every set receives every texture. KeepOnly later drops the ones its GLB does not
            // use.
            foreach (var texture in textures) set.Add(texture);
        }

        return sets;
    }

    public Dictionary<ClutterMapType, FileInfo> TexturesFor(string materialName)
        => MaterialTextures.TryGetValue(materialName, out var found)
            ? found
            : new Dictionary<ClutterMapType, FileInfo>();

    /// <summary>
    ///     Drops textures whose material is not one the GLB actually uses.
    /// </summary>
    public void KeepOnly(IEnumerable<string> materialNames)
    {
        var keep = new HashSet<string>(materialNames, StringComparer.OrdinalIgnoreCase);

        foreach (var name in MaterialTextures.Keys.ToList())
        {
            if (!keep.Contains(name)) MaterialTextures.Remove(name);
        }
    }

    private void Add(FileInfo file)
    {
        var name = Path.GetFileNameWithoutExtension(file.Name);

        var split = name.LastIndexOf('_');
        // A name with no underscore (-1), or only a leading one (0, which would leave an empty
        // material name), is not a texture of any material.
        if (split <= 0) return;

        // Files with an unknown suffix, such as "Bark_Diffuse_2.png", are ignored without a
        // warning.
        if (!TryParseType(name[(split + 1)..], out var type)) return;

        // The name is split at the final underscore. "Pine_Bark_Normal.png" gives material
        // "Pine_Bark" and type Normal.
        var materialName = name[..split];
        if (!MaterialTextures.TryGetValue(materialName, out var byType))
        {
            MaterialTextures[materialName] = byType = new Dictionary<ClutterMapType, FileInfo>();
        }

        // A second file for the same material and type replaces the first, so the last one
        // returned by GetFiles wins.
        byType[type] = file;
    }

    private static bool TryParseType(string suffix, out ClutterMapType type)
    {
        // Suffixes match ignoring case, so "_diffuse" and "_DIFFUSE" both name diffuse maps.
        switch (suffix.ToLowerInvariant())
        {
            case "diffuse": type = ClutterMapType.Diffuse; return true;
            case "normal": type = ClutterMapType.Normal; return true;
            case "pbr": type = ClutterMapType.Pbr; return true;
            case "opacity": type = ClutterMapType.Opacity; return true;
            case "thickness": type = ClutterMapType.Thickness; return true;
            default:
                type = ClutterMapType.Diffuse;
                return false;
        }
    }
}
