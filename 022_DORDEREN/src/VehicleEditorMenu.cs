using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;

namespace DORDEREN;

/// <summary>
/// Part definition related to the VehicleEditingSpace
/// </summary>
public struct PartMenu : IEquatable<PartMenu>
{
    public Part Part;
    public MenuTRSHolder MenuTRS;

    /// <summary>
    /// Equality and hash use only the part, so MenuTRS is ignored and one part counts once in a
    /// set.
    /// </summary>
    public bool Equals(PartMenu other) => Part.Equals(other.Part);
    public override bool Equals(object? obj) => obj is PartMenu other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Part);
}

public struct SubPartMenu : IEquatable<SubPartMenu>
{
    public Part SubPart;
    public MenuTRSHolder MenuTRS;

    public bool Equals(SubPartMenu other) => SubPart.Equals(other.SubPart);
    public override bool Equals(object? obj) => obj is SubPartMenu other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(SubPart);
}

/// <summary>
/// Used for generating the list of Vehicles you can select from to edit
/// </summary>
public struct VehicleSaveObject(VehicleSave save) : IComboable
{
    public VehicleSave Save { get; private set; } = save;
    /// <summary>
    /// A default struct has a null save and shows "N/A".
    /// </summary>
    public string GetKey() => Save?.Id ?? "N/A";
    public string GetName() => Save?.Id ?? "N/A";
    public bool IsEnabled => true;
}

public partial class VehicleLaunchMenu
{

	List<CelestialObject> _celestialObjects = [];
    private CelestialObject? _selectedCelestial;
	List<LocationObject> _locationObjects = [];
    private LocationObject? _selectedLocation;
    private string _vehicleName;

	List<VehicleSaveObject> _vehicleSaves = [];
	private VehicleSaveObject _selectedVehicleSave;

	/// <summary>
	/// Preview tree for initializing editingspace with crew availability. See DrawLaunchMenu
	/// </summary>
	private PartTree? _previewTree;

	public static string StartingLocation = "CCSFS LC-39A";

    public VehicleLaunchMenu()
    {
		foreach (var save in VehicleSaves.AsSpan())
		{
			_vehicleSaves.Add(new VehicleSaveObject(save));
		}

		// At least one saved vehicle is required; index 0 throws otherwise.
		_selectedVehicleSave = _vehicleSaves[0];
		_vehicleName = _selectedVehicleSave.Save.Id;

		// Obtain Celestials from the Universe
		var foundHomeBodySelection = false;

		foreach (var celestial in Universe.CurrentSystem.All.OfType<Celestial>())
		{
			// Using the bodies that have location lists
			if (celestial.BodyTemplate.Locations.Count <= 0)
			{
				continue;
			}

			_celestialObjects.Add(new CelestialObject(celestial));

			// Default to the home body
			if (Universe.CurrentSystem.HomeBody == celestial)
			{
				// [^1] is the entry just added for this body.
				_selectedCelestial = _celestialObjects[^1];
				foundHomeBodySelection = true;
			}
		}

		// Handle default celestial selection if Home body not found
		if (!foundHomeBodySelection)
		{
			// At least one body with locations is required.
			_selectedCelestial = _celestialObjects[0];
		}

		// Setup the locations
		SetLocations();
		var foundLocationSelection = false;
		foreach (var locationObject in _locationObjects)
		{
			if (locationObject.GetKey() == StartingLocation)
			{
				_selectedLocation = locationObject;
				foundLocationSelection = true;
				break;
			}
		}
		if (!foundLocationSelection)
		{
			// The first location is used as a fallback; the list must not be empty.
			_selectedLocation = _locationObjects[0];
		}
	}

	private const int LAUNCH_FOOTER_CHARS = 128;
	private static readonly float2 LAUNCH_WINDOW_SIZE = new(600, 550);

	private readonly List<KittenComboOption> _kittenOptions = [];
	private readonly List<Part> _groupedParts = [];
	private readonly List<IVASeat> _fillScratch = [];

