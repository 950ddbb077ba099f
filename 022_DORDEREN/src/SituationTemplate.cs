using System.Xml.Serialization;
using Ellatix.Logging;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

public class SituationTemplate : SerializedId, IKeyed
{
    public override SerializedId Populate() => throw new NotImplementedException();
    // The Role of the Situation as Referenced by game components
    [XmlIgnore]
    public int LookupIndex { get; set; }
    // id of the instance from which this derives its properties
    [XmlAttribute] public string InstanceOf = string.Empty;
    // the body in which the vehicle will be sat upon
    [XmlElement("CelestialId")]
    public string CelestialId { get; set; } = string.Empty;
    // site
    [XmlElement("LocationId")]
    public string LocationId { get; set; } = string.Empty;
    // the initial orbit state of the spacecraft
    [XmlElement("Orbit")]
    public OrbitTemplate Orbit;
    public override void OnDataLoad(Mod mod)
    {
        // An empty Id marks an inline instance, so it is logged by InstanceOf instead.
        if (String.IsNullOrEmpty(Id)) Log.Info($"loaded Instance of Situation Template '{InstanceOf}'");
        else Log.Info($"loaded Situation Template '{Id}'");
        base.OnDataLoad(mod);
        // Orbit is optional in the data.
        Orbit?.OnDataLoad(mod);
        ModLibrary.Register(this);
    }
    public override TableString.Row ToRow() => TableString.Row.Create([nameof(Situation), Id]);
    /// <summary>
    /// A referenceable template returns itself; otherwise the lookup goes through InstanceOf, and
    /// the result may be null when no such template is registered.
    /// </summary>
    public SituationTemplate GetTemplate()
    {
        if (IsReferenceable) return this;
        ModLibrary.TryGet(InstanceOf, out SituationTemplate template);
        return template;
    }
}
