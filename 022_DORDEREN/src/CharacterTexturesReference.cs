/*
 * Holds a character's body, head and eye PBR materials and a fur texture. The entry is a pointer
 * by Id when all three materials are missing. Otherwise OnDataLoad loads them and registers the
 * entry with ModLibrary, where Get finds it for pointers.
 */
using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterTexturesReference : SerializedId, IKeyed
{
    [XmlElement]
    public PbrMaterialReference CharacterBodyMaterial;

    [XmlElement]
    public PbrMaterialReference CharacterHeadMaterial;

    [XmlElement]
    public PbrMaterialReference CharacterEyeMaterial;

    public TextureReference CharacterFurTexture;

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
        // During a preload pass nothing below runs: the pointer flag keeps its current value, no
        // materials or texture load, and nothing is registered.
        if (mod.Preload)
            return;

        _isReference = CharacterHeadMaterial == null && CharacterBodyMaterial == null && CharacterEyeMaterial == null;

        CharacterBodyMaterial?.OnDataLoad(mod);
        CharacterHeadMaterial?.OnDataLoad(mod);
        CharacterEyeMaterial?.OnDataLoad(mod);

        CharacterFurTexture?.OnDataLoad(mod);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterTexturesReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterTexturesReference>(Id);
        }
        return this;
    }
}
