using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Editor-only window that lets the player assign crew manifest kittens to each seat in the
/// vehicle being edited. Kitten rows are picked by their name hash; an empty string is sent as
/// KeyHash.Zero, which clears the seat.
/// </summary>
public static class CrewAssignmentWindow
{
    public static bool IsOpen => _instance?.IsShown ?? false;

    /// <summary>
    /// Toggles the assignment window for the editor's currently-open vehicle.
    /// </summary>
    public static void Toggle()
    {
        // The first call only constructs the window. Later calls flip its visibility.
        if (_instance == null)
        {
            _instance = new Window(_size);
            return;
        }

        _instance.Toggle();

        // Hiding must also drop the part highlight, because the per-frame clear happens only in
        // DrawContent.
        if (!_instance.IsShown)
            _instance.ClearHover();
    }

    /// <summary>
    /// Closes the window if it has been opened.
    /// </summary>
    public static void Close()
    {
        _instance?.SetShown(false);
        _instance?.ClearHover();
    }

    /// <summary>
    /// Draws the per-seat kitten picker. The combo lists every roster kitten not already
    /// assigned to a different seat (KIA hidden), empties the seat when picking "(None)", and
    /// goes through <see cref="Vehicle.SetSeatCrew"/>.
    /// </summary>
    public static bool DrawSeatCombo(string label, Part part, IVASeat seat, string vehicleId, bool hasLaunched,
        List<KittenComboOption> scratchOptions)
    {
        Universe.KittenRoster.EnsureAvailableKitten();

        scratchOptions.Clear();
        scratchOptions.Add(KittenComboOption.None);
        foreach (var kitten in Universe.KittenRoster.Kittens)
        {
            if (!IsKittenAvailable(kitten, part.FullPart.Tree, seat, vehicleId))
                continue;
            scratchOptions.Add(new KittenComboOption(kitten.Name));
        }

        // The combo shows "(None)" when the seat is empty or its hash is not in the roster.
        var currentName = seat.AssignedKittenHash == KeyHash.Zero
            ? string.Empty
            : Universe.KittenRoster.Find(seat.AssignedKittenHash)?.Name ?? string.Empty;

        var current = new KittenComboOption(currentName);
        // SetSeatCrew runs only on a frame where the player actually picked an entry.
        if (!ImGuiHelper.DrawCombo(label, ref current, scratchOptions, false))
            return false;

        // "(None)" has an empty name, which becomes KeyHash.Zero and empties the seat.
        var newHash = current.Name.Length == 0
            ? KeyHash.Zero
            : KeyHash.Make(current.Name);

        Vehicle.SetSeatCrew(seat, newHash, vehicleId, hasLaunched);
        return true;
    }

    /// <summary>
    /// Bulk-assigns kittens to the provided seats.
    /// </summary>
    public static void FillSeats(List<IVASeat> targetSeats, PartTree tree, string vehicleId, bool hasLaunched)
    {
        foreach (var seat in targetSeats)
        {
            // Only empty seats are filled. Occupied seats keep their kitten.
            if (seat.AssignedKittenHash != KeyHash.Zero) continue;

            // Availability is checked again for each seat, so a kitten given to an earlier seat is
            // skipped once that seat holds its hash.
            Universe.KittenRoster.EnsureAvailableKitten();

            KittenRosterEntryData? foundKitten = null;
            foreach (var kitten in Universe.KittenRoster.Kittens)
            {
                if (!IsKittenAvailable(kitten, tree, seat, vehicleId))
                    continue;
                
                foundKitten = kitten;
                break;
            }

            // With no free kitten the seat stays empty and the rest are still tried.
            if (foundKitten == null)
                continue;

            Vehicle.SetSeatCrew(seat, foundKitten.NameHash, vehicleId, hasLaunched);
        }
    }

    /// <summary>
    /// Clears seats whose kitten is missing from the roster, KIA, on another vehicle, or also
    /// seated elsewhere in this tree. If seats A then B hold the same kitten, A is cleared, and B
    /// then passes because A is empty.
    /// </summary>
    public static void ValidateSeatAssignments(PartTree tree, string vehicleId, bool hasLaunched)
    {
        var seats = tree.Modules.Get<IVASeat>();
        foreach (var seat in seats)
        {
            if (seat.AssignedKittenHash == KeyHash.Zero)
                continue;
            
            var assignedKitten = Universe.KittenRoster.Find(seat.AssignedKittenHash);
            if (assignedKitten == null || !IsKittenAvailable(assignedKitten, tree, seat, vehicleId))
            {
                seat.AssignedKittenHash = KeyHash.Zero;
                continue;
            }
            
            // Still-valid assignments are sent through SetSeatCrew again. Cleared seats above only
            // have their hash zeroed.
            Vehicle.SetSeatCrew(seat, seat.AssignedKittenHash, vehicleId, hasLaunched);
        }
    }

