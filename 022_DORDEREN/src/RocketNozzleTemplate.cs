using System.Collections.Generic;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Authored data every nozzle kind shares: where the exhaust leaves the part and which way, the
/// effect overrides, the sound and light, and the plumes drawn for each reaction.
/// </summary>
public abstract class RocketNozzleTemplate : SerializedId
{
    [XmlElement]
    public Vector3Reference ExhaustLocation = new(double3.Zero);

    /// <summary>
    /// Defaults to -X, away from the vehicle's forward axis.
    /// </summary>
    [XmlElement]
    public Vector3Reference ExhaustDirection = new(new double3(-1.0, 0.0, 0.0));

    /// <summary>
    /// Where and which way the exhaust effects start, when they differ from the simulated exhaust.
    /// </summary>
    [XmlElement]
    public Vector3Reference? FxExhaustLocation;

    [XmlElement]
    public Vector3Reference? FxExhaustDirection;

    [XmlElement]
    public RocketSoundEvent SoundEvent;

    [XmlElement]
    public BoolReference ExhaustLight = new();

    [XmlElement("Plume")]
    public List<PlumeTemplate> Plumes = new();

    public abstract RocketNozzle Create(Part parent);

    /// <summary>
    /// One entry per authored plume, in order; a plume naming no reaction is a default.
    /// </summary>
    public RocketNozzle.ReactionPlume[] BuildReactionPlumes()
    {
        var plumes = new RocketNozzle.ReactionPlume[Plumes.Count];
        for (var i = 0; i < plumes.Length; i++)
        {
            var plume = Plumes[i];
            plumes[i] = new RocketNozzle.ReactionPlume
            {
                IsDefault = string.IsNullOrEmpty(plume.Reaction),
                ReactionHash = string.IsNullOrEmpty(plume.Reaction) ? default : KeyHash.Make(plume.Reaction),
                VolumetricExhaust = plume.VolumetricExhaust,
                PlumeTrail = plume.PlumeTrail,
            };
        }

        return plumes;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        ExhaustLocation.OnDataLoad(mod);
        ExhaustDirection.OnDataLoad(mod);
        FxExhaustLocation?.OnDataLoad(mod);
        FxExhaustDirection?.OnDataLoad(mod);
        ExhaustLight.OnDataLoad(mod);
        foreach (var plume in Plumes)
            plume.OnDataLoad(mod);
    }

    /// <summary>
    /// The volumetric exhaust and trail drawn while the nozzle runs the named reaction.
    /// </summary>
    public class PlumeTemplate
    {
        /// <summary>
        /// Empty makes this plume the fallback for any reaction without its own.
        /// </summary>
        [XmlAttribute]
        public string Reaction = string.Empty;

        [XmlElement]
        public VolumetricExhaustReference? VolumetricExhaust;

        [XmlElement]
        public PlumeTrailReference? PlumeTrail;

        public void OnDataLoad(Mod mod)
        {
            VolumetricExhaust?.OnDataLoad(mod);
            PlumeTrail?.OnDataLoad(mod);
        }
    }
}
