using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A solid motor's nozzle, sized by its exit diameter. The throat starts at
/// <see cref="SolidMotorNozzle.DEFAULT_AREA_RATIO"/> of the exit, as every rescale sets it.
/// </summary>
public class SolidMotorNozzleTemplate : RocketNozzleTemplate
{
    [XmlElement]
    public DistanceReference ExitDiameter = new(1.0);

    [XmlElement]
    public DoubleReference FlowEfficiency = new(1.0);

    [XmlElement]
    public DoubleReference ExpansionEfficiency = new(1.0);

    /// <summary>
    /// Diameter of the exhaust effects at the exit; the exit diameter when absent.
    /// </summary>
    [XmlElement]
    public DistanceReference? FxExitDiameter;

    public float ComputeAuthoredExitArea()
    {
        var radius = 0.5 * ExitDiameter;
        return (float)(Math.PI * radius * radius);
    }

    public float ComputeAuthoredFxExitRadius() => (float)(0.5 * (FxExitDiameter ?? ExitDiameter));

    public override RocketNozzle Create(Part parent)
    {
        var exitArea = ComputeAuthoredExitArea();
        var config = new DeLavalNozzleConfig
        {
            ExitArea = exitArea,
            ThroatArea = exitArea / SolidMotorNozzle.DEFAULT_AREA_RATIO,
            FlowEfficiency = (float)FlowEfficiency,
            ExpansionEfficiency = (float)ExpansionEfficiency,
        };

        return new SolidMotorNozzle(Id, this, config, ComputeAuthoredFxExitRadius())
        {
            Parent = parent,
            LocationAsmb = (float3)ExhaustLocation,
            ExhaustDirectionAsmb = (float3)ExhaustDirection,
            FxLocationAsmb = (float3)(FxExhaustLocation ?? ExhaustLocation),
            FxExhaustDirectionAsmb = (float3)(FxExhaustDirection ?? ExhaustDirection),
            SoundEvent = SoundEvent,
            ReactionPlumes = BuildReactionPlumes(),
            ExhaustLight = ExhaustLight,
        };
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        ExitDiameter.OnDataLoad(mod);
        FlowEfficiency.OnDataLoad(mod);
        ExpansionEfficiency.OnDataLoad(mod);
        FxExitDiameter?.OnDataLoad(mod);
    }
}
