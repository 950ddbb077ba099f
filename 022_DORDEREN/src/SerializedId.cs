using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.Logging.Extensions;

namespace DORDEREN;

/// <summary>
/// A reference stored only by Id. Hash is recomputed on every read, so assigning Id changes it
/// immediately.
/// </summary>
public class SerializedReference : IDataReference
{
    /// <summary>
    /// Hash is ALWAYS derived from <see cref="Id"/>. Never store or serialize it separately.
    /// </summary>
    public KeyHash Hash => KeyHash.Make(Id);

    [XmlAttribute] public string Id
    {
        get;
        set;
    } = string.Empty;

    public SerializedReference(string id)
    {
        Id = id;
    }

    public SerializedReference()
    {

    }

    public virtual TableString.Row ToRow() => TableString.Row.Create(Id);

    /// <summary>
    /// Only requires a non-empty Id. The Id may still name nothing.
    /// </summary>
    public virtual bool IsValid() => !string.IsNullOrEmpty(Id);

    public void OnDataLoad(Mod mod)
    {

    }
}

/// <summary>
/// A reference to an astronomical body that is resolved against the currently-active <see cref="CelestialSystem"/>.
/// </summary>
public class AstronomicalData : IDataReference
{
    [XmlAttribute] public string Id { get; set; } = string.Empty;

    /// <summary>The hashed form of <see cref="Id"/> for fast lookup. Computed/restored on load.</summary>
    [XmlIgnore] public KeyHash IdHash { get; set; } = KeyHash.Zero;

    public AstronomicalData()
    {
    }

    public AstronomicalData(string id)
    {
        Id = id;
        IdHash = KeyHash.Make(id);
    }

    /// <summary>Resolve this reference to the astronomical body it points at, or <c>null</c> if no
    /// <see cref="CelestialSystem"/> is currently loaded or the body can't be found in it.</summary>
    public Astronomical Get()
    {
        var sys = Universe.CurrentSystem;
        if (sys == null)
            return null;

        return sys.Get(IdHash);
    }

    /// <summary>Resolve this reference to the astronomical body type it points at, or <c>null</c> if no
    /// <see cref="CelestialSystem"/> is currently loaded or the body can't be found (or isn't of that type) in it.</summary>
    public Astronomical Get<T>() where T : Astronomical
    {
        var sys = Universe.CurrentSystem;
        if (sys == null)
            return null;

        return sys.Get<T>(IdHash);
    }

    /// <summary>Resolve this reference to the astronomical body type it points at.</summary>
    public bool Exists<T>(out T body) where T : Astronomical
    {
        if (Universe.CurrentSystem == null)
        {
            body = null;
            return false;
        }

        return Universe.CurrentSystem.Exists<T>(IdHash, out body);
    }

    public virtual bool IsValid() => this.IdHash != KeyHash.Zero;

    public virtual void OnDataLoad(Mod mod)
    {
        // IdHash is not serialized, so it has to be rebuilt here after load.
        this.IdHash = KeyHash.Make(this.Id);
    }
}

/// <summary>
/// DIRECT MAPPING to the game's structure. Do not mix serialized data with game state logic.
/// Provides base info, ids, list data, etc.
/// </summary>
[XmlRoot]
public abstract class SerializedId : ILibraryData, IListable
{
    /// <summary>
    /// Indicates whether this object is a true reference or a placeholder (e.g. an Empty object used as a template).
    /// This is EXTERNALLY managed and is not part of this object's normal lifecycle. Do not use for decision making.
    /// </summary>
    [XmlIgnore]
    public bool IsReferenceable { get; set; }

    /// <summary>
    /// Dumb getter: directly returns given Id string, or <see cref="string.Empty"/> depending on <see cref="IsReferenceable"/>.
    /// Used to determine actual XmlAttribute serialization.
    /// </summary>
    public string GetRealId() => IsReferenceable ? this.Id : string.Empty;

    /// <summary>
    /// Hash is ALWAYS derived from <see cref="Id"/>. Never store or serialize it separately.
    /// </summary>
    [XmlAttribute] public string Id { get; set; } = String.Empty;
    [XmlIgnore] public Mod Mod { get; private set; }
    [XmlIgnore] public KeyHash Hash { get; private set; }

