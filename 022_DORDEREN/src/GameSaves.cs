/*
 * Keeps the in-memory list of game saves and the window that shows it. Refresh clears the list,
 * hands each subdirectory of the save folder to UncompressedSave.FromDirectory, then sorts;
 * Register adds one save and sorts again. The sort order lives in three static fields that
 * Sort(mode, ascending) replaces together, and the window's table passes Sort to
 * SaveTableSort.Apply. Saving and loading through this class stop while the vehicle editor is
 * open. Making a save under an existing name keeps the match in _save until the overwrite popup is
 * confirmed.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;

namespace DORDEREN;

using Ellatix.ImGuiApi.Extensions;

public static class GameSaves
{
    private class GameSavesWindow : ImGuiWindow, IStaticWindow, IDisposable
    {
        internal GameSavesWindow(float2 initialSize, bool lockAspectRatio = false) : base(initialSize,
            lockAspectRatio, true)
        {
            SetWindowTitle("GAME SAVES");
            // This window is built from Toggle before _instance is assigned, so IsOpen reads a
            // null _instance here and _show starts false.
            _show = IsOpen;
            UseConsoleChrome = true;
            ConsoleSignature = "DORDEREN-SAV";
        }

        /// <summary>
        /// The saves table, one row per save. Clicking a header re-sorts the list by that column.
        /// </summary>
        public override void DrawContent(Viewport viewport)
        {
            // When BeginTable returns false the method leaves without EndTable, because ImGui
            // pairs EndTable only with a successful BeginTable.
            if (!ImGui.BeginTable("SavesTable"u8, 4, ImGuiTableFlags.Sortable | ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersV))
                return;

            ImGui.TableSetupColumn("Name"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Version"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Size"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Updated"u8, ImGuiTableColumnFlags.WidthFixed | ImGuiTableColumnFlags.DefaultSort);
            ImGui.TableHeadersRow();

            // Sorting happens after the headers are set up and before any row is drawn, so a
            // re-sort shows in the same frame.
            SaveTableSort.Apply(1, Sort);

            // Each save draws its own row, so the cell contents and per-row interaction come from
            // the GameSave subclass.
            foreach (var save in Saves.AsSpan())
                save.DrawInTable();

            ImGui.EndTable();
        }

        public override void DrawViewMenu()
        {
            if (ImGui.MenuItem("Refresh"u8, default(ImString), false, true))
                Refresh();

            ImGuiHelper.DrawTooltip("Reload all saves from the save folder"u8, static () => ImGuiDorderenEx.IsItemHovered());

            base.DrawViewMenu();
        }

        public override void DrawMenuBar()
        {
            // The popup passes the typed name to MakeSave, which handles empty names, the editor
            // check and overwrites.
            if (ImGui.MenuItem("New"u8, default(ImString), false, true))
                StringInputPopup.Create(MakeSave, "", "SAVE GAME");

            ImGuiHelper.DrawTooltip("Will create a new save of the current state with the given name"u8, static () => ImGuiDorderenEx.IsItemHovered());
            base.DrawMenuBar();
            ImGui.TextDisabled("(?)"u8);
            ImGuiHelper.DrawTooltip("Double click a save to load it, and right click to gain access to that saves context menu. Clicking on a header item will toggle sorting for that column."u8, static () => ImGuiDorderenEx.IsItemHovered());
        }

        protected override void DrawConsoleFooter()
        {
            // Builds the footer text in a 128-char stack buffer: a count of 1 gives "1 SAVE" and
            // 12 gives "12 SAVES".
            int count = Saves.Count;
            Span<char> buf = stackalloc char[128];
            Core.SpanBuilder sb = new(buf);
            sb.Append(count);
            sb.Append(count == 1 ? " SAVE" : " SAVES");
            ConsoleStyle.FooterStatus(sb);
        }
    }

    private const string SAVES_FOLDER = "saves";
    public static string SaveFolderPath => Path.Combine(Constants.DocumentsFolderPath, SAVES_FOLDER);

    public static XmlSerializer UniverseSerializer { get; } = new(typeof(UniverseData), XmlHelper.AttributeOverrides);

    private static SortMode _sortMode = SortMode.Date;
    private static bool _sortAscending = false;
    /// <summary>
    /// This initializer reads _sortMode, which works because static field initializers run in text
    /// order and _sortMode is declared above. The switch must stay in step with the copy in
    /// Sort(mode, ascending).
    /// </summary>
    private static Comparison<GameSave> _sortFunc = _sortMode switch
    {
        SortMode.Name => static (GameSave a, GameSave b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal),
        SortMode.Date => static (GameSave a, GameSave b) => DateTime.Compare(a.LastUpdate, b.LastUpdate),
        SortMode.Size => static (GameSave a, GameSave b) => a.Size.CompareTo(b.Size),
        SortMode.Version => static (GameSave a, GameSave b) =>
            string.Compare((string)a.Version, (string)b.Version, StringComparison.Ordinal),
        _ => static (GameSave a, GameSave b) => 0
    };

    /// <summary>
    /// Re-applies the current comparison and direction; Refresh, Register and Sort(mode, ascending)
    /// all end here.
    /// </summary>
    public static void Sort() => Saves.Sort(_sortFunc, _sortAscending);

    public static void Sort(SortMode mode, bool ascending)
    {
        _sortMode = mode;
        _sortAscending = ascending;
        // Versions compare as strings, character by character, so "1.10" sorts before "1.9".
        // Unknown modes compare every pair as equal.
        _sortFunc = _sortMode switch
        {
            SortMode.Name => static (GameSave a, GameSave b) => string.Compare(a.Id, b.Id,
                StringComparison.Ordinal),
            SortMode.Date => static (GameSave a, GameSave b) => DateTime.Compare(a.LastUpdate, b.LastUpdate),
            SortMode.Size => static (GameSave a, GameSave b) => a.Size.CompareTo(b.Size),
            SortMode.Version => static (GameSave a, GameSave b) => string.Compare((string)a.Version, (string)b.Version,
                StringComparison.Ordinal),
            _ => static (GameSave a, GameSave b) => 0
        };
        Sort();
    }

    /// <summary>
    /// MakeSave and LoadSaveGame find saves by name through this collection, so a save is reachable
    /// only after Refresh or Register has added it.
    /// </summary>
    private static LookupCollection<GameSave> Saves { get; } = new(SAVES_FOLDER, true);

    private static void CheckDirectories()
    {
        if (!Directory.Exists(Constants.DocumentsFolderPath))
            Directory.CreateDirectory(Constants.DocumentsFolderPath);
        if (!Directory.Exists(SaveFolderPath))
            Directory.CreateDirectory(SaveFolderPath);
    }

    public static bool IsOpen => _instance?.IsShown ?? false;

    /// <summary>
    /// When the editor is open, this logs an error and shows a 5-second warning, then returns true
    /// so the caller stops. When the editor is closed it returns false and does nothing.
    /// </summary>
    public static bool RefusedInEditor()
    {
        if (!Program.IsEditorOpen)
            return false;

        "Cannot save or load the game while the vehicle editor is open".LogError();
        TimedAlert.CreateWarning("Cannot save or load the game while the vehicle editor is open", 5.0f);
        return true;
    }

    public static void Toggle()
    {
        if (RefusedInEditor()) return;
        // The window is created on the first toggle at 1200 by 600 and reused after that.
        if (_instance == null) _instance = new GameSavesWindow(new float2(1200, 600), true);
        _instance.Toggle();
    }

    public static void Close()
    {
        // Does nothing if the window was never created.
        _instance?.SetShown(false);
    }

    public static void OnApplicationStart()
    {
        // The folders are created before Refresh, because Directory.GetDirectories throws on a
        // missing save folder.
        CheckDirectories();
        Refresh();
    }

    private static GameSavesWindow? _instance;
    /// <summary>
    /// Holds the save found by the last MakeSave lookup, so the Overwrite popup callback knows
    /// which save to replace.
    /// </summary>
    private static GameSave? _save;

    public static void Refresh()
    {
        // Clearing first drops saves that no longer exist on disk. Selected is not touched here
        // and can still hold an old save.
        Saves.Clear();
        var subDirs = Directory.GetDirectories(SaveFolderPath);
        foreach (var subDir in subDirs)
            UncompressedSave.FromDirectory(subDir);

        Sort();
    }

    public static void Register(GameSave save)
    {
        Saves.Register(save);
        Sort();
    }

    public static void MakeSave(string name)
    {
        // Empty names return before the editor check, so no warning appears for them.
        if (string.IsNullOrEmpty(name)) return;
        if (RefusedInEditor()) return;

        // check if the save already exists
        if (Saves.TryGet(name, out _save))
            ConfirmActionPopup.Create(Overwrite, "OVERWRITE SAVE", $"Are you sure you want to overwrite save '{name}'?");
        else
            MakeUncompressedSave(name);
    }

    public static void Overwrite()
    {
        // Returns quietly when no existing save has been matched.
        if (_save == null) return;
        _save.Overwrite();
    }

    /// <summary>
    /// This is the terminal "save" command. It calls UncompressedSave.Make directly, without the
    /// overwrite prompt, and repeats the name and editor checks because the terminal does not go
    /// through MakeSave.
    /// </summary>
    [TerminalAction("save", "save the game")]
    public static void MakeUncompressedSave(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        if (RefusedInEditor()) return;
        UncompressedSave.Make(name);
    }

    [TerminalAction("load", "load the named game")]
    public static void LoadSaveGame(string name)
    {
        // The editor check is not made here; an unknown name is only logged as an error.
        if (Saves.TryGet(name, out var save))
            save.Load();
        else
            $"save '{name}' not found".LogError();
    }

    [TerminalAction("savefiles", "prints all game saves")]
    private static void ListSaves()
    {
        $"save file location '{SaveFolderPath}'".LogDebug();
        Saves.ToConsole();
    }

    public static void RegisterCommands(Program program)
    {
        // Each registered method carries a TerminalAction attribute with its command name and help
        // text.
        Program.TerminalInterface.RegisterCommand(MakeUncompressedSave, program);
        Program.TerminalInterface.RegisterCommand(ListSaves, program);
        Program.TerminalInterface.RegisterCommand(LoadSaveGame, program);
    }

    public static GameSave? Selected { get; set; }

    /// <summary>
    /// Selected is set only here and is not read anywhere in this class.
    /// </summary>
    public static void OnSelected(GameSave gameSave) => Selected = gameSave;
}
