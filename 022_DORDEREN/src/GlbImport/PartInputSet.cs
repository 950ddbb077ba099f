using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DORDEREN.GlbImport;

/**
 * The files one part consists of, grouped by the name they share.
 * 
 * Every file for a part is exported to the same directory and its name begins with the
 * same stem followed by an underscore (for example 'Vulcan_MeshAtlas.glb', 'Vulcan_Diffuse.png'),
 * so the stem is all that is needed to identify which files belong together.
 */
public sealed class PartInputSet
{
	/// The shared name, without any file suffix.
	public required string Stem;

	/// The one combined mesh atlas of the body.
	public FileInfo? MeshAtlasGlb;

	/// Gameplay geometry. Several can exist, one per part kind the body exports.
	public readonly List<FileInfo> PrefabGlbs = new();

	/// Keyframe animation. There can be several.
	public readonly List<FileInfo> AnimationGlbs = new();

	public FileInfo? Diffuse;
	public FileInfo? Normal;
	public FileInfo? AoRoughMetal;
	public FileInfo? ThinFilm;
	public FileInfo? Emissive;
	public FileInfo? Alpha;

	/// Whether the ThinFilm map is a heat map rather than an optical thin-film map.
	public bool HeatMap;

	/// Groups a directory's files into one set per part.
	public static IEnumerable<PartInputSet> FromDirectory(
		DirectoryInfo directory)
	{
		// Matching is case-blind, so "vulcan_Diffuse.png" and "Vulcan_MeshAtlas.glb" land in one
		// set. The set's Stem keeps the casing of whichever file came first.
		var sets = new Dictionary<string, PartInputSet>(StringComparer.OrdinalIgnoreCase);

		foreach (var file in directory.GetFiles())
		{
			var stem = StemOf(file.Name);
			if (!sets.TryGetValue(stem, out var set))
				sets[stem] = set = new() { Stem = stem };

			set.Add(file);
		}

		return sets.Values;
	}

	/// Everything before the first underscore is the shared name. Files without one stand alone.
	static string StemOf(string fileName)
	{
		var index = fileName.IndexOf('_');
		// Only the first underscore counts. "Big_Rocket_MeshAtlas.glb" gives stem "Big", and
		// "Vulcan.glb" gives "Vulcan".
		return index < 0 ? Path.GetFileNameWithoutExtension(fileName) : fileName.Substring(0, index);
	}

	void Add(FileInfo file)
	{
		var name = file.Name;

		// File naming is based on Blender DORDEREN's exports, but we specifically exclude common names
		// that don't match our actual assets.
		if (name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
		{
			// A set holds one atlas, so a later match replaces an earlier one. The single texture
			// slots below work the same way.
			if (name.EndsWith("_MeshAtlas.glb", StringComparison.OrdinalIgnoreCase))
				MeshAtlasGlb = file;
			else if (name.EndsWith("_Anim.glb", StringComparison.OrdinalIgnoreCase))
				AnimationGlbs.Add(file);
			// Matched case-blind, since exports have named this "Prefab" as well as "prefab",
			// and missing one silently drops every part in it.
			else if (name.Contains("_Prefab", StringComparison.OrdinalIgnoreCase))
				PrefabGlbs.Add(file);

			// .glb files that match none of the suffixes are ignored.
			return;
		}

		// Be careful of things like .png.meta or .png.import or other names for file exports for
		// engines that aren't DORDEREN because we are not those.
		if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
			return;

		// These tokens also match things like "diffuse2" or "normalMaps" because we don't
		// really want to worry about version numbers for models that export them and it's
		// more generalizable if people want to name their textures other things.
		if (Contains(name, "diffuse")) Diffuse = file;
		else if (Contains(name, "normal")) Normal = file;
		else if (Contains(name, "pbr")) AoRoughMetal = file;
		else if (Contains(name, "tfi"))
		{
			ThinFilm = file;
			// "tfi_heat" marks the map as a heat map rather than an optical film.
			if (Contains(name, "tfi_heat"))
				HeatMap = true;
		}
		else if (Contains(name, "emissive")) Emissive = file;
		else if (Contains(name, "alpha")) Alpha = file;
	}

	static bool Contains(string value, string token)
	{
		return value.Contains(token, StringComparison.OrdinalIgnoreCase);
	}
}
