/*
 * Describes one object attached to a character: its glTF source, socket bone, materials, transform
 * and type. An entry without Source is a pointer by Id. OnDataLoad loads the source, the non-null
 * materials and the transform, then registers full entries with ModLibrary so that Get can resolve
 * pointers to them.
 */
using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterAttachmentReference : SerializedId, IKeyed
{
    [XmlElement]
    public Gltf2Reference Source;

    public BoneReference Socket;

    [XmlElement]
    public List<PbrMaterialReference> Materials;

    public TransformReference Transform;

    [XmlElement]
    public CharacterAttachmentType? AttachmentType;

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
        _isReference = Source == null;

        Source?.OnDataLoad(mod);

        // A missing Materials list counts as empty, and null entries in it are skipped.
        foreach (var materialSet in Materials ?? new List<PbrMaterialReference>())
        {
            if (materialSet != null)
            materialSet.OnDataLoad(mod);
        }

        Transform?.OnDataLoad(mod);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterAttachmentReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterAttachmentReference>(Id);
        }
        return this;
    }
}