	/// <summary>
	/// Keep the roster's AssignedVehicleId consistent when a vehicle's name
	/// changes. Rekeys reservations on <paramref name="tree"/>'s IVASeats from
	/// the old name to the new one.
	/// </summary>
	private static void RenameCrewReservations(PartTree tree, string oldVehicleId, string newVehicleId)
	{
		// Same name means there is nothing to rekey.
		if (oldVehicleId == newVehicleId) return;
		var seats = tree.Modules.Get<IVASeat>();
		for (var i = 0; i < seats.Length; i++)
		{
			var seat = seats[i];
			if (seat.AssignedKittenHash == KeyHash.Zero) continue;
			var entry = Universe.KittenRoster.Find(seat.AssignedKittenHash);
			// Only entries still pointing at the old id change. Reservations held by other
			// vehicles stay as they are.
			if (entry != null && entry.AssignedVehicleId == oldVehicleId)
				entry.AssignedVehicleId = newVehicleId;
		}
	}

	/// <summary>
	/// Clear every roster reservation held by a vehicle. Called when the preview tree is discarded.
	/// </summary>
	private static void ReleaseCrewReservations(PartTree tree, string vehicleId)
		=> RenameCrewReservations(tree, vehicleId, string.Empty);

	public void Dispose()
	{
		// Repeat calls do nothing, since the tree is cleared at the end.
		if (_previewTree is not { } tree) return;
		// Reservations are released before Dispose, because releasing reads the seats from the
		// tree.
		ReleaseCrewReservations(tree, _vehicleName);
		tree.Dispose();
		_previewTree = null;
	}

    private void SetLocations()
    {
        _locationObjects.Clear();
		foreach (var location in _selectedCelestial.Value.Celestial.BodyTemplate.Locations)
		{
			// Only landmark references become launch sites.
			if (location is LandmarkReference)
			{
				var landmarkTemplate = new SituationTemplate()
				{
					Id = location.Id,
					CelestialId = _selectedCelestial.Value.Celestial.BodyTemplate.Id,
					LocationId = location.Id
				};

				_locationObjects.Add(new LocationObject(landmarkTemplate));
			}
		}
	}

	private void LaunchPreviewVehicle() => LaunchVehicle(_previewTree);

	/// <summary>
	/// Launches the tree under the vehicle name at the selected location.
	/// </summary>
	private void LaunchVehicle(PartTree? tree)
	{
		if (tree == null || _selectedLocation is not { } location)
			return;

		Launch(VehicleSaveData.Create(_vehicleName, tree), _vehicleName, location.Situation);
	}

	/// <summary>
	/// Queues a vehicle built from save data at a situation of the current system; once created it
	/// takes control and the cameras follow it. A name already in use gets a number, "Ship" then
	/// "Ship_1".
	/// </summary>
	internal static void Launch(VehicleSaveData data, string name, SituationTemplate situation)
	{
		var system = Universe.CurrentSystem;
		if (system.All.Get(situation.CelestialId) is not IParentBody parent)
		{
			DefaultCategory.Log.Error($"cannot launch '{name}': no celestial '{situation.CelestialId}'");
			return;
		}

		var id = name;
		for (var i = 1; system.All.TryGet(id, out Astronomical _); i++)
			id = $"{name}_{i}";

		var template = new VehicleTemplate
		{
			Id = id,
			Situation = situation,
			RootPartInstance = data.RootPartInstance,
			ActiveSequence = data.ActiveSequence,
			SequenceEnvironments = data.SequenceEnvironments,
			FuelLinks = data.FuelLinks,
		};
		if (!string.IsNullOrEmpty(data.Character))
			template.Character = new CharacterReference(data.Character);

		InputEvents.CreateVehicleBuffer.Add(new InputEvents.CreateVehicleData
		{
			System = system,
			Parent = parent,
			Id = id,
			Template = template,
		});
	}

}
