using System.Xml.Serialization;
using DORDEREN;

namespace DORDEREN;

// The star's eruption stream: its coronal mass ejections.
public class Eruptions
{
    // The optional peak event dose.
    [XmlElement("PeakEventDose")]
    public RadiationDoseReference? PeakEventDose;

    // The CME rate at the cycle's minimum and maximum activity (per day); NaN until declared, so a star with eruptions must set both.
    [XmlAttribute("CmesPerDayAtMinimum")]
    public double CmesPerDayAtMinimum = double.NaN;

    /// <summary>
    /// Both rates default to NaN, so a missing attribute fails IsValid because NaN comparisons are
    /// false.
    /// </summary>
    [XmlAttribute("CmesPerDayAtMaximum")]
    public double CmesPerDayAtMaximum = double.NaN;

    // The flare-energy index.
    [XmlAttribute("FlareEnergyIndex")]
    public double FlareEnergyIndex = 1.8;

    // The fastest CME's plasma (shock) speed, km/s.
    [XmlAttribute("MaxCmeSpeedKilometersPerSecond")]
    public double MaxCmeSpeedKilometersPerSecond = 3000.0;

    public void OnDataLoad(Mod mod)
    {
        PeakEventDose?.OnDataLoad(mod);
    }

    public bool IsValid()
    {
        // The minimum may equal the maximum, which gives a rate that does not depend on activity.
        return CmesPerDayAtMinimum >= 0.0
            && CmesPerDayAtMaximum >= CmesPerDayAtMinimum
            && FlareEnergyIndex > 1.0 && MaxCmeSpeedKilometersPerSecond > 0.0
            && (PeakEventDose == null || PeakEventDose.IsValid());
    }
}
