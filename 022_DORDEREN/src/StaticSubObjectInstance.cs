/*
 * Places one sub-object template by naming it in InstanceOf, with an optional transform.
 * GetTemplate resolves that name through ModLibrary, and IsValid only checks that a name is
 * present.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class StaticSubObjectInstance : IDataReference
{
    [XmlAttribute]
    public string Id = string.Empty;
    [XmlAttribute]
    public string InstanceOf = string.Empty;
    [XmlElement("Transform")]
    public TransformReference? Transform;
    public bool IsValid() => !string.IsNullOrEmpty(InstanceOf);
    public void OnDataLoad(Mod mod)
    {
        Transform?.OnDataLoad(mod);
    }
    public StaticSubObjectTemplate GetTemplate() => ModLibrary.Get<StaticSubObjectTemplate>(InstanceOf);
}
