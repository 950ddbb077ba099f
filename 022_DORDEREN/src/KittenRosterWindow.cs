/*
 * Shows the kitten roster in two tabs: living kittens in a sortable table and killed kittens in a
 * memorial table. Toggle creates the single shared window on first use and flips its visibility
 * after that. Every frame DrawContent reads the tab control, then the chosen table rebuilds a
 * filtered, sorted list from Universe.KittenRoster and draws one row per kitten. The row helpers
 * share DrawNumericCell, which right-aligns value text in its cell. Double-clicking an assigned
 * vehicle in the roster tab points the camera at that vehicle.
 */
using System;
using System.Collections.Generic;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class KittenRosterWindow
{
    /// <summary>
    /// Only table column index 1 maps to AssignedVehicle; any other sorted column falls back to
    /// Name.
    /// </summary>
    private enum SortColumn
    {
        Name,
        AssignedVehicle
    }

    /// <summary>
    /// Null until the first Toggle; after that the same window object is reused for the rest of the
    /// run.
    /// </summary>
    private static Window _instance;

    public static bool IsOpen => _instance?.IsShown ?? false;

    public static void Toggle()
    {
        // The first call only constructs the window and does not call Toggle on it; later calls
        // flip the existing window's visibility.
        if (_instance == null)
            _instance = new Window(_size, false);
        else
            _instance.Toggle();
    }

    /// <summary>
    /// Read only when the window is first constructed, so changing it afterwards has no effect on
    /// an existing window.
    /// </summary>
    private static float2 _size = new(900f, 500f);

    private partial class Window : ImGuiWindow, IStaticWindow
    {
        private const int TAB_ROSTER = 0;
        private const int TAB_MEMORIAL = 1;
        private static readonly string[] TabSegments = { "ROSTER", "MEMORIAL" };

        /// <summary>
        /// Cleared and refilled on every roster draw, so it holds only the living kittens from the
        /// latest frame.
        /// </summary>
        private readonly List<KittenRosterEntryData> _sorted = [];

        private readonly List<KittenRosterEntryData> _memorial = [];
        private int _activeTab = TAB_ROSTER;

        public Window(float2 initialSize, bool lockAspectRatio = false)
            : base(initialSize, lockAspectRatio, true)
        {
            SetWindowTitle("Kitten Roster");
            UseConsoleChrome = true;
            ConsoleSignature = "DORDEREN-ROS";
        }

        public override void DrawMenuBar()
        {
            base.DrawMenuBar();
            ImGui.TextDisabled("(?)"u8);
            ImGuiHelper.DrawTooltip(
                "Double-click an assigned vehicle to follow it. Click a column header to sort the roster."u8,
                ImGuiDorderenEx.IsItemHovered);
        }

        public override void DrawContent(Viewport viewport)
        {
            // ImGuiCond.Once applies the size a single time, so the user can still resize the
            // window afterwards.
            ImGuiHelper.SetWindowSizeSafe(ImGuiCond.Once, true);

            var segment = ConsoleWidgets.Segmented("KittenRosterTabs", TabSegments, _activeTab);
            // A negative result leaves the current tab unchanged.
            if (segment >= 0)
                _activeTab = segment;

            ConsoleWidgets.Rule();

            switch (_activeTab)
            {
                // TAB_ROSTER and any unexpected tab value both fall through to the roster table.
                default:
                    DrawRoster();
                    break;

                case TAB_MEMORIAL:
                    DrawMemorial();
                    break;
            }
        }

        private static ImGuiColorScope SelectionColor(bool enabled, byte4 col)
        {
            // The row tint keeps the text colour but uses a third of its alpha; for example, W =
            // 255 gives (byte)84.15, which is 84.
            var tint = new byte4(col.X, col.Y, col.Z, (byte)(col.W * 0.33f));
            return new ImGuiColorScope(enabled, [ImGuiColorCombo.Text(col), ImGuiColorCombo.TableRowBg(tint)]);
        }

        private void DrawRoster()
        {
            var tableFlags = ImGuiTableFlags.Sortable
                             | ImGuiTableFlags.Resizable
                             | ImGuiTableFlags.RowBg
                             | ImGuiTableFlags.BordersOuter
                             | ImGuiTableFlags.BordersV
                             | ImGuiTableFlags.NoBordersInBody
                             | ImGuiTableFlags.ScrollY;

            float2? outerSize = default;
            // When BeginTable returns false, the method returns before EndTable, following the
            // ImGui rule that EndTable is paired only with a successful BeginTable.
            if (!ImGui.BeginTable("kittens"u8, 7, tableFlags, ref outerSize, 0f))
                return;

            // Freezes the header row so it stays visible while the body scrolls.
            ImGui.TableSetupScrollFreeze(0, 1);
            // The column user IDs 0 to 6 match the column indices that the sort spec reports
            // below.
            ImGui.TableSetupColumn("Name"u8,
                ImGuiTableColumnFlags.DefaultSort | ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoHide,
                1.5f, (ImGuiID)0);
            ImGui.TableSetupColumn("Assigned Vehicle"u8,
                ImGuiTableColumnFlags.WidthStretch, 2f, (ImGuiID)1);
            ImGui.TableSetupColumn("Missions"u8,
                ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoSort, 0.7f, (ImGuiID)2);
            ImGui.TableSetupColumn("Current Mission Elapsed"u8,
                ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoSort, 1.3f, (ImGuiID)3);
            ImGui.TableSetupColumn("Total Mission Elapsed"u8,
                ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoSort, 1.3f, (ImGuiID)4);
            ImGui.TableSetupColumn("Distance Travelled"u8,
                ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoSort, 1.3f, (ImGuiID)5);
            ImGui.TableSetupColumn("Fastest Speed"u8,
                ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoSort, 1.1f, (ImGuiID)6);
            ImGui.TableHeadersRow();

            var column = SortColumn.Name;
            var ascending = true;

            // Only the first sort spec is read. Without specs the roster sorts by Name ascending,
            // which matches the DefaultSort flag on the Name column.
            var specs = ImGui.TableGetSortSpecs();
            if (specs.IsNotNull())
            {
                var spec = specs.Specs.Value;
                ascending = spec.SortDirection == ImGuiSortDirection.Ascending;
                // Columns 2 to 6 are marked NoSort, so in practice only index 0 or 1 arrives here.
                column = spec.ColumnIndex switch
                {
                    1 => SortColumn.AssignedVehicle,
                    _ => SortColumn.Name
                };
            }

            _sorted.Clear();
            foreach (var kitten in Universe.KittenRoster.Kittens)
                if (!kitten.Kia)
                    _sorted.Add(kitten);

            // Descending order negates the comparison. Unassigned kittens have an empty
            // AssignedVehicleId, so they sort first in ascending order and last in descending
            // order. List.Sort is not stable, so kittens with equal keys can appear in any order.
            _sorted.Sort((left, right) =>
            {
                var comparison = column switch
                {
                    SortColumn.AssignedVehicle => string.Compare(left.AssignedVehicleId, right.AssignedVehicleId,
                        StringComparison.OrdinalIgnoreCase),
                    _ => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
                };
                return ascending ? comparison : -comparison;
            });

            foreach (var kitten in _sorted)
                Draw(kitten);

            ImGui.EndTable();
        }

        private void DrawMemorial()
        {
            var tableFlags = ImGuiTableFlags.Resizable
                             | ImGuiTableFlags.RowBg
                             | ImGuiTableFlags.BordersOuter
                             | ImGuiTableFlags.BordersV
                             | ImGuiTableFlags.NoBordersInBody
                             | ImGuiTableFlags.ScrollY;

            float2? outerSize = default;
            if (!ImGui.BeginTable("kittens_memorial"u8, 5, tableFlags, ref outerSize, 0f))
                return;

            ImGui.TableSetupScrollFreeze(0, 1);
            ImGui.TableSetupColumn("Name"u8, ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoHide, 1.5f,
                (ImGuiID)0);
            ImGui.TableSetupColumn("Missions"u8, ImGuiTableColumnFlags.WidthStretch, 0.7f, (ImGuiID)1);
            ImGui.TableSetupColumn("Total Mission Elapsed"u8, ImGuiTableColumnFlags.WidthStretch, 1.3f, (ImGuiID)2);
            ImGui.TableSetupColumn("Distance Travelled"u8, ImGuiTableColumnFlags.WidthStretch, 1.3f, (ImGuiID)3);
            ImGui.TableSetupColumn("Fastest Speed"u8, ImGuiTableColumnFlags.WidthStretch, 1.1f, (ImGuiID)4);
            ImGui.TableHeadersRow();

            // The memorial table is not Sortable, so it always orders killed kittens by name and
            // ignores header clicks.
            _memorial.Clear();
            foreach (var kitten in Universe.KittenRoster.Kittens)
                if (kitten.Kia)
                    _memorial.Add(kitten);

            _memorial.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));

            foreach (var kitten in _memorial)
                DrawMemorialRow(kitten);

            ImGui.EndTable();
        }

        private static void DrawNumericCell(ReadOnlySpan<char> text) => DrawNumericCell(text, muted: false);

        private static void DrawNumericCell(ReadOnlySpan<char> text, bool muted)
        {
            // Right-align within the cell.
            ConsoleStyle.PushValueFont();

            // If the text is wider than the space left, the cursor is not moved and the text
            // starts at the left edge. For example, 120 available and 40 wide shifts the cursor
            // right by 80.
            var textWidth = ImGui.CalcTextSize((ImString)text).X;
            var available = ImGui.GetContentRegionAvail().X;

            if (available > textWidth)
                ImGui.SetCursorPosX(ImGui.GetCursorPosX() + available - textWidth);

            if (muted)
                ImGui.TextColored(ConsoleStyle.TextMuted, (ImString)text);
            else
                ImGui.Text((ImString)text);

            ConsoleStyle.PopFont();
        }

        /// <summary>
        /// One roster row, tinted when the kitten is aboard the vehicle the camera follows.
        /// Double-clicking an assigned vehicle follows it; an unassigned kitten shows a dash there
        /// and in its current mission time.
        /// </summary>
        private static void Draw(KittenRosterEntryData kitten)
        {
            ImGui.TableNextRow(0, 0f);
            // A row is tinted when the camera follows a Vehicle whose Id equals this kitten's
            // assignment. Kittens on any other vehicle, or on none, are not tinted.
            var aboardFollowed = Program.GetCamera().Following is Vehicle followed && followed.Id == kitten.AssignedVehicleId;
            using var color = SelectionColor(aboardFollowed, Color.Cyan.AsByte4);

            ImGui.TableNextColumn();
            ImGui.Text((ImString)kitten.Name);

            ImGui.TableNextColumn();
            // Scoping the ID by name keeps the Selectables distinct, because their labels repeat
            // across rows, such as several "-" cells or kittens sharing a vehicle.
            ImGui.PushID(kitten.Name);
            ImGui.Selectable(kitten.AssignedToVehicle ? kitten.AssignedVehicleId : "-", false);
            // Following the vehicle needs four things: an assignment, hover, a left double-click,
            // and a vehicle with that Id in the current system. If the lookup finds nothing, the
            // click does nothing.
            if (kitten.AssignedToVehicle && ImGuiDorderenEx.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)
                && Universe.CurrentSystem?.Get<Vehicle>(kitten.AssignedVehicleId) is { } vehicle)
                Program.GetCamera().SetFollow(vehicle, false);
            ImGui.PopID();

            ImGui.TableNextColumn();
            DrawMissionCount(kitten);

            ImGui.TableNextColumn();
            Span<char> current = stackalloc char[128];
            // Current elapsed time is now minus the mission start, rounded to whole seconds. For
            // example, 3725.4 s minus 100 s gives 3625.4, which rounds to 3625 before formatting.
            if (kitten.AssignedToVehicle)
                DrawNumericCell(TimeSpanReference.ToNearest(Math.Round(Universe.GetElapsedSeconds() - ((UniverseTime)kitten.CurrentMissionStartTime).Seconds()), current));
            else
                DrawNumericCell("-", muted: true);

            ImGui.TableNextColumn();
            Span<char> total = stackalloc char[128];
            // TotalMissionTime holds only banked time. BankElapsedTime adds the running mission
            // when the kitten starts another mission, ends one or is killed after launch, so this
            // column does not grow during a mission.
            DrawNumericCell(TimeSpanReference.ToNearest(Math.Round(((UniverseTime)kitten.TotalMissionTime).Seconds()), total));

            ImGui.TableNextColumn();
            Span<char> travel = stackalloc char[128];
            DrawNumericCell(DistanceReference.ToNearest(kitten.TravelledMeters.InMeters(), travel));

            ImGui.TableNextColumn();
            DrawFastestSpeed(kitten);
        }

        private static void DrawMissionCount(KittenRosterEntryData kitten)
        {
            Span<char> buf = stackalloc char[128];
            var sb = new Core.SpanBuilder(buf);

            // The mission count is written into a stack buffer, so no string is allocated for each
            // row.
            sb.Append(kitten.MissionCount);
            DrawNumericCell(sb.Written);
        }

        private static void DrawMemorialRow(KittenRosterEntryData kitten)
        {
            ImGui.TableNextRow(0, 0f);

            ImGui.TableNextColumn();
            ImGui.Text((ImString)kitten.Name);

            ImGui.TableNextColumn();
            // Memorial rows reuse the roster cell helpers but leave out the vehicle and current
            // mission columns, because a killed kitten is no longer assigned.
            DrawMissionCount(kitten);

            ImGui.TableNextColumn();
            Span<char> total = stackalloc char[128];
            DrawNumericCell(TimeSpanReference.ToNearest(Math.Round(((UniverseTime)kitten.TotalMissionTime).Seconds()), total));

            ImGui.TableNextColumn();
            Span<char> travel = stackalloc char[128];
            DrawNumericCell(DistanceReference.ToNearest(kitten.TravelledMeters.InMeters(), travel));

            ImGui.TableNextColumn();
            DrawFastestSpeed(kitten);
        }

        private static void DrawFastestSpeed(KittenRosterEntryData kitten)
        {
            Span<char> distance = stackalloc char[128];
            // The fastest speed is stored as a distance value, so it is formatted with the
            // distance formatter and then "/s" is appended to read as a speed.
            var text = DistanceReference.ToNearest(kitten.FastestSpeed.InMeters(), distance);

            Span<char> speed = stackalloc char[128];
            var sb = new Core.SpanBuilder(speed);

            sb.Append(text);
            sb.Append("/s".AsSpan());
            DrawNumericCell(sb.Written);
        }
    }
}
