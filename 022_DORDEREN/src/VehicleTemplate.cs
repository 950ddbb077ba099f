/*
 * Describes a vehicle's starting state with XML-loaded fields, plus runtime-only fields copied
 * from the default vehicle save with the same Id, and builds a simulation Vehicle from it.
 * OnDataLoad loads the situation first and stops there for preload mods; only a full load resolves
 * the body references and copies the root part, character, active sequence, sequence environments
 * and fuel links from the save. CreateInto builds a KittenEva when a character is set and a plain
 * vehicle otherwise, then applies the copied sequence and fuel-link data to the result.
 */
using System.Xml.Serialization;
using Ellatix.Logging;
using Core;
using Microsoft.Extensions.Logging;

namespace DORDEREN;

/// <summary>
/// The spacecraft definition. This is conceptually related to the
/// Vehicle class (<see cref="Vehicle"/>) in the simulation. The difference is that
/// this class is only the initial definition of the spacecraft, and the
/// other class is the representation of it in the running simulation.
/// </summary>
public class VehicleTemplate : AstronomicalTemplate
{
    [XmlElement("SituationRef")]
    public SituationTemplate Situation = new();

    [XmlElement("Body2Cce")]
    public Vector3Reference Body2Cce = new();

    [XmlElement("BodyRates")]
    public Vector3Reference BodyRates = new();

    [XmlElement("WindSound")]
    public SoundEvent WindSound;

	/// <summary>
	/// Fields marked XmlIgnore are filled from the default save in OnDataLoad, not from the
	/// template XML.
	/// </summary>
	[XmlIgnore]
	public PartInstance RootPartInstance;

    [XmlIgnore]
    public int ActiveSequence;

    [XmlIgnore]
    public CharacterReference Character;

    [XmlIgnore]
    public List<SequenceEnvironmentData> SequenceEnvironments = [];

    [XmlIgnore]
    public List<FuelLinkData> FuelLinks = [];

	public VehicleTemplate() : base()
	{
	}

    public VehicleTemplate(string id)
    {
        Id = id;

        // When the Core mod is found, the base OnDataLoad runs against it and the referenceability
        // and hash lines below are skipped.
        if (ModLibrary.Lookup.Find(KeyHash.Make("Core".AsSpan())) is { } coreMod)
        {
            base.OnDataLoad(coreMod);
            return;
        }

        IsReferenceable = false == string.IsNullOrEmpty(Id);
        SetHash();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Situation.OnDataLoad(mod);

        // Preload passes stop after the situation; body references and save data resolve only on
        // the full load.
        if (mod.Preload)
            return;

        Body2Cce.OnDataLoad(mod);
        BodyRates.OnDataLoad(mod);

        VehicleSave vs = DefaultVehicleSaves.FindSave(Id);
        if (vs != null)
        {
			RootPartInstance = vs.VehicleSaveData.RootPartInstance;

            // A non-empty character name makes CreateInto build an EVA instead of a plain vehicle.
            if(false == string.IsNullOrEmpty(vs.VehicleSaveData.Character))
	            Character = new CharacterReference(vs.VehicleSaveData.Character);

            ActiveSequence = vs.VehicleSaveData.ActiveSequence;
            SequenceEnvironments = vs.VehicleSaveData.SequenceEnvironments;
            FuelLinks = vs.VehicleSaveData.FuelLinks;
        }
        else Log.Error($"Could not find default vehicle save '{Id}'");

        // Skipped when no root part was set, for example when the save lookup failed.
        RootPartInstance?.OnDataLoad(mod);
    }

    public override TableString.Row ToRow() => TableString.Row.Create([
        "Vehicle",
        Id
    ]);

    public override Vehicle CreateInto(CelestialSystem celestialSystem, IParentBody parent, string id)
    {
        Vehicle vehicle;

        if (Character is null)
        {
            vehicle = Vehicle.CreateVehicle(celestialSystem, this, parent, id);
        }
        else
        {
            vehicle = KittenEva.CreateKittenEva(celestialSystem, this, parent, id);
        }

        // Applied after creation on both paths, so the EVA and the plain vehicle get the same
        // sequence and fuel-link state.
        vehicle.Parts.SequenceList.SetActiveSequence(ActiveSequence);
        vehicle.Parts.SequenceList.ApplyEnvironments(SequenceEnvironments);
        vehicle.Parts.FuelLinks.ApplySaveData(FuelLinks, RootPartInstance);
        return vehicle;
    }
}
