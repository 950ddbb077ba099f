/*
 * Holds a list of heightmaps read from XML and picks one by a key hash, so the same hash always
 * maps to the same heightmap while the list is unchanged. A collection with no items acts as a
 * reference: Populate then looks it up in PlanetRandomHeightmapLibrary by its hash and falls back
 * to itself when nothing is found. OnDataLoad runs the base load first, then registers and loads
 * each item.
 */
using System.Xml.Serialization;

namespace DORDEREN;

[XmlRoot("RandomHeightmapCollection")]
public class RandomHeightmapCollection : SerializedId
{
    public const string DEFAULT_ID = "Default";
    
    [XmlElement("Height")]
    public List<HeightReference> Items = [];
    
    private readonly SerializedCollection<HeightReference> _lookupTextures = new("heightmaps");
    
    public RandomHeightmapCollection() {}
    public RandomHeightmapCollection(string id) => Id = id;
    public HeightReference? Get(string hash) => Get(KeyHash.Make(hash));
    
    public HeightReference? Get(KeyHash hash) => _lookupTextures.Find(hash);
    public HeightReference? GetRandom(string hash) => GetRandom(KeyHash.Make(hash));
    
    public HeightReference? GetRandom(KeyHash hash)
    {
        if (Items.Count == 0)
            return null;

        var key = hash.Code;
        // For example, a code of 17 with five items gives index 2. An empty list gives null.
        var index = (int) (key % (uint) Items.Count);

        return Items[index];
    }
    
    /// <summary>
    /// True for an empty list, because All over no items returns true.
    /// </summary>
    public bool IsLoaded => Items.All(x => x.IsLoaded());
    
    public override bool IsReference() => Items.Count == 0;
    
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        foreach (var item in Items)
        {
            // Each item is added to the ImGui view before its own data load.
            item.AddToImgui();
            item.OnDataLoad(mod);
        }
    }
    
    public override RandomHeightmapCollection Populate()
    {
        if(IsReference())
            return PlanetRandomHeightmapLibrary.Find(Hash) ?? this;

        return this;
    }

    public int Length => Items.Count;

    /// <summary>
    /// Throws for an index outside 0 to Length - 1.
    /// </summary>
    public HeightReference Get(int index) => Items[index];
    public override TableString.Row ToRow() => TableString.Row.Create("RandomHeightmapCollection", Id);
}
