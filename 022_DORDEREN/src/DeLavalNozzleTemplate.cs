/*
 * Holds the authored size and efficiencies of a converging-diverging nozzle and turns them into
 * runtime objects. CreateConfig derives exit area from the exit diameter and throat area from the
 * area ratio. Create then builds a DeLavalNozzle from that config, adding placement and effects
 * data from the base template. OnDataLoad resolves each reference field against the mod.
 */
using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A converging-diverging nozzle sized by its exit diameter and exit-to-throat area ratio.
/// </summary>
public class DeLavalNozzleTemplate : RocketNozzleTemplate
{
    [XmlElement]
    public DistanceReference ExitDiameter = new(1.0);

    [XmlElement]
    public DoubleReference AreaRatio = new(25.0);

    [XmlElement]
    public DoubleReference FlowEfficiency = new(1.0);

    [XmlElement]
    public DoubleReference ExpansionEfficiency = new(1.0);

    /// <summary>
    /// Diameter of the exhaust effects at the exit; the exit diameter when absent.
    /// </summary>
    [XmlElement]
    public DistanceReference? FxExitDiameter;

    /// <summary>
    /// Exit area before any rescale. A 2 m exit gives π m².
    /// </summary>
    public float ComputeAuthoredExitArea()
    {
        var radius = 0.5 * ExitDiameter;
        return (float)(Math.PI * radius * radius);
    }

    /// <summary>
    /// A 3 m exit with no FxExitDiameter gives an effects radius of 1.5 m.
    /// </summary>
    public float ComputeAuthoredFxExitRadius() => (float)(0.5 * (FxExitDiameter ?? ExitDiameter));

    public DeLavalNozzleConfig CreateConfig()
    {
        // The throat area is derived from this exit area and the area ratio.
        var exitArea = ComputeAuthoredExitArea();
        return new DeLavalNozzleConfig
        {
            ExitArea = exitArea,
            ThroatArea = DeLavalNozzle.ComputeThroatArea(exitArea, (float)AreaRatio),
            FlowEfficiency = (float)FlowEfficiency,
            ExpansionEfficiency = (float)ExpansionEfficiency,
        };
    }

    public override RocketNozzle Create(Part parent)
    {
        // Effects location and direction fall back to the exhaust values when they are not
        // authored.
        return new DeLavalNozzle(Id, this, CreateConfig(), ComputeAuthoredFxExitRadius())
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
        AreaRatio.OnDataLoad(mod);
        FlowEfficiency.OnDataLoad(mod);
        ExpansionEfficiency.OnDataLoad(mod);
        // FxExitDiameter is optional, so it is resolved only when present.
        FxExitDiameter?.OnDataLoad(mod);
    }
}
