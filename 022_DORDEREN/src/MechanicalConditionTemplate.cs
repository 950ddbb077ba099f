/*
 * Holds a temperature and a yield strength read from XML, and resolves both references when the
 * mod's data loads.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class MechanicalConditionTemplate
{
    public void OnDataLoad(Mod mod)
    {
        Temperature.OnDataLoad(mod);
        YieldStrength.OnDataLoad(mod);
    }

    [XmlElement]
    public TemperatureReference Temperature = new();

    [XmlElement]
    public PressureReference YieldStrength = new();
}
