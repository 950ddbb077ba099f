/*
 * Builds an antimatter rocket core from XML-set design values. Create resolves the antimatter and
 * reaction-mass substances and computes the drive at full throttle to find the antimatter share of
 * the carried mass flow. It then builds a two-reactant mix and an annihilation reaction from that
 * share and gives all of them to a new core. OnDataLoad resolves every reference against the mod.
 * RamDrive holds one drive result.
 */
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class AntimatterRamCoreTemplate : RocketCoreTemplate
{
    // Total jet power at the design point.
    [XmlElement] public PowerReference JetPower = new(3.0e13);

    [XmlElement] public DoubleReference AnnihilationEfficiency = new(0.50);

    // Exhaust speed of the carried reaction mass, as a fraction of the speed of light.
    [XmlElement] public DoubleReference CarriedExhaustFractionOfLight = new(0.40);

    [XmlElement] public SerializedReference Antimatter = new("AntiH2(l)");
    [XmlElement] public SerializedReference ReactionMass = new("H2(l)");

    [XmlElement] public DoubleReference MinimumThrottle = new(0.01f);
    [XmlElement] public TimeSpanReference MinimumPulseTime = new(0.001f);

    // Carried exhaust velocity in m/s.
    public double CarriedExhaustVelocity => CarriedExhaustFractionOfLight * Constants.SPEED_OF_LIGHT;

    public override RocketCore Create(Part part)
    {
        var antimatter = SubstanceLibrary.GetSubstancePhaseOrThrow(Antimatter.Hash, Antimatter.Id);
        var reactionMass = SubstanceLibrary.GetSubstancePhaseOrThrow(ReactionMass.Hash, ReactionMass.Id);

        // Antimatter share of the carried mass flow at the design point.
        var drive = AntimatterRamCore.ComputeDrive(1.0, JetPower, AnnihilationEfficiency, CarriedExhaustVelocity, 0d, 0d, 0d);
        // This is the antimatter flow divided by the carried flow, which is antimatter plus
        // reaction mass. For example, flows of 1 and 3 give 0.25, and the mix below gets 0.25 and
        // 0.75, so its mass fractions sum to 1.
        var antimatterFraction = (float)(drive.AntimatterMassFlowRate / drive.CarriedMassFlowRate);
        var mix = new ReactantMix(
        [
            new Reactant { Hash = antimatter.Hash, SubstancePhase = antimatter, MassFraction = antimatterFraction },
            new Reactant { Hash = reactionMass.Hash, SubstancePhase = reactionMass, MassFraction = 1f - antimatterFraction }
        ], null);

        var reaction = new AnnihilationReaction
        {
            Id = Id,
            Hash = KeyHash.Make(Id),
            Name = "Antimatter Annihilation",
            Description = "Antihydrogen annihilating with hydrogen, heating reaction mass that is either carried or scooped from interstellar space.",
            Category = ReactionCategory.Thermal,
            ReactantPhases = [antimatter, reactionMass],
            ReactantMix = mix
        };

        var core = new AntimatterRamCore(Id)
        {
            Parent = part,
            MinimumPulseTime = (float)MinimumPulseTime.GetSeconds(),
            MinimumThrottle = (float)(double)MinimumThrottle,
            Reaction = reaction,
            Mix = mix,
            PlumbingCapability = ConnectorCapability.BulkFluid,
            JetPower = JetPower,
            AnnihilationEfficiency = AnnihilationEfficiency,
            CarriedExhaustVelocity = CarriedExhaustVelocity,
            Antimatter = antimatter,
            ReactionMass = reactionMass
        };
        return core;
    }

    public override void OnDataLoad(Mod mod)
    {
        // The base template loads first, then each reference of this template, so the clamp below
        // reads a loaded value.
        base.OnDataLoad(mod);
        JetPower.OnDataLoad(mod);
        AnnihilationEfficiency.OnDataLoad(mod);
        CarriedExhaustFractionOfLight.OnDataLoad(mod);
        Antimatter.OnDataLoad(mod);
        ReactionMass.OnDataLoad(mod);
        MinimumThrottle.OnDataLoad(mod);
        MinimumPulseTime.OnDataLoad(mod);
        // The mod's value is replaced by one held in 0.01 to 1, so a throttle of 0 becomes 0.01
        // and 2 becomes 1.
        MinimumThrottle = new DoubleReference(Math.Clamp((double)MinimumThrottle, 0.01f, 1.0));
    }

    public override SerializedId Populate() => this;

    public override TableString.Row ToRow() => TableString.Row.Create(
    [
        nameof(AntimatterRamCore),
        Id
    ]);
}

public readonly record struct RamDrive(double Thrust, double AntimatterMassFlowRate, double ReactionMassFlowRate)
{
    /// <summary>
    /// Only mass the craft carries counts here, so a drive with zero reaction-mass flow has a
    /// carried flow equal to its antimatter flow.
    /// </summary>
    public double CarriedMassFlowRate => AntimatterMassFlowRate + ReactionMassFlowRate;
    /// <summary>
    /// A drive is a ramjet when it carries no reaction mass yet still gives thrust.
    /// </summary>
    public bool IsRamjet => ReactionMassFlowRate <= 0d && Thrust > 0d;
}

public sealed class AnnihilationReaction : DORDEREN.Reaction, DORDEREN.IReactantMix
{
    /// <summary>
    /// As a required property, every initializer of this reaction must set the mix, as Create does.
    /// </summary>
    public required ReactantMix ReactantMix { get; init; }
}
