/*
 * One temperature sample of a phase's thermal properties, loaded from XML and turned into a
 * runtime ThermalCondition by casting each resolved reference to float.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// How a phase's heat capacity, thermal conductivity and specific heat ratio
// vary with temperature. One sample: <ThermalCondition>.

public class ThermalConditionTemplate
{
    [XmlElement]
    public TemperatureReference Temperature = new();

    [XmlElement]
    public EnergyReference HeatCapacityPerKgK = new();

    [XmlElement]
    public PowerReference ThermalConductivityPerMK = new();

    [XmlElement]
    public DoubleReference Gamma = new();

    public void OnDataLoad(Mod mod)
    {
        Temperature.OnDataLoad(mod);
        HeatCapacityPerKgK.OnDataLoad(mod);
        ThermalConductivityPerMK.OnDataLoad(mod);
        Gamma.OnDataLoad(mod);
    }

    public ThermalCondition Create() => new()
    {
        Temperature = (float)(double)Temperature,
        HeatCapacityPerKgK = (float)(double)HeatCapacityPerKgK,
        ThermalConductivityPerMK = (float)(double)ThermalConductivityPerMK,
        Gamma = (float)Gamma.Value,
    };

    /// <summary>
    /// Returns an array with the same length and order as the list, so an empty list gives an empty
    /// array. No sorting or duplicate check by Temperature happens here.
    /// </summary>
    public static ThermalCondition[] CreateAll(List<ThermalConditionTemplate> templates)
    {
        var conditions = new ThermalCondition[templates.Count];

        for (int i = 0; i < templates.Count; i++)
        {
            conditions[i] = templates[i].Create();
        }

        return conditions;
    }
}
