/*
 * Describes a magnetic nozzle in XML data and builds its runtime nozzle. Create copies placement,
 * sound, plume and light settings onto a new nozzle, using the plain exhaust location and
 * direction when no effects values are set. OnDataLoad resolves the exit diameter after the base
 * template's own loading.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class MagneticNozzleTemplate : RocketNozzleTemplate
{
    /// <summary>The diameter of the magnetic nozzle's exhaust plume region.</summary>
    [XmlElement]
    public DistanceReference FxExitDiameter = new DistanceReference(1.0);

    public override RocketNozzle Create(Part parent)
    {
        // The nozzle takes a radius, so the diameter is halved: the default of 1.0 becomes 0.5.
        return new MagneticNozzle(Id, (float)(0.5 * (double)FxExitDiameter))
        {
            Parent = parent,
            LocationAsmb = (float3)ExhaustLocation,
            ExhaustDirectionAsmb = (float3)ExhaustDirection,
            FxLocationAsmb = (float3)(FxExhaustLocation ?? ExhaustLocation),
            FxExhaustDirectionAsmb = (float3)(FxExhaustDirection ?? ExhaustDirection),
            SoundEvent = SoundEvent,
            ReactionPlumes = BuildReactionPlumes(),
            ExhaustLight = (bool)ExhaustLight,
        };
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        FxExitDiameter.OnDataLoad(mod);
    }

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() => TableString.Row.Create(["MagneticNozzle", Id]);
}
