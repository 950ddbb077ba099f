using System.Xml.Serialization;
using DORDEREN;

namespace DORDEREN;

/// <summary>
/// Lists of blend shape animation sources per expression, plus a center bone.
/// </summary>
public class CharacterExpressionsReference : SerializedId, IKeyed
{
    /// <summary>
    /// GLTF IDs for expression blend shape animation (happy)
    /// </summary>
    [XmlElement("ExpressionHappy")]
    public List<Gltf2Reference> ExpressionHappy;

    /// <summary>
    /// GLTF IDs for expression blend shape animation (scared)
    /// </summary>
    [XmlElement("ExpressionScared")]
    public List<Gltf2Reference> ExpressionScared;

    /// <summary>
    /// GLTF IDs for expression blend shape animation (sad)
    /// </summary>
    [XmlElement("ExpressionSad")]
    public List<Gltf2Reference> ExpressionSad;

    /// <summary>
    /// GLTF IDs for expression blend shape animation (angry)
    /// </summary>
    [XmlElement("ExpressionAngry")]
    public List<Gltf2Reference> ExpressionAngry;

    /// <summary>
    /// GLTF IDs for expression blend shape animation (awe)
    /// </summary>
    [XmlElement("ExpressionAwe")]
    public List<Gltf2Reference> ExpressionAwe;

    public BoneReference ExpressionCenterIndex;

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
        // Only the center bone decides whether this is a full definition. Expression lists given
        // without it still leave the entry as an Id reference, and it is not registered.
        _isReference = ExpressionCenterIndex == null;

        // Expression sources are loaded even when the entry is only a reference, and null list
        // entries are skipped. All five lists are handled the same way.
        foreach (var item in ExpressionHappy)
        {
            if (item != null)
                item.OnDataLoad(mod);
        }

        foreach (var item in ExpressionScared)
        {
            if (item != null)
                item.OnDataLoad(mod);
        }

        foreach (var item in ExpressionSad)
        {
            if (item != null)
                item.OnDataLoad(mod);
        }

        foreach (var item in ExpressionAngry)
        {
            if (item != null)
                item.OnDataLoad(mod);
        }

        foreach (var item in ExpressionAwe)
        {
            if (item != null)
                item.OnDataLoad(mod);
        }

        if(!_isReference)
        {
            ModLibrary.Register(this);
        }
    }

    /// <summary>
    /// Follows an Id-only entry to the registered expression set; full definitions return
    /// themselves.
    /// </summary>
    public CharacterExpressionsReference Get()
    {
        if (!IsReferenceable)
        {
            return this;
        }
        else if (IsReference())
        {
            return ModLibrary.Get<CharacterExpressionsReference>(Id);
        }
        return this;
    }
}
