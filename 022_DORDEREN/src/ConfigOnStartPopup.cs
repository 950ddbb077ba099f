/*
 * Shows a startup configuration modal where the player picks the star system, game type, starting
 * vehicle and location, and graphics limits, and it writes each choice into GameSettings.Current
 * and saves it. The constructor finds the saved system, builds the game-type list, then calls
 * SetVehicles and then SetStartingVehicleLocation, which calls SetLocations. That order matters:
 * the vehicle list comes from the chosen system, and the locations come from the chosen vehicle
 * and system. OnDrawUi redraws the form every frame and reruns the same chain when the system
 * changes. It saves at most once per frame. The Start button only closes the popup.
 */
using System.Runtime.CompilerServices;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Localization;
using Ellatix.Numerics;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

public class ConfigOnStartPopup : Popup
{
	public static ConfigOnStartPopup Create() => new ConfigOnStartPopup();

	/// <summary>
	/// "Always Show" toggle; its callback copies the value into System.ConfigOnStart and saves
	/// right away, separately from the per-frame save in OnDrawUi.
	/// </summary>
	private readonly PopupCheckbox<ConfigOnStartPopup> _checkbox;

	/// <summary>
	/// Combo sources: SetVehicles refills _vehicles and SetLocations refills _locations whenever
	/// the system or vehicle changes, while _gameTypes is filled once in the constructor.
	/// </summary>
	private List<VehicleObject> _vehicles = new List<VehicleObject>();
	private List<LocationObject> _locations = new List<LocationObject>();
	private List<GameTypeObject> _gameTypes = new List<GameTypeObject>();

	/// <summary>
	/// Current combo selections; SetStartingVehicleLocation replaces the vehicle and location each
	/// time the lists are rebuilt.
	/// </summary>
	private SystemInfo _systemTemplate;
	private VehicleObject _startingVehicle;
	private LocationObject _startingLocation;
	private GameTypeObject _startingGameType;

	/// <summary>
	/// Only clears Active, because every choice has already been written to GameSettings and saved
	/// as it changed.
	/// </summary>
	private static readonly PopupButton<ConfigOnStartPopup> PopupButtonStart = CreateButton<ConfigOnStartPopup>("Start DORDEREN", (popup) => { popup.Active = false; }, PopupButtonKind.Primary);
	private static readonly PopupButton<ConfigOnStartPopup>[] ButtonMatrix = new[] { PopupButtonStart };

	/// <summary>
	/// Pixel bounds and screen fractions used by OnDrawUi to size the modal.
	/// </summary>
	private const float MIN_WIDTH = 400f;
	private const float MAX_WIDTH = 600f;
	private const float MIN_HEIGHT = 520f;
	private const float MAX_HEIGHT = 900f;
	private const float WIDTH_FRACTION = 0.65f;
	private const float HEIGHT_FRACTION = 0.85f;
	private const float SCREEN_HEIGHT_MARGIN = 60f;

	private const string VRAM_MESSAGE = "Some systems may require more Video Memory (VRAM) than others due to texture size for color and heightmap data, and may not be available or crash the game if you do not have enough VRAM available.";
	private const string VRAM_USAGE_PREFIX = " Reported usage and budget: ~";
	private const string VRAM_USAGE_SEPARATOR = " / ~";
	/// <summary>
	/// Stack buffer length for the composed VRAM line; the fixed text, prefix, separator and both
	/// numbers must fit in it.
	/// </summary>
	private const int VRAM_MESSAGE_BUFFER_CHARS = 1024;


	private ConfigOnStartPopup()
	{
		_checkbox = new PopupCheckbox<ConfigOnStartPopup>("Always Show", ApplyCheckboxValue);

		// Looks up the system whose id matches the one saved last time.
		foreach (var system in SelectSystem.Systems)
		{
			if (system.Id == GameSettings.Current.System.LastSystemId)
			{
				_systemTemplate = system;
				break;
			}
		}

		// Fallback order when the saved id is not in the list: SystemLibrary.Default first, then
		// the first listed system.
		if (_systemTemplate == null)
			_systemTemplate = SystemLibrary.Default ?? SelectSystem.Systems[0];

		// Writes the resolved system back, so the library default and the saved id agree even
		// after a fallback.
		SystemLibrary.Default = _systemTemplate;
		GameSettings.Current.System.LastSystemId = _systemTemplate.Id;

		// Each GameType value becomes one combo entry; the entry matching the saved StartGameType
		// is selected, and if none matches _startingGameType stays unassigned.
		foreach (GameSettings.GameType item in Enum.GetValuesAsUnderlyingType<GameSettings.GameType>())
		{
			var gameType = new GameTypeObject(item);
			_gameTypes.Add(gameType);
			if (gameType.GameType == GameSettings.Current.System.StartGameType)
				_startingGameType = gameType;
		}

		SetVehicles();
		SetStartingVehicleLocation();

		// Persists the values the constructor normalised: system id, vehicle and location.
		GameSettings.Current.Save();
	}

