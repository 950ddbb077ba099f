/*
 * Keeps the in-memory registry of vehicle saves found in the Vehicles subfolder of the documents
 * folder, sorted by a chosen column, and shows it in a lazily created ImGui window.
 * OnApplicationStart creates the folders before the first Refresh, which clears the registry,
 * rescans each subdirectory and re-sorts. Register adds a save and re-sorts, and the table
 * re-sorts when a header is clicked. Terminal actions save, list and load saves by name, and
 * RegisterCommands hooks all three of them to the terminal interface.
 */
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using Core;
using Microsoft.Extensions.Logging;
using DORDEREN;

namespace DORDEREN;

public static class VehicleSaves
{
    /// <summary>
    /// Subfolder name under the documents folder; SaveFolderPath joins the two.
    /// </summary>
    private const string SAVES_FOLDER = "Vehicles";

    /// <summary>
    /// The default order is newest first: date mode, descending.
    /// </summary>
    private static SortMode _sortMode = SortMode.Date;
    private static bool _sortAscending = false;

    /// <summary>
    /// Comparer for the current mode, replaced whenever Sort(mode, ascending) runs.
    /// </summary>
    static Comparison<VehicleSave> _sortFunc;

	public static string SaveFolderPath => Path.Combine(Constants.DocumentsFolderPath, SAVES_FOLDER);

    /// <summary>
    /// XML serializer for VehicleSaveData with the shared attribute overrides, built once when the
    /// class is initialized.
    /// </summary>
    public static XmlSerializer VehicleSerializer { get; } = new(typeof(VehicleSaveData), XmlHelper.AttributeOverrides);

    /// <summary>
    /// Window over the registry; Toggle creates the one instance and keeps it in _instance.
    /// </summary>
    private class VehicleSavesWindow : ImGuiWindow, IStaticWindow, IDisposable
    {
        // Source tree for the save popup's accept callback.
        private PartTree _editorTree;

        /// <summary>
        /// IsOpen reads _instance, which is still null while Toggle constructs this window, so the
        /// window starts hidden and Toggle's call then shows it.
        /// </summary>
        internal VehicleSavesWindow(float2 initialSize, bool lockAspectRatio = false) : base(initialSize, lockAspectRatio, true)
        {
            SetWindowTitle("VEHICLE SAVES");
            _show = VehicleSaves.IsOpen;
            UseConsoleChrome = true;
            ConsoleSignature = "DORDEREN-VEH";
        }

        /// <summary>
        /// The vehicle saves table, one row per save; a vehicle loaded from it goes into the
        /// editor. Clicking a header re-sorts the list by that column.
        /// </summary>
        public override void DrawContent(Viewport viewport)
        {
            // ImGui requires EndTable only after BeginTable returned true, hence the early return.
            if (!ImGui.BeginTable("VehicleSavesTable"u8, 4, ImGuiTableFlags.Sortable | ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersV))
                return;

            ImGui.TableSetupColumn("Name"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Version"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Size"u8, ImGuiTableColumnFlags.WidthFixed);
            // Updated is the default sort column, matching the initial date mode.
            ImGui.TableSetupColumn("Updated"u8, ImGuiTableColumnFlags.WidthFixed | ImGuiTableColumnFlags.DefaultSort);
            ImGui.TableHeadersRow();

            // Applied after the headers row is submitted and before any row is drawn, so a re-sort
            // shows in this same frame.
            SaveTableSort.Apply(1, Sort);

            // Each row draws itself; a non-null tree means that row asked to load, and it goes to
            // the editor only when one is open.
            foreach (var save in Saves.AsSpan())
            {
                if (save.DrawInTable(viewport) is { } tree)
                    Program.Editor?.LoadVehicle(tree);
            }

            ImGui.EndTable();
        }

        /// <summary>
        /// With the editor open, New saves its focused vehicle under a name asked for.
        /// </summary>
        public override void DrawMenuBar()
        {
            // The New item appears only while an editor with a focused part tree is open.
            if (Program.Editor?.EditingSpace.Parts is { } focused)
            {
                if (ImGui.MenuItem("New"u8))
                    BeginEditorSave(focused);
                ImGuiHelper.DrawTooltip("Save the vehicle in the editor under a new name"u8, ImGuiDorderenEx.IsItemHovered);
            }

            base.DrawMenuBar();
        }

        public override void DrawViewMenu()
        {
        	if(ImGui.MenuItem("Refresh"u8))
         	{
         		// Clears the registry, rescans the save folder and re-sorts.
         		VehicleSaves.Refresh();
         	}
            ImGuiHelper.DrawTooltip("Reload all vehicles from the save folder"u8, ImGuiDorderenEx.IsItemHovered);
            base.DrawViewMenu();
        }

        // StringInputPopup accept callback for the editor's save action.
        // Writes the source tree under the given name; empty names are ignored.
        private void CreateEditorSave(string name)
        {
            if(string.IsNullOrEmpty(name)) return;
            // The tree was stored by BeginEditorSave when the popup opened, so the save holds the
            // vehicle that was focused then, not the one focused now.
            UncompressedVehicleSave.FromRootPart(_editorTree, name);
        }

        protected override void DrawConsoleFooter()
        {
            int count = VehicleSaves.Saves.Count;
            // Builds the footer in a 128-char stack buffer: 3 saves read "3 VEHICLES", exactly 1
            // reads "1 VEHICLE".
            Span<char> footer = stackalloc char[128];
            SpanBuilder builder = new(footer);
            builder.Append(count);
            builder.Append(count == 1 ? " VEHICLE" : " VEHICLES");
            ConsoleStyle.FooterStatus(builder);
        }