    public virtual void OnDataLoad(Mod mod)
    {
        this.Mod = mod;
        // An empty Id marks the object as a placeholder, and GetRealId then returns empty.
        this.IsReferenceable = !string.IsNullOrEmpty(this.Id);
        this.SetHash();
    }

    /// <summary>
    /// The cast goes through object because T is a generic parameter. It throws if this object is
    /// not a T.
    /// </summary>
    public void RegisterTo<T>(SerializedCollection<T> collection) where T : SerializedId => collection.Register((T)(object)this);

    public virtual bool IsReference() => false;

    public virtual SerializedId Populate()
    {
        throw new NotSupportedException();
    }

    public virtual void ToConsole() => this.ToRow().ToConsole();

    public virtual TableString.Row ToRow()
    {
        throw new NotSupportedException();
    }

    public void SetHash() => this.Hash = KeyHash.Make(this.Id);
}

/// <summary>
/// Items are keyed by hash for lookup. _all keeps registration order unless SortList reorders it.
/// </summary>
public class SerializedCollection<T> where T : ILibraryData, IListable
{
    /// <summary>
    /// Provides context for what kind of collection this is. Used when output information.
    /// </summary>
    public string Name { get; private set; }
    private System.Threading.Lock _lock;
    private readonly ConcurrentDictionary<KeyHash, T> _collection;
    private List<T> _all;

    public SerializedCollection(string name)
    {
        Name = name;
        _lock = new();
        _collection = new();
        _all = [];
    }

    /// <summary>
    /// Registers item to collection. Returns false if item's Id is null, empty, or already exists.
    /// </summary>
    public bool Register(T item)
    {
        // The emptiness check uses Id, but the key is Hash. For a SerializedId, SetHash or
        // OnDataLoad must run before registering.
        if (string.IsNullOrEmpty(item.Id))
            return false;

        // The lock keeps the dictionary add and list append together. A duplicate hash leaves both
        // unchanged.
        using var scope = _lock.EnterScope();

        if (_collection.TryAdd(item.Hash, item))
        {
            _all.Add(item);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lock-free lookup. Returns default when the hash is not registered.
    /// </summary>
    public T Find(KeyHash hash) => _collection.GetValueOrDefault(hash);

    /// <summary>
    /// Returns the live list. Callers see later registrations and sorts.
    /// </summary>
    public List<T> GetList() => _all;

    public void SortList(Comparison<T> comparison)
    {
        using var scope = _lock.EnterScope();
        _all.Sort(comparison);
    }

    public void ToConsole()
    {
        if (_all.Count == 0)
        {
            DefaultCategory.Log.Info($"no {Name} found");
            return;
        }

        DefaultCategory.Log.Info($"listing {_all.Count} {Name}(s)");

        var table = new TableString();

        foreach (var item in _all)
        {
            table.AddRow(item.ToRow());
        }

        table.ToConsole(Name);
    }

    public void ToConsole<TSelected>() where TSelected : T
    {
        DefaultCategory.Log.Info($"listing {CountOnly<TSelected>()} {Name}(s)");

        var table = new TableString();

        foreach (var item in _all)
        {
            if (item is not TSelected) continue;

            table.AddRow(item.ToRow());
        }

        table.ToConsole(Name);
    }

    private int CountOnly<TCount>() where TCount : T
    {
        int count = 0;

        foreach (var item in _all)
            if (item is TCount) count += 1;

        return count;
    }

    /// <summary>
    /// Runs given function on all items. If the function returns false, the loop ends and false is returned.
    /// If all objects passed to the function, true is returned.
    /// </summary>
    public bool ForEach(Func<T, bool> isLoaded)
    {
        // Visits dictionary values, whose order need not match registration order.
        foreach (var item in _collection.Values)
        {
            if (item is T cast && !isLoaded(cast))
                return false;
        }

        return true;
    }

    public T First()
    {
        // Throws when nothing is registered. Returns the earliest registration unless SortList
        // ran.
        if (_all.Count == 0)
            throw new InvalidOperationException("no " + Name + " found");

        return _all[0];
    }
}