	private static void ApplyCheckboxValue(ConfigOnStartPopup parent)
	{
		GameSettings.Current.System.ConfigOnStart = parent._checkbox;
		GameSettings.Current.Save();
	}

	protected override void OnDrawUi()
	{
		GlfwWindow window = Program.GetWindow();
		float2 screenSize = window.Size.Unpack();
		float scale = GameSettings.GetInterfaceScale();
		// Dividing the fraction by the interface scale keeps the modal's share of the screen
		// steady as the UI grows; at 1920 px wide and scale 1, 1920*0.65 = 1248, which clamps to
		// 600.
		float width = Math.Clamp(screenSize.X * (WIDTH_FRACTION / scale), MIN_WIDTH, MAX_WIDTH);
		float maxHeightForScreen = Math.Min(MAX_HEIGHT, screenSize.Y - SCREEN_HEIGHT_MARGIN);
		// Math.Max keeps the clamp's upper bound at or above MIN_HEIGHT, because Math.Clamp throws
		// when min exceeds max; at 600 px tall, 510 is clamped into [520, 540], giving 520.
		float height = Math.Clamp(screenSize.Y * HEIGHT_FRACTION, MIN_HEIGHT, Math.Max(MIN_HEIGHT, maxHeightForScreen));

		// When the modal is not open this frame, nothing is drawn and nothing is saved.
		if (!BeginConsoleModalSized(WindowId, "CONFIGURATION".AsSpan(), new float2(width, height)))
			return;

		ConsoleStyle.BeginBody();
		ConsoleStyle.PushWidgetStyle();

		ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.TextMuted);
		// Adds the usage and budget figures only when the renderer reports them; otherwise shows
		// the plain warning.
		if (Program.GetRenderer().GetDeviceLocalMemoryUsage(out var vramUsed, out var vramBudget))
		{
			Span<char> message = stackalloc char[VRAM_MESSAGE_BUFFER_CHARS];
			Core.SpanBuilder builder = new(message);
			builder.Append(VRAM_MESSAGE.AsSpan());
			builder.Append(VRAM_USAGE_PREFIX.AsSpan());
			builder.Append(vramUsed.ToString());
			builder.Append(VRAM_USAGE_SEPARATOR.AsSpan());
			builder.Append(vramBudget.ToString());
			ImGui.TextWrapped(builder);
		}
		else
		{
			ImGui.TextWrapped(VRAM_MESSAGE);
		}

		// Pops the muted text colour pushed above; both branches need this.
		ImGui.PopStyleColor();

		// Collects changes from every widget below. Because it is only ever ORed, once it is true
		// every later "if (changed)" block also runs in the same frame.
		bool changed = false;

