using System.Xml.Serialization;
using DORDEREN;

namespace DORDEREN;

// The cycle's composed modulation: a steady periodic disturbance riding the activity cycle's own shape.
public class CycleModulation
{
    public void OnDataLoad(Mod mod)
    {
        // Period has to be loaded before its seconds are read by the cycle or by IsValid.
        Period.OnDataLoad(mod);
    }

    // The modulation's cycle: the period a full sine travels, resolved from a declared duration like the envelope's own period.
    [XmlElement("Period")]
    public TimeSpanReference Period = new TimeSpanReference();

    // The modulation depth in [0, 1): the activity level is multiplied by 1 + depth * sin(2 * PI * seconds / period).
    [XmlAttribute("Depth")]
    public double Depth = double.NaN;

    /// <summary>
    /// Depth starts as NaN, so a modulation that never declares Depth fails validation.
    /// </summary>
    public bool IsValid()
    {
        return Period.GetSeconds() > 0.0 && Depth >= 0.0 && Depth < 1.0;
    }
}