        private void BeginEditorSave(PartTree selectedTree)
        {
            // Stored on the window because the popup callback receives only the typed name.
            _editorTree = selectedTree;
            StringInputPopup.Create(CreateEditorSave, "", "SAVE VEHICLE");
        }
    }

    /// <summary>
    /// Re-sorts with the current comparer and direction; Register and Refresh both call it.
    /// </summary>
    public static void Sort() => Saves.Sort(_sortFunc, _sortAscending);

    public static void Sort(SortMode mode, bool ascending)
    {
        _sortMode = mode;
        _sortAscending = ascending;
        // Name and version compare ordinally; an unknown mode treats every pair as equal.
        _sortFunc = _sortMode switch
        {
            SortMode.Name => static (a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal),
            SortMode.Date => static (a, b) => DateTime.Compare(a.LastUpdate, b.LastUpdate),
            SortMode.Size => static (a, b) => a.Size.CompareTo(b.Size),
            SortMode.Version => static (a, b) => string.Compare((string)a.Version, (string)b.Version, StringComparison.Ordinal),
            _ => static (_, _) => 0
        };
        Sort();
    }

    /// <summary>
    /// Builds the comparer for the default mode, so Sort has one before any header click.
    /// </summary>
    static VehicleSaves()
    {
        _sortFunc = _sortMode switch
        {
            SortMode.Name => static (a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal),
            SortMode.Date => static (a, b) => DateTime.Compare(a.LastUpdate, b.LastUpdate),
            SortMode.Size => static (a, b) => a.Size.CompareTo(b.Size),
            SortMode.Version => static (a, b) => string.Compare((string)a.Version, (string)b.Version, StringComparison.Ordinal),
            _ => static (_, _) => 0
        };
    }

    /// <summary>
    /// Registry keyed by save id; the load command finds saves here with TryGet.
    /// </summary>
    private static LookupCollection<VehicleSave> Saves { get; } = new("vehiclesaves", true);

    public static ReadOnlySpan<VehicleSave> AsSpan() => Saves.AsSpan();

    private static void CheckDirectories()
    {
        // Creates the documents folder before its Vehicles subfolder; each check skips creation
        // when the folder already exists.
        if (!Directory.Exists(Constants.DocumentsFolderPath))
            Directory.CreateDirectory(Constants.DocumentsFolderPath);

        if (!Directory.Exists(SaveFolderPath))
            Directory.CreateDirectory(SaveFolderPath);
    }

    private static VehicleSavesWindow _instance;

    /// <summary>
    /// False until Toggle first creates the window.
    /// </summary>
    public static bool IsOpen => _instance?.IsShown ?? false;

    public static void Toggle()
    {
        // Created on the first toggle at 1200x600 with a locked aspect ratio, then reused.
        _instance ??= new VehicleSavesWindow(new(1200, 600), true);
        _instance.Toggle();
    }

    public static void Close()
    {
        // Only hides the window; does nothing before the window exists.
        _instance?.SetShown(false);
    }

    public static void OnApplicationStart()
    {
        // The folder must exist before Refresh, since Directory.GetDirectories throws
        // DirectoryNotFoundException on a missing path.
        CheckDirectories();
        Refresh();
    }

    public static void Refresh()
    {
        Saves.Clear();
        // Each subdirectory is read as one vehicle; loose files in the folder are not looked at.
        string[] vehicles = Directory.GetDirectories(SaveFolderPath);
        foreach (string directory in vehicles)
            UncompressedVehicleSave.FromDirectory(directory, false);

        Sort();
    }

    public static void Register(VehicleSave save)
    {
        Saves.Register(save);
        // Re-sorts after each add so the table keeps the chosen order.
        Sort();
    }

    [TerminalAction("savevehicle", "save the vehicle")]
	public static void MakeUncompressedSave(string name)
	{
		// Null or empty names are ignored rather than saved.
		if(string.IsNullOrEmpty(name)) return;
		UncompressedVehicleSave.Make(name);
	}

    [TerminalAction("loadvehicle", "load the named vehicle")]
	public static void LoadVehicleSave(string name)
	{
		// The command does nothing unless the camera follows a celestial, or a vehicle whose
		// parent is a celestial.
		IFollowable followable = Program.GetCamera().Following;

		if(followable is null) return;

		Celestial celestial = null;

		if(followable is Vehicle vehicle) celestial = vehicle.Parent as Celestial;
		else if (followable is Celestial c) celestial = c;

		if(celestial is null) return;

		// Looks up the save by id; an unknown name only logs an error.
		if(Saves.TryGet(name, out VehicleSave vs))
			vs.Load();
		else Log.Error($"save '{name}' not found");
	}

    [TerminalAction("vehiclesavefiles", "prints all vehicle saves")]
    private static void ListSaves()
    {
        Log.Debug($"vehicle save file location '{SaveFolderPath}'");
        Saves.ToConsole();
    }

    public static void RegisterCommands(Program program)
    {
        // Registers the three terminal actions defined above with the program's terminal.
        var @interface = Program.TerminalInterface;
        @interface.RegisterCommand(MakeUncompressedSave, program);
        @interface.RegisterCommand(ListSaves, program);
        @interface.RegisterCommand(LoadVehicleSave, program);
    }

    public static VehicleSave Selected { get; set; }

    public static void OnSelected(VehicleSave vehicleSave)
    {
        Selected = vehicleSave;
    }
}
