/*
 * A serialized Id that looks up the registered GaugeComponent on every Get call.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class GaugeComponentReference : SerializedId
{
    public override TableString.Row ToRow()
    {
        return TableString.Row.Create("GaugeComponent", Id);
    }

    public GaugeComponent Get() => ModLibrary.Get<GaugeComponent>(Id);
}
