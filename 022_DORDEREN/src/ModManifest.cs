/*
 * Keeps the ordered list of mod entries and writes it to the local manifest as a TOML mods array.
 * After writing, Save records each entry's enabled flag in State and its position in Index.
 * IsChanged compares against these to report unsaved toggles or reordering.
 */
using System.IO;
using System.Text;
using Tomlet.Attributes;

namespace DORDEREN;

public class ModManifest
{
	[TomlProperty("mods")]
    [TomlDoNotInlineObject]
    public List<ModEntry> Mods { get; set; } = new(5);
	public ModManifest(ModManifest manifest = null)
	{
		if (manifest is null)
			return;

		// Copying builds new ModEntry objects, so editing the copy leaves the source list
		// unchanged.
		Mods = new List<ModEntry>(manifest.Mods.Count);
		foreach (var mod in manifest.Mods)
		{
			Mods.Add(new ModEntry(mod));
		}
	}
	public void Save()
	{
		var builder = new StringBuilder();
		foreach (var mod in Mods)
		{
			builder.AppendLine($"[[mods]]");
			builder.AppendLine($"id = \"{mod.Id}\"");
			builder.AppendLine($"enabled = {mod.Enabled.ToString().ToLowerInvariant()}");
			builder.AppendLine(); // Blank line between tables
		}

		File.WriteAllText(ModLibrary.LocalManifestPath, builder.ToString());

		for (var i = 0; i < Mods.Count; i++)
		{
			Mods[i].State = Mods[i].Enabled;
			Mods[i].Index = i;
		}
	}

	public bool IsChanged()
    {
		for (var i = 0; i < Mods.Count; i++)
		{
            var mod = Mods[i];
			// Example: moving an entry from position 2 to 0 leaves its Index at 2, so a change is
			// reported.
			if(mod.Enabled != mod.State)
				return true;
			if(mod.Index != i)
				return true;
		}

		return false;
	}
}


public class ModEntry
{
	[TomlProperty("id")]
	public string Id { get; set; } = string.Empty;
	[TomlField("enabled")]
	public bool Enabled = true;
    [TomlNonSerialized] public int Index = -1;
    [TomlNonSerialized] public bool Core = false;
	[TomlNonSerialized] public bool State;
	[TomlNonSerialized] public bool New = false;

	public ModEntry() {}

    public ModEntry(ModEntry mod)
	{
        Id = mod.Id;
        Enabled = mod.Enabled;
        Index = mod.Index;
        Core = mod.Core;
		State = mod.State;
		New = mod.New;
    }

	/// <summary>
	/// A newly found mod starts disabled and is placed after the existing entries.
	/// </summary>
	public ModEntry(string id, int modsCount)
    {
        Id = id;
        Enabled = false;
        Core = false;
        Index = modsCount;
		New = true;
    }
    
	public bool Exists()
	{
        // The mod counts as present if a mod.toml exists either under the local mods folder or
        // under Content.
        var internalModDir = Path.Combine("Content", Id, "mod.toml");
        var gameModDir = Path.Combine(ModLibrary.LocalModsFolderPath, Id, "mod.toml");
        return File.Exists(gameModDir) || File.Exists(internalModDir);
	}
}
