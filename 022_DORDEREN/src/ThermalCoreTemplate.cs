/*
 * Holds a thermal rocket core's settings as XML data and builds the live ThermalCore from them.
 * OnDataLoad runs each reference's own load step and then clamps the minimum throttle. Create
 * looks the reaction up by hash and id and requires it to be a ThermalReaction. It then copies the
 * template's values, narrowed to float, into the core and its config.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class ThermalCoreTemplate : RocketCoreTemplate
{
    [XmlElement]
    public SerializedReference Reaction = new();

    [XmlElement]
    public TemperatureReference CoreTemperature = new(double.NaN);

    [XmlElement]
    public PressureReference MaxPressure = new(5e6);

    [XmlElement]
    public DoubleReference ThermalEfficiency = new(1.0);

    [XmlElement]
    public DoubleReference MinimumThrottle = new(1.0);

    [XmlElement]
    public TimeSpanReference MinimumPulseTime = new(0.001f);

    [field: XmlElement("Plumbing")]
    public PlumbingClass Plumbing;

    public ThermalCoreConfig CreateConfig(ThermalReaction reaction) => new()
    {
        Lut = reaction.Lut,
        ChamberPressureMax = (float)MaxPressure,
        CoreTemperature = (float)CoreTemperature,
        ThermalEfficiency = (float)ThermalEfficiency,
    };

    public override RocketCore Create(Part part)
    {
        var reaction = SubstanceLibrary.GetReactionOrThrow(Reaction.Hash, Reaction.Id);

        // Any other kind of reaction is rejected here, so the core always receives a
        // ThermalReaction and its Lut.
        if (reaction is not ThermalReaction thermal)
        {
            throw new Exception($"Thermal core {Id} requires a thermal reaction; got {reaction.Id}");
        }

        return new ThermalCore(Id)
        {
            Parent = part,
            MinimumPulseTime = (float)MinimumPulseTime.GetSeconds(),
            MinimumThrottle = (float)MinimumThrottle,
            Reaction = thermal,
            Mix = thermal.ReactantMix,
            Config = CreateConfig(thermal),
            PlumbingCapability = Plumbing.ToCapability(),
        };
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        Reaction.OnDataLoad(mod);
        CoreTemperature.OnDataLoad(mod);
        MaxPressure.OnDataLoad(mod);
        ThermalEfficiency.OnDataLoad(mod);
        MinimumThrottle.OnDataLoad(mod);
        MinimumPulseTime.OnDataLoad(mod);

        // Clamping after the load keeps the value in [0.01, 1]: 0 becomes 0.01 and 1.5 becomes 1.
        // The 0.01f bound widens to a double slightly below 0.01.
        MinimumThrottle = new DoubleReference(Math.Clamp((double)MinimumThrottle, 0.01f, 1.0));
    }

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() => TableString.Row.Create(nameof(ThermalCore), Id);
}