    /// <summary>
    /// Reports whether a roster kitten can be freshly picked into a particular seat. Excludes:
    /// KIA kittens, kittens currently assigned to a *different* vehicle, and kittens already
    /// assigned to *another seat in the same tree*. Self-exclusion is handled naturally: when
    /// the combo opens, the seat's current assignee remains a member of its own options list
    /// because the only tree-mates it'd be excluded for are the seat itself (which the
    /// predicate skips).
    /// </summary>
    private static bool IsKittenAvailable(KittenRosterEntryData kitten, PartTree tree, IVASeat seat, string vehicleId)
    {
        if (kitten.Kia)
            return false;

        // A kitten already assigned to this same vehicle id stays available.
        if (kitten.AssignedToVehicle && kitten.AssignedVehicleId != vehicleId)
            return false;

        var seats = tree.Modules.Get<IVASeat>();
        foreach (var other in seats)
        {
            // Skipping the seat itself keeps its current assignee in its own options list.
            if (ReferenceEquals(other, seat)) continue;
            if (other.AssignedKittenHash == kitten.NameHash) return false;
        }

        return true;
    }

    private class Window : ImGuiWindow, IStaticWindow
    {
        private Part? _hoveredSeatPart;
        
        private readonly List<KittenComboOption> _kittenOptions = [];
        private readonly List<Part> _groupedParts = [];
        
        private readonly List<IVASeat> _fillScratch = [];

        public Window(Ellatix.Numerics.float2 initialSize, bool lockAspectRatio = false)
            : base(initialSize, lockAspectRatio, true)
        {
            SetWindowTitle("Crew Assignment");
        }

        public void ClearHover()
        {
            if (_hoveredSeatPart == null)
                return;

            _hoveredSeatPart.HighlightedForResources = false;
            _hoveredSeatPart = null;
        }
        
        public override void DrawContent(Viewport viewport)
        {
            ImGuiHelper.SetWindowSizeSafe(ImGuiCond.Once, true);
            
            // clear from earlier frame if mouse has moved and hover is lost
            ClearHover();

            var editor = Program.Editor;
            if (editor == null || editor.EditingSpace.Parts is not { } tree)
            {
                ImGui.TextDisabled("No vehicle selected in the editor."u8);
                return;
            }

            // A vehicle not yet saved uses the editing space's id and counts as not launched.
            var vehicleId = editor.ExistingVehicle?.Id ?? editor.EditingSpace.Id;
            var hasLaunched = editor.ExistingVehicle?.HasLaunched ?? false;

            var seats = tree.Modules.Get<IVASeat>();
            if (seats.Length == 0)
            {
                ImGui.TextDisabled("This vehicle has no seats."u8);
                return;
            }

            if (ConsoleWidgets.PositiveButton("Fill ALL vehicle seats"))
            {
                _fillScratch.Clear();
                foreach (var seat in seats)
                {
                    _fillScratch.Add(seat);
                }
                CrewAssignmentWindow.FillSeats(_fillScratch, tree, vehicleId, hasLaunched);
            }

            var avail = ImGui.GetContentRegionAvail().X;
            _groupedParts.Clear();

            foreach (var seat in seats)
            {
                var parent = seat.Parent.FullPart;
                // Seats are grouped under their part's TreeParent, or under the part itself when
                // it has none.
                var resolvedPart = parent.TreeParent ?? parent;
                
                // Each group is drawn once, at its first seat.
                if (_groupedParts.Contains(resolvedPart))
                    continue;
                
                _groupedParts.Add(resolvedPart);

                // Scopes the ID stack per group so every group's identical "Fill Seats" button
                // stays distinct.
                ImGui.PushID((int) resolvedPart.InstanceId);

                // part name + button for filling all seats for this part
                ImGui.SeparatorText(resolvedPart.DisplayName);
                
                if (ConsoleWidgets.PositiveButton("Fill Seats"))
                {
                    _fillScratch.Clear();
                    foreach (var otherSeat in seats)
                    {
                        var p = otherSeat.Parent.FullPart;
                        if ((p.TreeParent ?? p) == resolvedPart)
                            _fillScratch.Add(otherSeat);
                    }
                    CrewAssignmentWindow.FillSeats(_fillScratch, tree, vehicleId, hasLaunched);
                }

                ImGuiHelper.BeginColumns(2, false);
                foreach (var subseat in seats)
                {
                    var subparent = subseat.Parent.FullPart;
                    
                    if ((subparent.TreeParent ?? subparent) != resolvedPart)
                        continue;

                    var cursorStart = ImGui.GetCursorScreenPos();
                    
                    // seat selector
                    ImGui.PushID($"{subseat.Parent.InstanceId}_{subseat.TemplateId}");

                    CrewAssignmentWindow.DrawSeatCombo(
                        subseat.TemplateId,
                        subseat.Parent,
                        subseat,
                        vehicleId,
                        hasLaunched,
                        _kittenOptions);

                    ImGui.PopID();

                    // The hover rectangle spans the full content width measured before the
                    // columns, from the row's top to the cursor after the combo.
                    var cursorEnd = new float2(cursorStart.X + avail, ImGui.GetCursorScreenPos().Y);
                    if (ImGui.IsMouseHoveringRect(cursorStart, cursorEnd, false))
                    {
                        resolvedPart.HighlightedForResources = true;
                        _hoveredSeatPart = resolvedPart;
                    }
                }
                ImGuiHelper.EndColumns();
                ImGui.PopID();
            }
        }
    }

    private static readonly float2 _size = new float2(600f, 400f);
    private static Window? _instance;
}
