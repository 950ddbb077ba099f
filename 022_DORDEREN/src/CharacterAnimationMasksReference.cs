/*
 * Describes a character's ear-mask mapping, given either in full or as a bare Id that points at a
 * definition elsewhere. OnDataLoad decides which it is and registers full definitions with
 * ModLibrary, and Get then resolves a pointer through that registry.
 */
using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterAnimationMasksReference : SerializedId, IKeyed
{
    /// <summary>
    /// Mapping from array index to row value (-1 if never) in the gltf ear_mask animation
    /// </summary>
    [XmlElement("EarMask")]
    public List<StringIntReference> EarMask;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    [XmlIgnore]
    protected bool _isReference;
    public override bool IsReference() => _isReference;

    public override SerializedId Populate() => throw new NotImplementedException();

    public override TableString.Row ToRow() => throw new NotImplementedException();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // A null list and an empty list both mark this as a pointer, so an EarMask element with no
        // entries is never registered.
        _isReference = EarMask == null || !(EarMask.Count > 0);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterAnimationMasksReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterAnimationMasksReference>(Id);
        }
        return this;
    }
}
