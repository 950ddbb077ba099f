/*
 * Draws the editor's gizmo and symmetry tool strips, and below them a parts window that lists
 * library parts as thumbnail buttons, filtered by category and, for some categories, by rounded
 * diameter. A static per-tag diameter cache is built from ModLibrary.AllParts and feeds the
 * diameter combo. It is rebuilt when the grid is toggled on, when ResetDiameterCache is called,
 * and lazily on draw while it is empty. Each OnDrawUi frame draws the strips, applies any pending
 * capsule selection, draws both combos and the grid, and then hands the hovered template, or null,
 * to the editor. Hover cards are written into one stack buffer per frame and split into a name
 * line plus "Key: Value" readouts. The rest of the file holds shared editor helpers: label tables,
 * key-to-rotation mapping and dot colours.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Thumbnails;
using RenderCore.Input;

namespace DORDEREN
{
	public partial class VehicleEditor : IDisposable
	{
		/// <summary>
		/// IsShown depends only on an editor existing, while IsGridShown follows the toggle, so the
		/// strips keep drawing while the part grid is hidden.
		/// </summary>
		private class PartWindow : IStaticWindow, IDisposable
		{
			/// <summary>
			/// Maps each tag in _diameterFilterlist to the sorted, distinct diameters of its
			/// visible parts, rounded to one decimal. Being static, the cache is shared by every
			/// PartWindow. Tags outside the filter list have no entry, so they never show a
			/// diameter combo.
			/// </summary>
			private static readonly Dictionary<EditorTag, List<double>> _diameterCache = new Dictionary<EditorTag, List<double>>();

			private bool _show = true;
			/// <summary>
			/// Starts true, so the first drawn frame opens on the Capsules category.
			/// </summary>
			private bool _selectCapsules = true; // Set by 'SelectCapsules()' to force select the capsule category
			private EditorTag _selectedTag = EditorTag.All; // Tracks the currently selected category tag

			public bool IsShown => Program.Editor != null;
			public bool IsGridShown => _show;

			/// <summary>
			/// Null means any diameter. It is reset to null whenever the category changes, so it
			/// cannot hold a value missing from the new category's list.
			/// </summary>
			private double? _selectedDiameter;

			/// <summary>
			/// OnDrawUi applies the flag again on the next drawn frame and also clears the diameter
			/// filter there.
			/// </summary>
			public void SelectCapsules()
			{
				_selectCapsules = true;
				_selectedTag = EditorTag.Capsules;
			}

			/// <summary>
			/// Rebuilding on show picks up library changes made while the grid was hidden.
			/// </summary>
			public void Toggle()
			{
				_show = !_show;
				if (_show)
					BuildDiameterCache();
			}

			/// <summary>
			/// Example: parts with diameters 2.46 and 2.54 both round to 2.5 and give a single
			/// entry, under every filter tag each part carries.
			/// </summary>
			private static void BuildDiameterCache()
			{
				// Clearing first drops diameters of parts no longer in the library. Every filter
				// tag then gets a list, possibly empty, and an empty list hides the combo.
				_diameterCache.Clear();
				foreach (var tag in _diameterFilterlist)
					_diameterCache[tag] = new List<double>();

				foreach (var part in ModLibrary.AllParts.GetList())
				{
					// Uses the same skips as the grid, so the combo offers no diameter whose parts
					// the grid would not show.
					if (part.IsSubPart || part.IsHidden)
						continue;

					foreach (double d in part.Diameters)
					{
						// NaN entries are skipped here and in HasDiameter, so they never appear in
						// or match the combo.
						if (double.IsNaN(d))
							continue;

						var rounded = Math.Round(d, 1);
						foreach (var tag in _diameterFilterlist)
						{
							if (!part.HasEditorTag(tag))
								continue;

							var list = _diameterCache[tag];
							if (!list.Contains(rounded))
								list.Add(rounded);
						}
					}
				}

				// Ascending order puts the smallest diameter first in the combo.
				foreach (var list in _diameterCache.Values)
					list.Sort();
			}

			/// <summary>
			/// Draws the gizmo and symmetry strips, then, while the grid is shown, the parts window:
			/// a category combo, a diameter combo for the categories filtered by diameter, and a
			/// grid of part buttons. Clicking a part spawns it; hovering one shows its card and
			/// turns it in the dynamic thumbnail. Before the vehicle has a root only parts allowed
			/// as a root can be picked, and categories without one are greyed out.
			/// </summary>
			public void OnDrawUi(Viewport viewport)
			{
				// With no editor, nothing is drawn, the strips included.
				if (Program.Editor is not { } editor)
					return;

				DrawGizmoStripWindow(editor, viewport);
				DrawSymmetryStripWindow(editor, viewport);
				if (!_show)
					return;

				// The request is consumed once, so the user can pick other categories on later
				// frames.
				if (_selectCapsules)
				{
					_selectedTag = EditorTag.Capsules;
					_selectedDiameter = null;
					_selectCapsules = false;
				}

				if (_diameterCache.Count == 0)
					BuildDiameterCache();

				// Before the editing space has parts, the first part placed must be one allowed as
				// a root, which drives both disabled scopes below.
				var needsRoot = editor.EditingSpace.Parts == null;
				var buttonSize = new float2(VehicleEditor.PartThumbnailSizePx);
				var spacing = VehicleEditor.EditorGridSpacingPx;
				// The initial width fits four buttons with five gaps, for example 4·64 + 5·8 = 296
				// px. FirstUseEver keeps later user resizing.
				ImGui.SetNextWindowSize(new float2(buttonSize.X * 4f + spacing * 5f, viewport.Size.Y * 0.6f), ImGuiCond.FirstUseEver);
				// End at the bottom runs whether or not Begin returned true, as ImGui requires.
				if (ImGui.Begin("Parts###EditorParts"u8))
				{
					ImGui.SetNextItemWidth(-1f);
					if (ImGui.BeginCombo("##PartCategory"u8, _selectedTag.Tag))
					{
						foreach (var tag in _editorTags)
						{
							if (_notaCategorylist.Contains(tag))
								continue;
							// While a root is needed, a category is greyed out unless it contains
							// some root-capable part; All always stays enabled.
							using (new ImGuiDisabledScope(needsRoot && tag != EditorTag.All && !CategoryHasRootPart(tag)))
							{
								if (ImGui.Selectable(tag.Tag, tag == _selectedTag))
								{
									_selectedTag = tag;
									_selectedDiameter = null;
								}
							}
						}

						ImGui.EndCombo();
					}

					// The combo appears only for filtered categories that have at least one cached
					// diameter.
					if (_diameterCache.TryGetValue(_selectedTag, out var diameters) && diameters.Count > 0)
					{
						ImGui.SetNextItemWidth(-1f);
						ImString preview = _selectedDiameter is { } selected ? $"{selected:0.0} m" : "Any diameter";
						if (ImGui.BeginCombo("##PartDiameter"u8, preview))
						{
							if (ImGui.Selectable("Any diameter"u8, _selectedDiameter == null))
								_selectedDiameter = null;
							foreach (var diameter in diameters)
							{
								// Exact equality works because both values come from the same
								// rounded cache entries.
								if (ImGui.Selectable($"{diameter:0.0} m", _selectedDiameter == diameter))
									_selectedDiameter = diameter;
							}

							ImGui.EndCombo();
						}
					}

					ImGui.Separator();
					// Example: 300 px available, spacing 8, buttons 64: (300+8)/(64+8) = 4.27,
					// giving 4 per row. The floor of 1 keeps the modulo below from dividing by
					// zero when the window is narrower than a button.
					var perRow = Math.Max(1, (int)((ImGui.GetContentRegionAvail().X + spacing) / (buttonSize.X + spacing)));
					// One buffer per frame is reused for whichever card is drawn.
					Span<char> tooltip = stackalloc char[1024];
					var tooltipBuilder = new Core.SpanBuilder(tooltip);
					// Stays null when no button is hovered, and passing null then clears the
					// editor's hovered template.
					PartTemplate? hovered = null;
					var index = 0;
					foreach (var template in ModLibrary.AllParts.GetList())
					{
						if (template.IsSubPart || template.IsHidden)
							continue;
						if (_selectedTag != EditorTag.All && !template.HasEditorTag(_selectedTag))
							continue;
						if (_selectedDiameter is { } wanted && !HasDiameter(template, wanted))
							continue;

						// The index counts only parts that passed the filters, so a new row starts
						// after every perRow visible buttons.
						if (index++ % perRow != 0)
							ImGui.SameLine(0f, spacing);
						using (new ImGuiDisabledScope(needsRoot && !editor.IsAllowedAsRootPart(template)))
						{
							DrawPartImageButton(template, editor.DynamicThumbnail, buttonSize);
							if (ImGui.IsItemClicked())
								editor.SpawnPart(template, editor.EditingSpace.GetMatrixAsmb2Ego(viewport.GetCamera()), viewport);
						}

						if (ImGuiDorderenEx.IsItemHovered())
						{
							hovered = template;
							DrawPartTooltipCard(editor, template, ref tooltipBuilder);
						}
					}

					editor.SetHoveredPartTemplate(hovered);
				}

				ImGui.End();
			}

			/// <summary>
			/// Diameters match to one decimal, as the diameter cache groups them.
			/// </summary>
			private static bool HasDiameter(PartTemplate template, double diameter)
			{
				foreach (double d in template.Diameters)
				{
					// A part diameter of 2.46 matches a selected 2.5, because both are rounded to
					// one decimal.
					if (!double.IsNaN(d) && Math.Round(d, 1) == diameter)
						return true;
				}

				return false;
			}

			/// <summary>
			/// BuildDiameterCache clears the cache itself as well, so this amounts to a full
			/// rebuild that can be called without a PartWindow instance.
			/// </summary>
			public static void ResetDiameterCache()
			{
				_diameterCache.Clear();
				BuildDiameterCache();
			}

			/// <summary>
			/// The strip holds five tool buttons with four gaps, plus window padding on both sides.
			/// Position and size use ImGuiCond.Always, so it follows the viewport every frame.
			/// </summary>
			private static void DrawGizmoStripWindow(VehicleEditor editor, Viewport viewport)
			{
				const ImGuiWindowFlags flags =
					ImGuiWindowFlags.NoDecoration
					| ImGuiWindowFlags.NoMove
					| ImGuiWindowFlags.NoScrollWithMouse
					| ImGuiWindowFlags.NoNav;

				var framePadding = ImGui.GetStyle().WindowPadding;
				var stripWidth = (VehicleEditor.ToolButtonSize.X * 5f)
				                 + VehicleEditor.EditorGridSpacingPx * 4f
				                 + (framePadding.X * 2f);
				var stripHeight = VehicleEditor.ToolRowHeight + (framePadding.Y * 2f);

				// Place the strip below the view controls row.
				var viewControlsOffset = ImGui.GetFrameHeight() + ImGui.GetStyle().FramePadding.Y;
				var stripPos = viewport.Position
				               + new float2(VehicleEditor.EditorEdgePaddingPx,
				                            VehicleEditor.EditorEdgePaddingPx + viewControlsOffset);
				ImGui.SetNextWindowPos(stripPos, ImGuiCond.Always);
				// The position variable is reused here to carry the window size.
				stripPos = new float2(stripWidth, stripHeight);
				ImGui.SetNextWindowSize(stripPos, ImGuiCond.Always);

				// Three pushes, two colours and one style var, are matched by the pops after End.
				// Changing one side without the other unbalances the ImGui stacks.
				ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, framePadding);
				ImGui.PushStyleColor(ImGuiCol.WindowBg, in ConsoleStyle.Transparent);
				ImGui.PushStyleColor(ImGuiCol.Border, in ConsoleStyle.Transparent);

				ImGui.Begin("##GizmoToolbar"u8, flags);
				VehicleEditor.DrawConsoleStrip(ImGui.GetWindowPos(), ImGui.GetWindowSize());
				editor.DrawGizmoToolbarButtons();
				ImGui.End();

				ImGui.PopStyleColor(2);
				ImGui.PopStyleVar();
			}

			/// <summary>
			/// Four buttons with three gaps. The strip's Y is the viewport's bottom minus its
			/// height and the edge padding, so it sits in the bottom-left corner.
			/// </summary>
			private static void DrawSymmetryStripWindow(VehicleEditor editor, Viewport viewport)
			{
				const ImGuiWindowFlags flags =
					ImGuiWindowFlags.NoDecoration
					| ImGuiWindowFlags.NoMove
					| ImGuiWindowFlags.NoScrollWithMouse
					| ImGuiWindowFlags.NoNav;

				var framePadding = ImGui.GetStyle().WindowPadding;
				var stripWidth = (VehicleEditor.ToolButtonSize.X * 4f)
				                 + VehicleEditor.EditorGridSpacingPx * 3f
				                 + (framePadding.X * 2f);
				var stripHeight = VehicleEditor.ToolRowHeight + (framePadding.Y * 2f);

				// Anchor to the bottom-left corner of the viewport.
				var stripPos = viewport.Position
				               + new float2(VehicleEditor.EditorEdgePaddingPx,
				                            viewport.Size.Y - stripHeight - VehicleEditor.EditorEdgePaddingPx);
				ImGui.SetNextWindowPos(stripPos, ImGuiCond.Always);
				stripPos = new float2(stripWidth, stripHeight);
				ImGui.SetNextWindowSize(stripPos, ImGuiCond.Always);

				ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, framePadding);
				ImGui.PushStyleColor(ImGuiCol.WindowBg, in ConsoleStyle.Transparent);
				ImGui.PushStyleColor(ImGuiCol.Border, in ConsoleStyle.Transparent);

				ImGui.Begin("##SymmetryToolbar"u8, flags);
				VehicleEditor.DrawConsoleStrip(ImGui.GetWindowPos(), ImGui.GetWindowSize());
				editor.DrawSymmetryToolbarButtons();
				ImGui.End();

				ImGui.PopStyleColor(2);
				ImGui.PopStyleVar();
			}

			/// <summary>
			/// Hover card. First line is the part name; the remaining lines
			/// are parsed as <c>Key: Value</c> readouts and rendered in console style.
			/// </summary>
			private static void DrawPartTooltipCard(VehicleEditor editor, PartTemplate partTemplate, ref Core.SpanBuilder sb)
			{
				// The builder is shared across cards, so it is cleared to drop the text of a
				// previously hovered part.
				sb.Clear();
				editor.Archetypes.AppendTooltip(partTemplate, ref sb);
				var written = sb.Written;

				// With no newline, the whole text becomes the name and the body is empty.
				int nl = written.IndexOf('\n');
				var name = nl >= 0 ? written.Slice(0, nl) : written;
				var body = nl >= 0 ? written.Slice(nl + 1) : System.ReadOnlySpan<char>.Empty;

				// The body width is measured first so the card fits its widest readout. If Begin
				// returns false, nothing is drawn and EndTooltipCard is not called.
				if (!ConsoleWidgets.BeginTooltipCard(name, MeasurePartTooltipBodyWidth(body)))
					return;

				while (!body.IsEmpty)
				{
					int eol = body.IndexOf('\n');
					var line = eol >= 0 ? body.Slice(0, eol) : body;
					body = eol >= 0 ? body.Slice(eol + 1) : System.ReadOnlySpan<char>.Empty;

					// Blank lines, such as the one after a trailing newline, draw nothing.
					if (line.IsEmpty)
						continue;

					// Lines without a colon are drawn as plain text.
					if (!TrySplitPartTooltipReadout(line, out var key, out var value))
						ImGui.Text(line);
					else
						ConsoleWidgets.Readout(key, value);
				}

				ConsoleWidgets.EndTooltipCard();
			}

			/// <summary>
			/// Only lines that split into readouts count toward the width, so plain-text lines are
			/// ignored. An empty body returns 0.
			/// </summary>
			private static float MeasurePartTooltipBodyWidth(System.ReadOnlySpan<char> body)
			{
				var maxWidth = 0f;
				var remaining = body;
				while (!remaining.IsEmpty)
				{
					int eol = remaining.IndexOf('\n');
					var line = eol >= 0 ? remaining.Slice(0, eol) : remaining;
					remaining = eol >= 0 ? remaining.Slice(eol + 1) : System.ReadOnlySpan<char>.Empty;
					if (!TrySplitPartTooltipReadout(line, out var key, out var value))
						continue;
					var w = ConsoleWidgets.ReadoutWidth(key, value);
					if (w > maxWidth)
						maxWidth = w;
				}
				return maxWidth;
			}

			/// <summary>
			/// Splits at the first colon and drops one following space. Example: "Mass: 1.5 t"
			/// gives key "Mass" and value "1.5 t", and "Ratio: 1:2" keeps "1:2" as the value. A
			/// trailing colon gives an empty value.
			/// </summary>
			private static bool TrySplitPartTooltipReadout(System.ReadOnlySpan<char> line, out System.ReadOnlySpan<char> key, out System.ReadOnlySpan<char> value)
			{
				int colon = line.IndexOf(':');
				if (colon < 0)
				{
					key = default;
					value = default;
					return false;
				}

				key = line.Slice(0, colon);
				int valueStart = colon + 1;
				if (valueStart < line.Length && line[valueStart] == ' ')
					valueStart++;
				value = line.Slice(valueStart);
				return true;
			}

			public void DrawPartImageButton(PartTemplate inPartTemplate, ThumbnailDynamic inDynamicThumbnail, float2 inSize)
			{
				// The part Id after "##" gives each part's button its own ImGui id.
				ImString popupId = $"EditorButton##{inPartTemplate.Id}";
				var thumbnail = inPartTemplate.Thumbnail;
				if (thumbnail == null)
				{
					// No thumbnail yet — fall back to a plain button sized like the
					// thumbnail so the row layout stays consistent.
					ImGui.Button(popupId, inSize);
					return;
				}

				var tt = thumbnail.GetOrCreateImGuiTexture(Program.LinearClampedSampler);
				// Null optional arguments leave ImageButton on its defaults.
				var uv0 = default(float2?);
				var uv1 = default(float2?);
				var bgColor = default(float4?);
				var tintColor = default(float4?);
				ImGui.ImageButton(popupId, tt, in inSize, in uv0, in uv1, in bgColor, in tintColor);

				// The overlay is drawn only when a dynamic thumbnail exists, is ready for this
				// template, and this button is hovered.
				if (inDynamicThumbnail == null)
					return;

				// While the button is hovered, draw the dynamic thumbnail over it.
				if (!inDynamicThumbnail.IsReadyFor(inPartTemplate))
					return;
				if (!ImGuiDorderenEx.IsItemHovered())
					return;

				var drawList = ImGui.GetWindowDrawList();
				var sty = ImGui.GetStyle();
				var pad = sty.FramePadding;
				// The rectangle is inset by the frame padding and first filled with the hovered or
				// active button colour, hiding the static image before the dynamic one is drawn
				// over it.
				var tintMin = ImGui.GetItemRectMin() + pad;
				var tintMax = ImGui.GetItemRectMax() - pad;
				var stateIdx = ImGui.IsItemActive() ? ImGuiCol.ButtonActive : ImGuiCol.ButtonHovered;
				var fill = ImGui.GetColorU32(in sty.Colors[(int)stateIdx]);
				var atlasTex = inDynamicThumbnail.GetOrCreateImGuiTexture(Program.LinearClampedSampler);
				drawList.AddRectFilled(in tintMin, in tintMax, fill);
				var uvMin = default(float2?);
				var uvMax = default(float2?);
				drawList.AddImage(atlasTex, in tintMin, in tintMax, in uvMin, in uvMax);
			}

			/// <summary>
			/// Scans the whole library on each call and returns true at the first visible part in
			/// the category that carries any tag from _rootPartWhitelist. It runs once per category
			/// while the combo is open and a root is needed.
			/// </summary>
			private static bool CategoryHasRootPart(EditorTag category)
			{
				foreach (var template in ModLibrary.AllParts.GetList())
				{
					if (template.IsSubPart || template.IsHidden) continue;
					if (!template.HasEditorTag(category)) continue;
					var tags = CommunityToolkit.HighPerformance.ListExtensions.AsSpan(template.EditorTags);
					var whitelist = CommunityToolkit.HighPerformance.ListExtensions.AsSpan(_rootPartWhitelist);
					if (EditorTag.MatchAny(tags, whitelist)) return true;
				}
				return false;
			}

			public void Dispose()
			{
			}
		}

		private struct FromSurfaceCandidate
		{
			public Part OtherPart;
			public int ConnectorIndex;
			public double ScreenDistSq;
			public double FacingDot;
			public double Depth;
		}

		private struct GrabPreviewCopy
		{
			public Part Root;
			public doubleQuat Rotation;
			public double3 Translation;
		}


		// In the order of the tool indices DrawGizmoToolbarButtons switches on.
		private static readonly string[] _gizmoToolSegments = ["Place", "Translate", "Rotate", "Scale"];

		// Index 0 is the assembly frame, 1 the part's local frame.
		private static readonly string[] _gizmoFrameSegments = ["ASMB", "Local"];

		// One per entry of Symmetries.
		private static readonly string[] _symmetryLabels = ["1x", "2x", "3x", "4x", "6x", "8x"];

		private static readonly string[] _inheritSegmentLabel = ["Inherit"];

		private static readonly string[] _snapSegmentLabel = ["Snap"];

		private static readonly string[] _cameraModeSegments;

		private static readonly string[] _projectionSegments;

		// Nothing gives the ring a colour: plain opaque white.
		private static readonly double4 CONNECTOR_RING = new double4(1.0, 1.0, 1.0, 1.0);

		private static float _cameraToolbarSegmentLabelWidth;
		private static float _cameraToolbarSegmentLabelFontSize;


		private static readonly (double3 Dir, byte4 Color)[] _asmbAxisGizmoAxes;

		// Sets whether the vehicle assembly editor uses automatic resource group control.
		public static bool AutomaticResourceGroupMode;


		/// <summary>
		/// The first matching action wins, in the order checked. Pitch turns about Y, yaw about Z,
		/// and roll about the given axis, with the sign set by direction. Returns null when no
		/// rotation key matched.
		/// </summary>
		internal static doubleQuat? GetPartRotationFromKey(GlfwKeyEvent keyEvent, double angle, double3 rollAxisPartAsmb)
		{
			if (Input.MatchPressed(keyEvent, InputAction.EditorPartPitchDown))
				return doubleQuat.CreateFromAxisAngle(double3.UnitY, -angle);
			else if (Input.MatchPressed(keyEvent, InputAction.EditorPartPitchUp))
				return doubleQuat.CreateFromAxisAngle(double3.UnitY, angle);
			else if (Input.MatchPressed(keyEvent, InputAction.EditorYawPartLeft))
				return doubleQuat.CreateFromAxisAngle(double3.UnitZ, -angle);
			else if (Input.MatchPressed(keyEvent, InputAction.EditorYawPartRight))
				return doubleQuat.CreateFromAxisAngle(double3.UnitZ, angle);
			else if (Input.MatchPressed(keyEvent, InputAction.EditorRollPartLeft))
				return doubleQuat.CreateFromAxisAngle(rollAxisPartAsmb, -angle);
			else if (Input.MatchPressed(keyEvent, InputAction.EditorRollPartRight))
				return doubleQuat.CreateFromAxisAngle(rollAxisPartAsmb, angle);
			return null;
		}

		/// <summary>
		/// Index pairs share a colour: 0 and 1 red, 2 and 3 green, and 4 or more blue. Integer
		/// division truncates, so -1 gives red while -2 gives blue.
		/// </summary>
		internal static float4 GetDotColor(int dotIndex)
		{
			var colorIndex = dotIndex / 2;
			return colorIndex switch
			{
				0 => new float4(0.94f, 0.33f, 0.33f, 1.0f),
				1 => new float4(0.40f, 0.80f, 0.30f, 1.0f),
				_ => new float4(0.35f, 0.55f, 0.95f, 1.0f)
			};
		}

		private void ExitEditor()
			=> RequestExit(true);
	}
}
