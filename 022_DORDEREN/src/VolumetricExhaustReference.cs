/*
 * XML-bound link to an exhaust template by Id, plus an offset. OnDataLoad registers it as a loader
 * so Load can resolve Template through VolumetricExhaustTemplate.Get; until then Template is null
 * and IsValid returns false.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class VolumetricExhaustReference : IDataReference, ILoader
{
    [XmlAttribute("Id")]
    public string Id { get; set; }

    [XmlElement("Offset")]
    public Vector3Reference Offset = new Vector3Reference();

    private VolumetricExhaustTemplate _template;

    public VolumetricExhaustTemplate Template => _template;

    public bool IsValid() => _template != null && _template.IsValid();

    public void OnDataLoad(Mod mod)
    {
        Offset.OnDataLoad(mod);
        ModLibrary.RegisterLoader(this);
    }

    public void Load()
    {
        _template = VolumetricExhaustTemplate.Get(this.Id);
    }

    public VolumetricExhaustReference Clone() => new VolumetricExhaustReference
    {
        Id = Id,
        Offset = Offset,
        _template = _template
    };
}
