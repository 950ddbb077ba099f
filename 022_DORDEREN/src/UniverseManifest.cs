/*
 * Provides a single toggleable table window listing the objects of the current celestial system,
 * with menus to filter by object type and to show or hide columns. The window keeps two flag sets,
 * _shownTypes and _shownColumns, which DrawMenuBar edits and DrawContent reads. DrawContent counts
 * the visible columns, sets up the headers in enum order, then calls Draw, which walks either a
 * flat list of every object when a type filter is active or a tree from the world sun otherwise.
 * DrawGroup recounts the columns the same way so group rows fill exactly as many cells as the
 * header.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class UniverseManifest
{
    /// <summary>
    /// Null until the first Toggle call; there is at most one manifest window.
    /// </summary>
    private static Window? _instance;
    public static bool IsOpen => _instance?.IsShown ?? false;

    /// <summary>
    /// Used only when the window is first constructed.
    /// </summary>
    private static float2 _size = new(1200, 600);

    public static void Toggle()
    {
        if (_instance == null)
        {
            // The first call only constructs the window and returns without calling Toggle on it.
            _instance = new(_size);
            return;
        }

        _instance.Toggle();
    }

    private partial class Window : ImGuiWindow, IStaticWindow
    {
        /// <summary>
        /// Every value, None included, is in Values; every loop below skips None and All itself.
        /// </summary>
        private static readonly StringEnumCollection<Type> TypeCollection = new();
        /// <summary>
        /// All column loops iterate its Values, so header setup, cell counting and the menu see the
        /// same sequence.
        /// </summary>
        private static readonly StringEnumCollection<Column> ColumnCollection = new();

        /// <summary>
        /// Each member except None and All is a single bit, so any selection of types can be
        /// combined in one value.
        /// </summary>
        [Flags]
        private enum Type
        {
            None = 0,
            Vehicles = 1,
            KittenEva = 2,
            MinorBodies = 4,
            Planets = 8,
            Asteroids = 16,
            Comets = 32,
            PeriodicComets = 64,
            InterstellarComets = 128,
            StellarBody = 256,
            /// <summary>
            /// All is -1, which sets every bit, so All &amp; x == x for any flag.
            /// </summary>
            All = -1,
        }

        [Flags]
        private enum Column
        {
            None = 0,
            Type = 1,
            SOI = 2,
            Apoapsis = 4,
            Periapsis = 8,
            Velocity = 16,
            Distance = 32,
            All = -1,
        }

        /// <summary>
        /// The window starts unfiltered with every column shown.
        /// </summary>
        private Type _shownTypes = Type.All;
        private Column _shownColumns = Column.All;

        private const float CHECK_MARK_SIZE_FRACTION = 0.5f;

        /// <summary>
        /// Alt-toggling away the last selected type leaves None, which still counts as filtered.
        /// </summary>
        public bool IsFiltered => _shownTypes != Type.All;

        public Window(float2 initialSize, bool lockAspectRatio = false) : base(initialSize, lockAspectRatio, true)
        {
            this.SetWindowTitle("Universe Manifest");
            this.UseConsoleChrome = true;
            this.ConsoleSignature = "DORDEREN-MAN";
        }

        public override void DrawMenuBar()
        {
            // The pushed style wraps the base menu bar and both menus and is popped at the end of
            // the method.
            ConsoleStyle.PushWidgetStyle();
            base.DrawMenuBar();

            if (ImGui.BeginMenu("Filter"u8, true))
            {
                ImGui.TextColored(Color.Gray.AsFloat4, "Hold alt to multiselect"u8);
                ImGui.Separator();

                if (ImGuiHelper.DrawMenuItem("Unfiltered"u8, this._shownTypes == Type.All, false))
                    this._shownTypes = Type.All;
                ImGui.Separator();

                foreach (var type in TypeCollection.Values)
                {
                    // filter these
                    if (type is Type.None or Type.All)
                        continue;

                    var typeString = TypeCollection.GetName(type)!;
                    // Items appear checked only when a narrower filter is active, so under
                    // Unfiltered no single type shows a check even though All contains its bit.
                    if (ImGuiHelper.DrawMenuItem(typeString, this._shownTypes != Type.All && (type & this._shownTypes) == type, false))
                    {
                        var window = Program.GetWindow();
                        // ReSharper disable once ArrangeMethodOrOperatorBody
                        if (window.GetKey(GlfwKey.LeftAlt) is GlfwKeyAction.Repeat or GlfwKeyAction.Press ||
                            window.GetKey(GlfwKey.RightAlt) is GlfwKeyAction.Repeat or GlfwKeyAction.Press)
                        {
                            // Example: from All, Alt-clicking Planets gives Planets (8) rather
                            // than removing it; Alt-clicking Comets then gives 8 ^ 32 = 40, and
                            // Alt-clicking Planets again leaves 32.
                            this._shownTypes = this._shownTypes == Type.All ? type : this._shownTypes ^ type;
                        }
                        else
                        {
                            // Without Alt, a click replaces the selection with that single type.
                            this._shownTypes = type;
                        }
                    }
                }

                ImGui.EndMenu();
            }

            if (ImGui.BeginMenu("Columns"u8, true))
            {
                ImGui.TextColored(Color.Gray.AsFloat4, "Hold alt to multiselect"u8);
                ImGui.Separator();
                if (ImGuiHelper.DrawMenuItem("Show All"u8, this._shownColumns == Column.All, false))
                    this._shownColumns = Column.All;
                if (ImGuiHelper.DrawMenuItem("Show None"u8, this._shownColumns == Column.None, false))
                    this._shownColumns = Column.None;
                ImGui.Separator();

                foreach (var type in ColumnCollection.Values)
                {
                    if (type is Column.None or Column.All)
                        continue;

                    var name = ColumnCollection.GetName(type)!;
                    // Column items flip their bit on every click. Example: from All (-1), clicking
                    // SOI gives -1 ^ 2 = -3, every bit but SOI, so Show All is no longer checked.
                    if (ImGuiHelper.DrawMenuItem(name, (type & this._shownColumns) == type, false))
                        this._shownColumns ^= type;
                }

                ImGui.EndMenu();
            }

            // A help marker whose tooltip appears while it is hovered.
            ImGui.TextDisabled("(?)"u8);
            ImGuiHelper.DrawTooltip("Double-click an item to focus on it or Shift-Click to target it with the currently controlled vessel. "u8 +
                                    "You can also filter objects in this window or toggle columns."u8, ImGuiDorderenEx.IsItemHovered);
            
            ConsoleStyle.PopWidgetStyle();
        }

        public override void DrawContent(Viewport viewport)
        {
            ImGuiHelper.SetWindowSizeSafe(ImGuiCond.Once);
            ImGuiTableFlags flags = ImGuiTableFlags.Resizable |
                                    ImGuiTableFlags.RowBg |
                                    ImGuiTableFlags.BordersOuter |
                                    ImGuiTableFlags.BordersInnerV |
                                    ImGuiTableFlags.NoBordersInBody |
                                    ImGuiTableFlags.ScrollY;

            // Starts at 2 for the Id column and the fixed unnamed column, then adds one per shown
            // column. Example: Type | Velocity gives 4.
            var columns = 2;
            foreach (var type in ColumnCollection.Values)
            {
                if (type is Column.None or Column.All)
                    continue;
                
                if ((type & this._shownColumns) == type)
                    columns++;
            }
            
            ConsoleStyle.PushWidgetStyle();
            
            // When BeginTable fails, EndTable is skipped, but the widget style is still popped
            // below.
            if (ImGui.BeginTable("objects"u8, columns, flags))
            {
                // Freezes the header row so it stays visible while the body scrolls.
                ImGui.TableSetupScrollFreeze(0, 1);
                ImGui.TableSetupColumn("Id"u8, ImGuiTableColumnFlags.WidthStretch | ImGuiTableColumnFlags.NoHide, 2.0f);
                // A fixed, non-resizable, non-reorderable column as wide as one frame height.
                ImGui.TableSetupColumn(""u8, ImGuiTableColumnFlags.WidthFixed | ImGuiTableColumnFlags.NoResize | ImGuiTableColumnFlags.NoReorder,
                    ImGui.GetFrameHeight());

                foreach (var type in ColumnCollection.Values)
                {
                    if (type is Column.None or Column.All)
                        continue;

                    if ((type & this._shownColumns) != type)
                        continue;

                    var name = ColumnCollection.GetName(type)!;

                    // Stretch weights are relative: Id has 2, Velocity and Distance have 0.6, and
                    // the others have 1.
                    var width = type switch
                    {
                        Column.Velocity or Column.Distance => 0.6f,
                        _ => 1f,
                    };
                    ImGui.TableSetupColumn(name, ImGuiTableColumnFlags.WidthStretch, width);
                }
                // Header order follows the loop above, so row cells must be emitted in the same
                // order.
                ImGui.TableHeadersRow();

                this.Draw(Universe.CurrentSystem);

                ImGui.EndTable();
            }
            
            ConsoleStyle.PopWidgetStyle();
        }

        /// <summary>
        /// Extremely lazy function for drawing the fancy monospaced/red text
        /// that you see in the manifest UI.
        /// </summary>
        private static void DrawNumericCell(ReadOnlySpan<char> text)
        {
            ConsoleStyle.PushValueFont();

            // Right-aligns the text. Example: 100 px available and 40 px of text moves the cursor
            // 60 px right; text wider than the space starts at the left edge.
            var size = ImGui.CalcTextSize(text).X;
            var avail = ImGui.GetContentRegionAvail().X;
            if (avail > size)
            {
                ImGui.SetCursorPosX(ImGui.GetCursorPosX() + avail - size);
            }

            ImGui.Text(text);

            ConsoleStyle.PopFont();
        }

        private void Draw(CelestialSystem? currentSystem)
        {
            if (currentSystem == null)
                return;

            // When filtered, every object of the current system is drawn as a flat list; otherwise
            // drawing starts from the world sun.
            if (IsFiltered)
            {
                foreach (var astronomical in Universe.CurrentSystem.All.AsSpan())
                {
                    this.Draw(astronomical);
                }
            }
            else
            {
                this.Draw(currentSystem.GetWorldSun());
            }
        }

        /// <summary>
        /// Requires every bit of the flag; a flag of None (0) always matches.
        /// </summary>
        private bool HasFlag(Type flag) => (this._shownTypes & flag) == flag;

        private bool HasFlag(Column flag) => (this._shownColumns & flag) == flag;

        /// <summary>
        /// Draws one gray tree-node row labelled as a group, pads the remaining cells, then, if the
        /// node is open, draws the children picked by indices.
        /// </summary>
        private void DrawGroup(ImString label, List<IOrbiter> children, scoped Span<int> indices)
        {
            const ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.SpanFullWidth |
                                             ImGuiTreeNodeFlags.DrawLinesFull;
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            ImGui.PushStyleColor(ImGuiCol.Text, Color.Gray);

            var open = ImGui.TreeNodeEx(label, flags);
            ImGui.PopStyleColor();

            // This count must match DrawContent's, or group rows would fill a different number of
            // cells than the header.
            var columns = 2;
            foreach (var type in ColumnCollection.Values)
            {
                if (type is Column.None or Column.All)
                    continue;

                if ((type & this._shownColumns) != type)
                    continue;
                columns++;
            }

            // Starts at 1 because the tree node already occupies the first cell.
            for (int i = 1; i < columns; i++)
            {
                ImGui.TableNextColumn();
            }

            if (open)
            {
                for (var i = 0; i < indices.Length; i++)
                {
                    // An orbiter that is not an Astronomical becomes null and is passed to Draw as
                    // null.
                    var obj = children[indices[i]] as Astronomical;
                    this.Draw(obj);
                }

                // TreePop is called only when TreeNodeEx reported the node open, as ImGui
                // requires.
                ImGui.TreePop();
            }
        }

        internal static ImGuiColorScope RowColorScope(bool enabled, byte4 col)
        {
            // Alpha is cut to about a third. Example: W = 255 gives (byte)84.15 = 84. Text keeps
            // the full colour; only the row background uses the faded one.
            var faded = new byte4(col.X, col.Y, col.Z, (byte)(col.W * 0.33f));
            return new ImGuiColorScope(enabled, [ImGuiColorCombo.Text(col), ImGuiColorCombo.TableRowBg(faded)]);
        }
    }
}