		if (ImGuiHelper.BeginRegion("Select System"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCombo("System"u8, ref _systemTemplate, SelectSystem.Systems!);
			// A new system invalidates the vehicle and location lists, so both are rebuilt and the
			// result is saved at once.
			if (changed)
			{
				SystemLibrary.Default = _systemTemplate;
				GameSettings.Current.System.LastSystemId = _systemTemplate.Id;
				SetVehicles();
				SetStartingVehicleLocation();
				GameSettings.Current.Save();
			}
			ImGuiHelper.EndRegion();
		}

		if (ImGuiHelper.BeginRegion("Game Type"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCombo("Type"u8, ref _startingGameType, _gameTypes);

			if (changed)
			{
				GameSettings.Current.System.StartGameType = _startingGameType.GameType;
			}
			ImGuiHelper.EndRegion();
		}

		// Tracks whether BeginDisabled was called, so EndDisabled is paired with it whether or not
		// the region is expanded.
		var disableStartOptions = false;

		// Vehicle and location can be edited only for the Testing game type.
		if (GameSettings.Current.System.StartGameType != GameSettings.GameType.Testing)
		{
			ImGui.BeginDisabled();
			disableStartOptions = true;
		}

		if (ImGuiHelper.BeginRegion("Starting Situation"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			// Each combo is drawn only when there is a real selection; if the system has no
			// vehicles, the selection is None and the combo is hidden.
			if (_startingVehicle.IsEnabled)
			{
				changed |= ImGuiHelper.DrawCombo("Vehicle"u8, ref _startingVehicle, _vehicles);
				if (changed)
				{
					GameSettings.Current.System.StartVehicle = _startingVehicle.Vehicle.Id;
					// StartVehicle is already updated, so the rebuild finds this vehicle, rebuilds
					// its locations, and keeps the saved situation if it is still offered,
					// otherwise the first one.
					SetStartingVehicleLocation();
				}
			}

			if (_startingLocation.IsEnabled)
			{
				changed |= ImGuiHelper.DrawCombo("Location"u8, ref _startingLocation, _locations);
				if (changed)
				{
					// Stores both the situation id and its parent celestial, which the vehicle
					// rebuild also keeps in step.
					GameSettings.Current.System.StartSituation = _startingLocation.Situation.Id;
					GameSettings.Current.System.StartParent = _startingLocation.Situation.CelestialId;
				}
			}

			ImGuiHelper.EndRegion();
		}

		if (disableStartOptions)
		{
			ImGui.EndDisabled();
		}

		if (ImGuiHelper.BeginRegion("Vessels"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			// These combos bind by ref straight to GameSettings fields, so a pick takes effect
			// immediately and only the save waits for the end of the frame.
			changed |= ImGuiHelper.DrawCombo("Textures"u8, ref GameSettings.Current.Graphics.VesselTextureCap, GameSettings.GetSupportedTextureCaps());
			ImGuiHelper.EndRegion();
		}

		if (ImGuiHelper.BeginRegion("Terrain"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCombo("Shadows"u8, ref GameSettings.Current.Graphics.TerrainShadowMapSize, GameSettings.GetSupportedTerrainShadowMaps());
			changed |= ImGuiHelper.DrawCombo("Textures"u8, ref GameSettings.Current.Graphics.TerrainTextureCap, GameSettings.GetSupportedTextureCaps());
			ImGuiHelper.EndRegion();
		}

		if (ImGuiHelper.BeginRegion("Texture Streaming"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCheckbox("Enabled"u8, ref GameSettings.Current.Graphics.TextureStreaming);
			ImGuiHelper.EndRegion();
		}

		if (ImGuiHelper.BeginRegion("Cascaded Shadows"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCombo("Shadows"u8, ref GameSettings.Current.Graphics.CascadedShadowMapSize, GameSettings.GetSupportedCascadedShadowMaps());
			changed |= ImGuiHelper.DrawComboWithTooltips<CascadedShadowSystem.Filter>("Filter"u8, ref GameSettings.Current.Graphics.CascadedShadowMapFilter, EnumCollections.ShadowMapFilter, LStrings.SettingsGraphicsShadowsFilterTooltips);
			ImGuiHelper.EndRegion();
		}

		if (ImGuiHelper.BeginRegion("Light System"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCheckbox("Enable Shadows"u8, ref GameSettings.Current.Graphics.LightSystemShadows);

			// Casters and shadow size stay visible but cannot be edited while light-system shadows
			// are off.
			using (new ImGuiDisabledScope(!GameSettings.Current.Graphics.LightSystemShadows))
			{
				changed |= ImGuiHelper.DrawCombo("Casters"u8, ref GameSettings.Current.Graphics.LightSystemShadowSlots, EnumCollections.ShadowSlots);
				changed |= ImGuiHelper.DrawCombo("Shadows"u8, ref GameSettings.Current.Graphics.LightSystemShadowMapSize, GameSettings.GetSupportedLightAtlasShadowMaps());
			}

			ImGuiHelper.EndRegion();
		}

		if (ImGuiHelper.BeginRegion("Thumbnails"u8, ImGuiTreeNodeFlags.SpanAvailWidth))
		{
			changed |= ImGuiHelper.DrawCombo("Parts"u8, ref GameSettings.Current.Graphics.PartThumbnailSize, GameSettings.GetSupportedPartThumbnailSizes());
			ImGuiHelper.EndRegion();
		}

		ImGui.NewLine();
		_checkbox.DrawUi(this);
		DrawCheckboxStateTag(_checkbox);

		// One save per frame covers every change made above.
		if (changed)
			GameSettings.Current.Save();

		EndConsoleBody();
		DrawConsoleButtonRow(this, ButtonMatrix);
		EndConsoleModal();
	}

	/// <summary>
	/// Combo entry wrapping a vehicle template. The default value (None) has a null Vehicle, shows
	/// "None", reports IsEnabled false, and saves an empty StartVehicle.
	/// </summary>
	public struct VehicleObject : IComboable
	{
		public static VehicleObject None => new VehicleObject();
		public VehicleObject(VehicleTemplate vehicle) => Vehicle = vehicle;
		public VehicleTemplate Vehicle { get; private set; }
		public string GetKey() => Vehicle?.Id ?? "None";
		public string GetName() => Vehicle?.Id ?? "None";
		public bool IsEnabled => Vehicle != null;
		public void Save() => GameSettings.Current.System.StartVehicle = Vehicle?.Id ?? String.Empty;
	}

	/// <summary>
	/// Refills _vehicles with each VehicleTemplate body of the selected system whose Character is
	/// null, keeping the system's body order.
	/// </summary>
	private void SetVehicles()
	{
		_vehicles.Clear();

		var system = SystemLibrary.Lookup.Find(KeyHash.Make(_systemTemplate.Id.AsSpan()));

		foreach (var astronomical in system.Bodies)
		{
			if (astronomical is not VehicleTemplate vehicle || vehicle.Character != null)
				continue;

			_vehicles.Add(new VehicleObject(vehicle));
		}
	}

	/// <summary>
	/// Builds the location list. The selected vehicle's own situation comes first, followed by one
	/// entry per LandmarkReference on each celestial body of the system. Each generated entry uses
	/// the landmark id as both its Id and its LocationId.
	/// </summary>
	private void SetLocations()
	{
		_locations.Clear();

		if (_startingVehicle.IsEnabled)
		{
			// A situation with InstanceOf set is resolved through ModLibrary.AllSituations, and
			// its CelestialId is set to the vehicle's parent; if the lookup fails, no vehicle
			// entry is added.
			if (!String.IsNullOrEmpty(_startingVehicle.Vehicle.Situation.InstanceOf))
			{
				var templateSituation = ModLibrary.AllSituations.Find(KeyHash.Make(_startingVehicle.Vehicle.Situation.InstanceOf.AsSpan()));
				if (templateSituation != null)
				{
					templateSituation.CelestialId = _startingVehicle.Vehicle.ParentId;
					_locations.Add(new LocationObject(templateSituation));
				}
			}
			else
				_locations.Add(new LocationObject(_startingVehicle.Vehicle.Situation));
		}

		var system = SystemLibrary.Lookup.Find(KeyHash.Make(_systemTemplate.Id.AsSpan()));

		foreach (var astronomical in system.Bodies)
		{
			if (astronomical is CelestialTemplate template)
			{
				foreach (var templateLocation in template.Locations)
				{
					if (templateLocation is LandmarkReference)
					{
						var situation = new SituationTemplate()
						{
							Id = templateLocation.Id, CelestialId = template.Id, LocationId = templateLocation.Id
						};

						_locations.Add(new LocationObject(situation));
					}
				}
			}
			else if (astronomical is AstronomicalReference)
			{
				// Bodies given as AstronomicalReference are resolved by id only within the asset
				// bundles of the first mod in ModLibrary.Lookup.
				var mod = ModLibrary.Lookup.First();
				foreach (var bundle in mod.AssetBundles)
				{
					foreach (var asset in bundle.Assets)
					{
						if (asset.Id == astronomical.Id && asset is CelestialTemplate celestial)
						{
							foreach (var templateLocation in celestial.Locations)
							{
								if (templateLocation is LandmarkReference)
								{
									var situation = new SituationTemplate()
									{
										Id = templateLocation.Id, CelestialId = celestial.Id, LocationId = templateLocation.Id
									};

									_locations.Add(new LocationObject(situation));
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Restores the saved vehicle and location, or falls back to the first entries and saves them.
	/// For example, if the saved vehicle "X" is absent and the list is [A, B], then A is chosen,
	/// StartVehicle becomes "A", and the first location (A's own situation) is saved.
	/// </summary>
	private void SetStartingVehicleLocation()
	{
		bool found = false;
		foreach (var vehicle in _vehicles)
		{
			if (!vehicle.IsEnabled)
				continue;

			if (vehicle.Vehicle.Id == GameSettings.Current.System.StartVehicle)
			{
				_startingVehicle = vehicle;
				found = true;
				break;
			}
		}

		if (found)
		{
			SetLocations();
			var foundLocation = false;
			foreach (var location in _locations)
			{
				if (!location.IsEnabled)
					continue;

				if (location.Situation.Id == GameSettings.Current.System.StartSituation)
				{
					_startingLocation = location;
					// Writing back keeps StartParent equal to the matched situation's current
					// CelestialId.
					GameSettings.Current.System.StartSituation = _startingLocation.Situation.Id;
					GameSettings.Current.System.StartParent = _startingLocation.Situation.CelestialId;
					foundLocation = true;
					break;
				}
			}

			if (!foundLocation)
			{
				// When the saved situation is gone, the first location is used (or an empty one if
				// the list is empty), and its Save writes it to the settings.
				_startingLocation = _locations.Count > 0 ? _locations[0] : new LocationObject();
				_startingLocation.Save();
			}
		}
		else
		{
			// With no vehicles, this saves None, which stores an empty StartVehicle.
			_startingVehicle = _vehicles.Count > 0 ? _vehicles[0] : new VehicleObject();
			_startingVehicle.Save();

			SetLocations();
			_startingLocation = _locations.Count > 0 ? _locations[0] : new LocationObject();
			_startingLocation.Save();
		}
	}
}
