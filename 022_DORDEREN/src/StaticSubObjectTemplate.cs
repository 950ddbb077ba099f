/*
 * Holds the model and collider lists of a sub-object that static objects place by name. Loading
 * prepares each model and collider first and then always registers the template in ModLibrary,
 * where GetTemplate on a sub-object instance looks it up.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class StaticSubObjectTemplate : SerializedId, IKeyed
{
    [XmlElement("PartModel")]
    public List<PartModelModule.Template> Models = new();
    [XmlElement("Collider")]
    public List<ColliderModule.Template> Colliders = new();
    [XmlIgnore]
    public int LookupIndex { get; set; }
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        foreach (PartModelModule.Template model in Models)
            model.OnDataLoad(mod);
        foreach (ColliderModule.Template collider in Colliders)
            collider.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    public override TableString.Row ToRow()
        => TableString.Row.Create([ "staticsubobject", Id ]);
}
