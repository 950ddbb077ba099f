using DORDEREN;
using System.Xml.Serialization;

namespace DORDEREN;

public class CharacterFurReference : SerializedId, IKeyed
{
    /// <summary>
    /// Mesh IDs that should be processed through the special fur shader, which does fur rendering.
    /// </summary>
    [XmlElement]
    public IntegerReference FurMeshIndex;

    /// <summary>
    /// Maximum distance between the number of layers of fur that should be rendered. Less is more performance.
    /// </summary>
    public FloatReference FurShellDepth;

    public TextureReference FurMaskTexture;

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

        // FurMeshIndex alone decides whether this is a full definition. Shell depth or a mask
        // texture without it still leave the entry as an Id reference.
        _isReference = FurMeshIndex == null;

        // Only the mask texture gets OnDataLoad here, not the mesh index or the shell depth.
        FurMaskTexture?.OnDataLoad(mod);

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    public CharacterFurReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterFurReference>(Id);
        }
        return this;
    }
}
