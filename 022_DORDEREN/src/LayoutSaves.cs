/*
 * Keeps the in-memory list of saved HUD layouts read from the HUDLayouts folder under the
 * documents path, and drives selecting, cycling, saving, default flags and hotkey binding for
 * them. Refresh clears the collection, loads each subfolder, sorts with the current comparison and
 * then rebuilds the ten hotkey slots, so slot ownership follows sort order. The sort fields, the
 * selection, the slot table and the pending overwrite are static state shared by the menu drawn in
 * DrawMenu and the nested management window. OnApplicationStart must run before Refresh so the
 * folders exist when Directory.GetDirectories is called.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public static class LayoutSaves
{
    private const string LAYOUTS_FOLDER = "HUDLayouts";

    /// <summary>
    /// Sort state is kept between calls so the parameterless Sort reapplies the last chosen mode
    /// and direction; it starts by date with ascending false.
    /// </summary>
    private static SortMode _sortMode = SortMode.Date;
    private static bool _sortAscending = false;

    /// <summary>
    /// Name and Version compare strings ordinally, so "b" sorts after "B" and "10" before "9"; Date
    /// and Size use their natural order; any other mode returns 0, so every pair counts as equal.
    /// </summary>
    private static Comparison<LayoutSave> MakeComparison(SortMode mode) => mode switch
    {
        SortMode.Name => (LayoutSave a, LayoutSave b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal),
        SortMode.Date => (LayoutSave a, LayoutSave b) => DateTime.Compare(a.LastUpdate, b.LastUpdate),
        SortMode.Size => (LayoutSave a, LayoutSave b) => a.Size.CompareTo(b.Size),
        SortMode.Version => (LayoutSave a, LayoutSave b) => string.Compare(a.Version.VersionString, b.Version.VersionString, StringComparison.Ordinal),
        _ => (LayoutSave a, LayoutSave b) => 0,
    };

    /// <summary>
    /// Must agree with the initial _sortMode; Sort(mode, ascending) rebuilds it whenever the mode
    /// changes.
    /// </summary>
    private static Comparison<LayoutSave> _sortFunc = MakeComparison(SortMode.Date);

    private static LookupCollection<LayoutSave> Saves { get; } = new("layouts", true);

    public static string SaveFolderPath => Path.Combine(Constants.DocumentsFolderPath, LAYOUTS_FOLDER);
    public const int HudSlotCount = 10;

    public static void Sort() => Saves.Sort(_sortFunc, _sortAscending);

    /// <summary>
    /// All three sort fields are stored before sorting, so later Refresh and Register calls keep
    /// this order.
    /// </summary>
    public static void Sort(SortMode mode, bool ascending)
    {
        _sortMode = mode;
        _sortAscending = ascending;
        _sortFunc = MakeComparison(mode);
        Sort();
    }

    public static LayoutSave? Selected { get; private set; }
    public static void SetSelected(LayoutSave save) => Selected = save;

    /// <summary>
    /// An unknown name leaves Selected unchanged.
    /// </summary>
    public static void SetSelected(string name)
    {
        if (Saves.TryGet(name, out var save))
            Selected = save;
    }

    private static void CheckDirectories()
    {
        if (!Directory.Exists(Constants.DocumentsFolderPath))
            Directory.CreateDirectory(Constants.DocumentsFolderPath);

        if (!Directory.Exists(SaveFolderPath))
            Directory.CreateDirectory(SaveFolderPath);
    }

    public static void OnApplicationStart()
    {
        CheckDirectories();
        Refresh();
    }

    // Rescan HUDLayouts folder from disk and rebuild the layout list. Also rebuilds numbered hudkey slots
    public static void Refresh()
    {
        // Clearing first drops layouts whose folders are gone; Selected is not reset here and can
        // still point at a dropped layout.
        Saves.Clear();

        var folders = Directory.GetDirectories(SaveFolderPath);
        foreach (var folder in folders)
            LayoutSave.FromDirectory(folder);

        // Sorting must come before RebuildHudSlots, because the slot rebuild keeps the first
        // claimant in list order and strips the key from later ones.
        Sort();
        RebuildHudSlots();
    }

    public static string HudSlotName(InputAction action) => action.ToString();

    /// <summary>
    /// The action of slot <paramref name="slot"/>, counted from HUDSelectLayout1.
    /// </summary>
    public static InputAction HudSlotAction(int slot) => InputAction.HUDSelectLayout1 + slot;

    // Each layout's HUD key decides which slot it owns. A layout claiming a taken slot falls back to no key
    private static readonly LayoutSave?[] _hudSlots = new LayoutSave?[HudSlotCount];

    /// <summary>
    /// Empties every slot, then walks layouts in list order. The key value minus HUDSelectLayout1
    /// gives the slot, so HUDSelectLayout1+2 maps to slot 2, and keys outside 0..9 are skipped. A
    /// later layout claiming a filled slot is logged and has its key set to None.
    /// </summary>
    private static void RebuildHudSlots()
    {
        for (var i = 0; i < _hudSlots.Length; i++)
            _hudSlots[i] = null;

        foreach (var save in Saves.AsSpan())
        {
            int slot = (int)save.HudKey() - (int)InputAction.HUDSelectLayout1;
            if (slot < 0 || slot >= _hudSlots.Length)
                continue;

            if (_hudSlots[slot] is null)
                _hudSlots[slot] = save;
            else
            {
                DefaultCategory.Log.Warning($"layout '{save.Id}' and '{_hudSlots[slot]!.Id}' both claim HUD hotkey {save.HudKey()}; clearing '{save.Id}'.");
                save.SetHudKey(InputAction.None);
            }
        }
    }

    /// <summary>
    /// Returns the action for the lowest empty slot. For example, it returns HUDSelectLayout1+3
    /// when slots 0 to 2 are taken, and None once all ten are filled.
    /// </summary>
    public static InputAction NextFreeHudSlot()
    {
        for (var i = 0; i < _hudSlots.Length; i++)
            if (_hudSlots[i] is null)
                return InputAction.HUDSelectLayout1 + i;

        return InputAction.None;
    }

    // Assigns the next free slot's key to the named layout; no-op if the layout is gone
    public static void AssignNextFreeHudKey(string name)
    {
        if (Saves.TryGet(name, out var save) && save is not null)
            AssignHudKey(save, NextFreeHudSlot());
    }

    /// <summary>
    /// Frees the layout's old slot only if the table still records it as the owner. An action
    /// outside the ten slots clears the layout's key. Otherwise the layout takes the slot and any
    /// other holder loses its key. Reassigning a layout to its own slot keeps it there, since the
    /// old slot was freed first.
    /// </summary>
    public static void AssignHudKey(LayoutSave layout, InputAction action)
    {
        var newSlot = (int)action - (int)InputAction.HUDSelectLayout1;
        var oldSlot = (int)layout.HudKey() - (int)InputAction.HUDSelectLayout1;

        if (oldSlot >= 0 && oldSlot < _hudSlots.Length && _hudSlots[oldSlot] == layout)
            _hudSlots[oldSlot] = null;

        if (newSlot < 0 || newSlot >= _hudSlots.Length)
        {
            layout.SetHudKey(InputAction.None);
            return;
        }

        // Evict the previous owner so two layouts never share a slot
        var previous = _hudSlots[newSlot];
        if (previous is not null && previous != layout)
            previous.SetHudKey(InputAction.None);

        layout.SetHudKey(action);
        _hudSlots[newSlot] = layout;
    }

    /// <summary>
    /// Actions outside the slot range, and empty slots, do nothing.
    /// </summary>
    public static void SelectSlot(InputAction action)
    {
        int slot = (int)action - (int)InputAction.HUDSelectLayout1;
        if (slot < 0 || slot >= _hudSlots.Length)
            return;

        _hudSlots[slot]?.Apply();
    }

    // Add a layout to the collection and re-sort
    public static void Register(LayoutSave save)
    {
        Saves.Register(save);
        Sort();
    }

    // Apply the first layout flagged default, if one exists
    public static void ApplyStartupDefault()
    {
        // Only the first flagged layout in list order is applied. With none flagged nothing
        // happens, unlike SelectDefault, which falls back to the built-in layout.
        foreach (var save in Saves.AsSpan())
            if (save.IsDefault)
            {
                save.Apply();
                break;
            }
    }

    // Built-in layout: snap every gauge back to its stock spot and clear the selection
    public static void ApplyBuiltInDefault()
    {
        GaugeCanvas.RestoreDefaultsAll();
        Selected = null;
    }

    public static void SelectDefault()
    {
        foreach (var save in Saves.AsSpan())
            if (save.IsDefault)
            {
                save.Apply();
                return;
            }

        ApplyBuiltInDefault();
    }

    public static void SelectNext() => CycleSelection(1);

    public static void SelectPrevious() => CycleSelection(-1);

    // Cycle target, walking the layouts in list order. The built-in default leads the cycle only while no layout is flagged default
    private static void CycleSelection(int direction)
    {
        // Positions form a ring of count entries. With no flagged default, index 0 is the built-in
        // layout and layout i sits at i+1. Example with three layouts, none flagged and nothing
        // selected: current is 0, so SelectNext reaches 1 (the first layout) and SelectPrevious
        // wraps to 3 (the last layout).
        var saves = Saves.AsSpan();
        // With no layouts, the built-in layout is the only target.
        if (saves.Length == 0)
        {
            ApplyBuiltInDefault();
            return;
        }

        bool includeBuiltIn = !AnyDefaultExists();
        int count = saves.Length + (includeBuiltIn ? 1 : 0);

        int current = 0;
        bool found = false;
        for (var i = 0; i < saves.Length; i++)
        {
            if (saves[i] == Selected)
            {
                current = includeBuiltIn ? i + 1 : i;
                found = true;
                break;
            }
        }

        // When a default is flagged and the selection isn't in the list, forward starts from -1
        // and lands on index 0, while backward starts from 0 and wraps to the last layout.
        if (!found)
            current = includeBuiltIn ? 0 : direction > 0 ? -1 : 0;

        int next = current + direction;
        if (next < 0)
            next = count - 1;
        else if (next >= count)
            next = 0;

        if (includeBuiltIn && next == 0)
            ApplyBuiltInDefault();
        else
            saves[includeBuiltIn ? next - 1 : next].Apply();
    }

    /// <summary>
    /// Reports a change only while a saved layout is selected; edits on top of the built-in default
    /// are never flagged.
    /// </summary>
    public static bool IsCurrentModified() => Selected != null && GaugeCanvas.AnyDirty();

    private static bool AnyDefaultExists()
    {
        foreach (var save in Saves.AsSpan())
            if (save.IsDefault)
                return true;

        return false;
    }

    // Saves the current layout under the name, after a confirmation popup if a layout of that name already exists
    public static void MakeSave(string name)
    {
        // Null or empty names are ignored.
        if (string.IsNullOrEmpty(name))
            return;

        // TryGet also writes _pendingOverwrite, leaving it set to the existing layout that the
        // popup's confirm action will overwrite. With no match, a new layout is made straight
        // away.
        if (Saves.TryGet(name, out _pendingOverwrite))
            ConfirmActionPopup.Create(OverwritePending, "OVERWRITE LAYOUT", $"Are you sure you want to overwrite layout '{name}'?");
        else
            LayoutSave.Make(name);
    }

    // Set to the existing layout while its overwrite confirm popup is up, so the confirm overwrites the one by that name
    private static LayoutSave? _pendingOverwrite;

    private static void OverwritePending()
    {
        // The confirm does nothing if there is no pending layout.
        if (_pendingOverwrite == null) 
            return;
        _pendingOverwrite.Overwrite();
    }

    // Flags the target as the only default layout
    public static void SetDefault(LayoutSave target)
    {
        // Clearing every other flag first keeps at most one layout flagged.
        foreach (var save in Saves.AsSpan())
            if (save.IsDefault && save != target)
                save.SetDefaultFlag(false);

        target.SetDefaultFlag(true);
        Sort();
    }

    public static void ClearDefault(LayoutSave target)
    {
        target.SetDefaultFlag(false);
        Sort();
    }

    // Flags the selected layout as the only default; with nothing selected, no layout stays flagged
    public static void SetCurrentAsDefault()
    {
        // Clears every flag first, so with nothing selected no layout stays default and the
        // built-in layout becomes the implied default again.
        foreach (var save in Saves.AsSpan())
            if (save.IsDefault)
                save.SetDefaultFlag(false);

        if (Selected != null)
            Selected.SetDefaultFlag(true);

        Sort();
    }

    public static void DrawMenu()
    {
        // One 128-char stack buffer is reused by each row, and every row starts a fresh builder
        // over it. Each saved row shows its id, then '*' when it is selected and modified, then "
        // (default)" if flagged, then its hotkey in brackets, e.g. "name* (default) [key]".
        Span<char> nameBuffer = stackalloc char[128];

        // The built-in default clears the selection, so it reads as selected only when nothing else is
        bool hasDefault = AnyDefaultExists();
        Core.SpanBuilder builtIn = new(nameBuffer);
        builtIn.Append("Default".AsSpan());
        // The built-in row carries the " (default)" suffix only while no saved layout is flagged.
        if (!hasDefault) builtIn.Append(" (default)".AsSpan());
        if (ImGuiHelper.DrawMenuItem(builtIn, Selected == null))
            ApplyBuiltInDefault();

        // Computed once, outside the row loop.
        bool modified = IsCurrentModified();
        foreach (var save in Saves.AsSpan())
        {
            Core.SpanBuilder sb = new(nameBuffer);
            sb.Append(save.Id.AsSpan());
            // The modified marker lands on the selected row only
            if (save == Selected && modified) sb.Append('*');
            if (save.IsDefault)
                sb.Append(" (default)".AsSpan());

            var hud = save.HudKey();
            if (hud != InputAction.None)
            {
                sb.Append(" [".AsSpan());
                sb.Append(Input.GetAssignmentString(hud).AsSpan());
                sb.Append(']');
            }
            if (ImGuiHelper.DrawMenuItem(sb, Selected == save))
                save.Apply();
        }

        ImGui.Separator();

        // The input popup is prefilled with the selected layout's id, so confirming it unchanged
        // goes through the overwrite prompt in MakeSave.
        if (ImGui.MenuItem("Save Current Layout"u8))
            StringInputPopup.Create(MakeSave, Selected?.Id ?? string.Empty, "SAVE LAYOUT");

        if (ImGui.MenuItem("Set Current as Default"u8))
            SetCurrentAsDefault();

        if (ImGui.MenuItem("Manage Layouts"u8))
            Toggle();
    }

    public static bool IsOpen => _instance?.IsShown ?? false;

    private static LayoutSavesWindow? _instance;

    public static void Toggle()
    {
        // The window is created lazily on the first toggle. Its constructor reads IsOpen while
        // _instance is still null, so it starts hidden and the following Toggle shows it.
        _instance ??= new LayoutSavesWindow(new float2(1200, 600), true);
        _instance.Toggle();
    }

    // Window listing the saved layouts; double-click applies one
    private class LayoutSavesWindow : ImGuiWindow, IStaticWindow
    {
        internal LayoutSavesWindow(float2 initialSize, bool lockAspectRatio = false) : base(initialSize, lockAspectRatio, true)
        {
            SetWindowTitle("LAYOUTS");
            _show = LayoutSaves.IsOpen;
            UseConsoleChrome = true;
            ConsoleSignature = "DORDEREN-LAY";
        }

        /// <summary>
        /// The layouts table, one row per layout. Clicking a sortable header re-sorts the list by
        /// that column.
        /// </summary>
        public override void DrawContent(Viewport viewport)
        {
            // When BeginTable returns false no table was opened, so returning without EndTable
            // keeps ImGui's begin/end pairs balanced.
            if (!ImGui.BeginTable("LayoutsTable"u8, 6, ImGuiTableFlags.Sortable | ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersV))
                return;

            ImGui.TableSetupColumn("Name"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Default"u8, ImGuiTableColumnFlags.WidthFixed | ImGuiTableColumnFlags.NoSort);
            ImGui.TableSetupColumn("HUD Key"u8, ImGuiTableColumnFlags.WidthFixed | ImGuiTableColumnFlags.NoSort);
            ImGui.TableSetupColumn("Version"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Size"u8, ImGuiTableColumnFlags.WidthFixed);
            // Updated is the default sort column, matching the Date mode the class starts in.
            ImGui.TableSetupColumn("Updated"u8, ImGuiTableColumnFlags.WidthFixed | ImGuiTableColumnFlags.DefaultSort);
            ImGui.TableHeadersRow();

            // Passes the Sort method group so header clicks re-sort the shared list; the rows
            // below are then drawn in that order.
            SaveTableSort.Apply(3, Sort);

            foreach (var save in Saves.AsSpan())
                save.DrawInTable();

            ImGui.EndTable();
        }

        public override void DrawViewMenu()
        {
            if (ImGui.MenuItem("Refresh"u8))
                Refresh();
            ImGuiHelper.DrawTooltip("Reload all layouts from the layouts folder"u8);
            base.DrawViewMenu();
        }

        public override void DrawMenuBar()
        {
            if (ImGui.MenuItem("New"u8))
                StringInputPopup.Create(MakeSave, Selected?.Id ?? string.Empty, "SAVE LAYOUT");
            ImGuiHelper.DrawTooltip("Save the current gauge layout as a new layout"u8);

            base.DrawMenuBar();
            ImGui.TextDisabled("(?)"u8);
            ImGuiHelper.DrawTooltip("Double click a layout to apply it, right click for its context menu. Clicking a header sorts by that column."u8);
        }

        /// <summary>
        /// Shows the layout count in singular or plural, e.g. "1 LAYOUT" or "0 LAYOUTS".
        /// </summary>
        protected override void DrawConsoleFooter()
        {
            int count = Saves.Count;
            Span<char> buffer = stackalloc char[128];
            Core.SpanBuilder sb = new(buffer);
            sb.Append(count);
            sb.Append(count == 1 ? " LAYOUT".AsSpan() : " LAYOUTS".AsSpan());
            ConsoleStyle.FooterStatus(sb, false);
        }
    }
}
