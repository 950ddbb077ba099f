/*
 * Holds flags for an editor tag loaded from XML. When the data loads, it adds the tag's Id to the
 * vehicle editor's tags and registers itself with the mod library.
 */
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace DORDEREN;

[PublicAPI]
public class EditorTagDefinition : SerializedId
{
    [XmlAttribute] public bool FaceSnapBlacklist = false;
    [XmlAttribute] public bool RootPartWhitelist = false;
    [XmlAttribute] public bool FaceSnapTargetWhitelist = false;
    [XmlAttribute] public bool FaceSnapTargetBlacklist = false;
    [XmlAttribute] public bool DiameterFilterlist = false;
    [XmlAttribute] public bool NotaCategory = false;

    /// <summary>
    /// The base load runs first, and then the Id is wrapped in a StringReference before being
    /// registered as an editor tag.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        VehicleEditor.RegisterTag(new StringReference() { Value = Id });
        ModLibrary.Register(this);
    }
}
