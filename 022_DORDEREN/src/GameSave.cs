/*
 * Abstract base for one saved game, keyed by its name. The constructor's name sets Id, Hash and
 * the context-menu id, while subclasses supply loading, deleting, overwriting, writing, and table
 * and console display.
 */
namespace DORDEREN;

using System;
using System.Xml.Serialization;

public abstract class GameSave(string name) : IListable, IKeyed
{
    public int LookupIndex { get; set; }
    public string Id { get; } = name;
    /// <summary>
    /// Hash is computed once from the constructor name, so it stays consistent with Id.
    /// </summary>
    public KeyHash Hash { get; } = KeyHash.Make(name.AsSpan());

    public long Size { get; set; }
    public string SizeStr { get; set; }

    public VersionInfo Version { get; set; }
    public DateTime LastUpdate { get; set; }
    public string LastUpdateStr { get; set; }

    public virtual void Populate()
    {
        UniverseData = UniverseData.Create();
    }

    public abstract void ToConsole();
    public UniverseData UniverseData = new();

    public abstract void Load();
    public abstract void Delete();
    public abstract void Overwrite();

    public abstract TableString.Row ToRow();

    public abstract void Write();

    protected readonly string _contextTitle = $"####ContextMenu{name}";

    public abstract void DrawInTable();

    /// <summary>
    /// Load runs only if the user confirms this popup.
    /// </summary>
    protected void LoadOnConfirm() => ConfirmActionPopup.Create(Load, "LOAD SAVE", $"You are currently in a game, are you sure you want to load '{Id}'?");
}
