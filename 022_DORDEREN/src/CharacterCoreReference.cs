/*
 * Describes a character's core body: its glTF body source, eye bones, bone limit and sclera mesh
 * indices. BodySource decides its role: without it the entry is a pointer by Id, and with it
 * OnDataLoad loads the source and registers the entry with ModLibrary. Get resolves pointers
 * through that registry and returns every other entry unchanged.
 */
using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterCoreReference : SerializedId, IKeyed
{
    /// <summary>
    /// Source data for the core render contents of the character.
    /// </summary>
    [XmlElement]
    public Gltf2Reference BodySource;

    public BoneReference LeftEyeBoneIndex;

    public BoneReference RightEyeBoneIndex;

    /// <summary>
    /// Maximum number of bones allowed. Limited by structured buffer alignment.
    /// </summary>
    public IntegerReference MaxBoneCount;

    [XmlElement("ScleraMeshIndices")]
    public List<IntegerReference> ScleraMeshIndices;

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
        // CharacterReference reads BodySource through Get to decide its own role, so this rule
        // also decides whether the owning character counts as a definition.
        _isReference = BodySource == null;

        BodySource?.OnDataLoad(mod);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterCoreReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterCoreReference>(Id);
        }
        return this;
    }
}
