using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// One <MixtureRatioCondition>: a whole LnPressure row of gas properties at a
// single mixture ratio.
//
// Value is the mixture ratio and has no default - an omitted Value loads as NaN
// rather than as ratio 0, so MixtureReactionTemplate can refuse it.

public class MixtureRatioCondition
{
    [XmlAttribute]
    public double Value = double.NaN;

    /// <summary>
    /// The &lt;PressureCondition&gt; elements repeat directly inside the row, in any order; FillRow
    /// sorts them.
    /// </summary>
    [XmlElement("PressureCondition")]
    public List<PressureCondition> Conditions = new();

    public void OnDataLoad(Mod mod)
    {
        foreach (PressureCondition condition in Conditions)
        {
            condition.OnDataLoad(mod);
        }
    }
}

// One <TemperatureCondition>: a single temperature row of a ThermalReaction's table,
// at K kelvin.

public class TemperatureCondition
{
    /// <summary>
    /// Like Value above, an omitted K loads as NaN, which ThermalReactionTemplate rejects.
    /// </summary>
    [XmlAttribute]
    public double K = double.NaN;

    [XmlElement("PressureCondition")]
    public List<PressureCondition> Conditions = new();

    public void OnDataLoad(Mod mod)
    {
        foreach (PressureCondition condition in Conditions)
        {
            condition.OnDataLoad(mod);
        }
    }
}
