using System.Xml.Serialization;

namespace DORDEREN;

// One <PressureCondition>: the homogeneous gas a reaction produces at one
// combustion pressure.

public class PressureCondition
{
    /// <summary>
    /// The tables are keyed on this natural log of the pressure, not on the pressure itself.
    /// </summary>
    [XmlElement]
    public DoubleReference LnPressure = new();

    /// <summary>
    /// Ignored when the row already sets the temperature, as in a thermal reaction.
    /// </summary>
    [XmlElement]
    public TemperatureReference Temperature = new();

    [XmlElement]
    public DoubleReference Gamma = new();

    [XmlElement]
    public MolarMassReference MolarMass = new();

    public void OnDataLoad(Mod mod)
    {
        LnPressure.OnDataLoad(mod);
        Temperature.OnDataLoad(mod);
        Gamma.OnDataLoad(mod);
        MolarMass.OnDataLoad(mod);
    }
}
