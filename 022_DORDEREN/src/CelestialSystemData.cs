/*
 * XML data for one celestial system: an id reference and its vehicles. Validity checks only the
 * id; OnDataLoad resolves the id, then each vehicle.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Concurrency;

namespace DORDEREN;

public class CelestialSystemData : IDataReference
{
    [XmlElement("Id")]
    public SerializedReference Id = new();

    [XmlElement("Vehicle", typeof(VehicleData))]
    public List<VehicleData> Vehicles = new();

    public bool IsValid() => Id.IsValid();

    public void OnDataLoad(Mod mod)
    {
        Id.OnDataLoad(mod);
        foreach (var vehicle in Vehicles) vehicle.OnDataLoad(mod);
    }
}
