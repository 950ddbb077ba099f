/*
 * Draws a dockable ImGui inspector for the gauge editor's current selection. Each frame it reads
 * GaugeEditor's CurrentTarget, SelectedCanvas, SelectedComponent and SelectedRect, then edits only
 * the most specific level: a rect together with its component, else a component, else a canvas. A
 * MultiTarget selection gets only a breadcrumb and a count. Each field widget writes edits
 * straight into the reference objects and reports whether anything changed. The caller then
 * reloads data through OnDataLoad(Mod.Empty), refreshes caches or instances, or rebuilds bundles.
 * The menu bar copies the selection (a rect through GaugeClipboard, a component or canvas as XML),
 * pastes a rect into the selected component, and clears the selection.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.IO;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Top-level ImGui window that shows the properties of the current gauge editor selection.
/// </summary>
public static class GaugeInspector
{
	/// <summary>
	/// Created lazily by the first Toggle and then reused; while it is null, IsOpen reports false.
	/// </summary>
	static InspectorWindow _instance;

	public static bool IsOpen => _instance?.IsShown ?? false;

	public static void Toggle()
	{
		// The constructor runs before the ??= assignment, so IsOpen inside it still sees null and
		// the window starts hidden; the Toggle on the next line then shows it, so the first call
		// opens the window.
		_instance ??= new InspectorWindow(new float2(380, 600));
		_instance.Toggle();
	}

	/// <summary>
	/// Lays out canvas &gt; component &gt; rect as small buttons on one line, and draws nothing
	/// when no canvas is selected.
	/// </summary>
	static void DrawBreadcrumb()
	{
		var canvas = GaugeEditor.SelectedCanvas;
		if (canvas == null)
		{
			return;
		}

		// Clicking a crumb re-selects that level.
		var canvasName = string.IsNullOrEmpty(canvas.Id) ? "(canvas)" : canvas.Id;
		if (ImGui.SmallButton(canvasName))
		{
			GaugeEditor.Select(canvas);
		}

		// For a multi-selection, the last crumb is only a summary and its click is ignored.
		if (GaugeEditor.CurrentTarget is MultiTarget multi)
		{
			switch (multi.Kind)
			{
				case MultiKind.Rects:
					// GetParent gives a ComponentTarget only when every member is a rect of the
					// same component; otherwise it gives a CanvasTarget, and the component crumb
					// is skipped.
					var parent = multi.GetParent();
					if (parent is ComponentTarget ct)
					{
						ImGui.SameLine();
						ImGui.TextDisabled(">");
						ImGui.SameLine();
						var componentName = string.IsNullOrEmpty(ct.Component.Name) ? "(component)" : ct.Component.Name;
						if (ImGui.SmallButton(componentName))
						{
							GaugeEditor.Select(canvas, ct.Component);
						}
					}

					ImGui.SameLine();
					ImGui.TextDisabled(">");
					ImGui.SameLine();
					ImGui.SmallButton($"({multi.Count} rects)");
					break;
				case MultiKind.Components:
					ImGui.SameLine();
					ImGui.TextDisabled(">");
					ImGui.SameLine();
					ImGui.SmallButton($"({multi.Count} components)");
					break;
				// Reached for MultiKind.Mixed, where rects and components are selected together.
				default:
					ImGui.SameLine();
					ImGui.TextDisabled(">");
					ImGui.SameLine();
					ImGui.SmallButton($"({multi.Count} items)");
					break;
			}

			// Returning here keeps the single-selection crumbs below from also being drawn.
			return;
		}

		var component = GaugeEditor.SelectedComponent;
		var rect = GaugeEditor.SelectedRect;

		if (component != null)
		{
			ImGui.SameLine();
			ImGui.TextDisabled(">");
			ImGui.SameLine();
			var componentName = string.IsNullOrEmpty(component.Name) ? "(component)" : component.Name;
			if (ImGui.SmallButton(componentName))
			{
				GaugeEditor.Select(canvas, component);
			}
		}

		if (rect != null)
		{
			ImGui.SameLine();
			ImGui.TextDisabled(">");
			ImGui.SameLine();
			// The rect crumb shows the runtime type name, and clicking it does nothing because the
			// rect is already selected.
			ImGui.SmallButton(rect.GetType().Name);
		}
	}

	static void DrawCanvas(GaugeCanvas canvas)
	{
		if (!ImGuiHelper.BeginRegion("Canvas"u8, ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns))
		{
			return;
		}

		ImGuiHelper.Draw2ColumnTextWidget("Id"u8, canvas.Id);

		// The explicit string cast checks the current display name, so a canvas whose DisplayName
		// is empty or null gets no input field at all.
		if (!string.IsNullOrEmpty((string)canvas.DisplayName))
		{
			var value = canvas.DisplayName.Value ?? "";
			if (ImGuiHelper.DrawInput("DisplayName"u8, ref value))
			{
				canvas.DisplayName.Value = value;
			}
		}

		ImGuiHelper.DrawCheckbox("Locked"u8, ref canvas.Locked);
		ImGuiHelper.DrawCheckbox("AlwaysOnTop"u8, ref canvas.AlwaysOnTop);

		var anchorChanged = DrawScreenRef("Anchor"u8, canvas.Anchor);
		var pivotChanged = DrawScreenRef("Pivot"u8, canvas.Pivot);
		var offsetChanged = DrawScreenRef("Offset"u8, canvas.Offset);
		var sizeChanged = DrawScreenRef("Size"u8, canvas.Size);

		// A move or pivot change reloads the canvas, recomputes its cached transform and flags the
		// editor window; a size change is handled separately below.
		if (anchorChanged || pivotChanged || offsetChanged)
		{
			canvas.OnDataLoad(Mod.Empty);
			canvas.CacheTransform();
			canvas.MarkEditorWindowDirty();
		}

		if (sizeChanged)
		{
			// This branch runs only when children are not scaled with the canvas. Size has already
			// been edited by this point, so oldSize is the scaled pixel size after the edit. Each
			// component's size and offset are measured in pixels at the still-current
			// RenderResolution and re-expressed against that size through UvReference.FromWindow.
			if (!GaugeEditor.ScaleChildrenOnResize)
			{
				var oldSize = canvas.Size.ToPixels() * GameSettings.GetGaugeScale();
				foreach (var component in canvas.Components)
				{
					var compOldSize = component.Size.ToPixels(canvas.RenderResolution);
					component.Size = UvReference.FromWindow(oldSize, compOldSize);
					var compOldOffset = component.Offset.ToPixels(canvas.RenderResolution);
					component.Offset = UvReference.FromWindow(oldSize, compOldOffset);
					component.OnDataLoad(Mod.Empty);
				}
			}
			canvas.OnDataLoad(Mod.Empty);
			// The resize is only flagged here, not performed.
			canvas.NeedsResize = true;
			canvas.MarkEditorWindowDirty();
		}

		ImGuiHelper.EndRegion();

		// Switches to one column so the read-only stats span the window, then restores the
		// two-column layout with a 110-pixel label column.
		ImGui.Columns(1);
		ImGui.Separator();
		ImGui.TextDisabled($"RenderResolution: {canvas.RenderResolution.X:F0} x {canvas.RenderResolution.Y:F0}");
		ImGui.TextDisabled($"Components: {canvas.Components.Count}");
		ImGui.Columns(2);
		ImGui.SetColumnWidth(0, 110);
	}

	static void DrawComponent(GaugeComponent component)
	{
		if (!ImGuiHelper.BeginRegion("Component"u8, ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns))
		{
			return;
		}

		var name = component.Name ?? "";
		if (ImGuiHelper.DrawInput("Name"u8, ref name))
		{
			component.Name = name;
		}

		// The pixel size is captured before the Size widget can change it, so the reflow below
		// receives the before and after sizes.
		var pixelSize = component.Canvas.GetPixelsSize();
		var oldSize = component.Size.ToPixels(pixelSize);

		// All four layout fields are drawn first, and any change among them leads to a single
		// OnDataLoad.
		var dataLoadChanged = false;
		dataLoadChanged |= DrawScreenRef("Anchor"u8, component.Anchor);
		dataLoadChanged |= DrawScreenRef("Pivot"u8, component.Pivot);
		dataLoadChanged |= DrawScreenRef("Offset"u8, component.Offset);
		var sizeChanged = DrawScreenRef("Size"u8, component.Size);
		dataLoadChanged |= sizeChanged;
		if (dataLoadChanged)
		{
			component.OnDataLoad(Mod.Empty);
		}

		if (sizeChanged)
		{
			var newSize = component.Size.ToPixels(pixelSize);
			GaugeEditor.ReflowComponentChildren(component, oldSize, newSize);
		}

		// Standalone and both shader choices affect how rects are grouped for rendering, so any
		// change to them rebuilds the canvas bundles.
		if (ImGuiHelper.DrawCheckbox("Standalone"u8, ref component.Standalone))
		{
			component.Canvas.EditorRebuildBundles(Program.GetGaugeContext());
		}
		ImGuiHelper.DrawTooltip("Standalone components are not consolidated into a single bundle with other gauge components. Disabling this option will reduce performance of the component if there are multiple of them in the same canvas."u8, ImGuiDorderenEx.IsItemHovered);

		if (ImGuiHelper.DrawCombo("Vertex"u8, ref component.VertexShader, GaugeEditor.VertexShaders))
		{
			component.Canvas.EditorRebuildBundles(Program.GetGaugeContext());
		}

		if (ImGuiHelper.DrawCombo("Fragment"u8, ref component.FragmentShader, GaugeEditor.FragmentShaders))
		{
			component.Canvas.EditorRebuildBundles(Program.GetGaugeContext());
		}

		ImGuiHelper.EndRegion();

		ImGui.Columns(1);
		ImGui.Separator();
		ImGui.TextDisabled($"Rects: {component.Rects.Count}");
		ImGui.Columns(2);
		ImGui.SetColumnWidth(0, 110);
	}

	static void DrawRect(GaugeComponent component, GaugeRectReference rect)
	{
		if (!ImGuiHelper.BeginRegion("Rect"u8, ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns))
		{
			return;
		}

		// The index is needed by UpdateRectInstance. A negative index means the selected rect is
		// no longer in the component's list; the region is still closed so that BeginRegion and
		// EndRegion stay paired.
		var index = component.Rects.IndexOf(rect);
		if (index < 0)
		{
			ImGui.TextDisabled("Selection lost (rect not found in component)."u8);
			ImGuiHelper.EndRegion();
			return;
		}

		ImGuiHelper.Draw2ColumnTextWidget("Type"u8, rect.GetType().Name);

		// A bounds edit only refreshes the rect's cache and instance, with no OnDataLoad.
		if (DrawRectBounds(rect))
		{
			rect.UpdateCache();
			component.UpdateRectInstance(rect, index);
		}

		var changed = false;
		// Rect types not listed here get only the type line and the bounds editor.
		switch (rect)
		{
			case GaugeBoxReference box: changed |= DrawBoxFields(box); break;
			case GaugeButtonReference button: changed |= DrawButtonFields(button); break;
			case GaugeLabelReference label: changed |= DrawLabelFields(label); break;
			case GaugeDigitReference digit: changed |= DrawDigitFields(digit); break;
			default: break;
		}

		if (changed)
		{
			rect.OnDataLoad(Mod.Empty);
			component.UpdateRectInstance(rect, index);
		}

		ImGuiHelper.EndRegion();
	}

	static bool DrawRectBounds(GaugeRectReference rect)
	{
		// Rects store corners (X,Y,Z,W) but are edited as x, y, width, height. For example,
		// corners 10,20,110,70 show as 10,20,100,50; changing the width to 120 writes Z = 130.
		var xywh = new float4((float)rect.X, (float)rect.Y, (float)(rect.Z - rect.X), (float)(rect.W - rect.Y));
		if (!ImGuiHelper.DrawFloat("X,Y,W,H"u8, ref xywh))
		{
			return false;
		}

		rect.X = xywh.X;
		rect.Y = xywh.Y;
		rect.Z = xywh.X + xywh.Z;
		rect.W = xywh.Y + xywh.W;
		rect.Width = double.NaN;
		rect.Height = double.NaN;
		return true;
	}

	static bool DrawBoxFields(GaugeBoxReference box)
	{
		var changed = DrawColorRef("Color"u8, box.ColorRgb);

		// A missing Rounding reads as 0. An edit to 0 or below removes the reference entirely. A
		// positive value creates the reference on first use, loading it once, and then sets its
		// Value.
		var rounding = box.Rounding?.Value ?? 0.0f;
		if (ImGuiHelper.DrawFloat("Rounding"u8, ref rounding, min: 0.0f, vSpeed: 1.0f))
		{
			if (rounding <= 0.0f)
			{
				box.Rounding = null;
			}
			else
			{
				if (box.Rounding == null)
				{
					box.Rounding = new FloatReference(rounding);
					box.Rounding.OnDataLoad(Mod.Empty);
				}

				box.Rounding.Value = rounding;
			}

			changed = true;
		}

		return changed;
	}

	static bool DrawLabelFields(GaugeLabelReference label)
	{
		var changed = false;
		changed |= DrawCharacterFields(label);

		var value = label.Label ?? "";
		if (ImGuiHelper.DrawInput("Label"u8, ref value))
		{
			label.Label = value;
			changed = true;
		}

		return changed;
	}

	static bool DrawButtonFields(GaugeButtonReference button)
	{
		var changed = false;
		changed |= DrawCharacterFields(button);

		var value = button.Label ?? "";
		if (ImGuiHelper.DrawInput("Label"u8, ref value))
		{
			button.Label = value;
			changed = true;
		}

		changed |= DrawColorRef("IdleColor"u8, button.IdleColor);
		changed |= DrawColorRef("ActiveColor"u8, button.ActiveColor);

		// Binding edits go straight onto the rect and are not part of the returned flag, so they
		// trigger no OnDataLoad or UpdateRectInstance.
		SelectGaugeBinding<GaugeButtonBinding>(button);
		return changed;
	}

	static bool DrawDigitFields(GaugeDigitReference digit)
	{
		var changed = DrawCharacterFields(digit);

		// With no Border set, the widget shows 0.01 but stores nothing until edited; an edit to 0
		// or below removes the reference.
		var border = digit.Border?.Value ?? 0.01f;
		if (ImGuiHelper.DrawFloat("Border"u8, ref border, min: 0.0f, vSpeed: 1.0f))
		{
			if (border <= 0.0f)
			{
				digit.Border = null;
			}
			else
			{
				if (digit.Border == null)
				{
					digit.Border = new FloatReference(border);
					digit.Border.OnDataLoad(Mod.Empty);
				}

				digit.Border.Value = border;
			}

			changed = true;
		}

		changed |= DrawColorRef("BorderColor"u8, digit.BorderColor);

		SelectGaugeBinding<GaugeBinding>(digit);
		return changed;
	}

	static bool DrawCharacterFields(GaugeCharacterReference character)
	{
		var changed = false;
		changed |= DrawColorRef("TextColor"u8, character.TextColor);
		changed |= DrawColorRef("BackColor"u8, character.BackgroundColor);
		changed |= DrawColorRef("DisabledColor"u8, character.DisabledColor);

		var textScale = character.TextScale;
		if (ImGuiHelper.DrawFloat("TextScale"u8, ref textScale, min: 0.0f, vSpeed: 1.0f))
		{
			character.TextScale = textScale;
			changed = true;
		}

		return changed;
	}

	/// <summary>
	/// Draws binding type dropdown and fields for the current binding type for the rect.
	/// </summary>
	static void SelectGaugeBinding<T>(IBoundRect<T> rect) where T : GaugeBinding
	{
		ImGui.Separator();
		var binding = rect.Binding;
		// The current binding is shown as an option for its runtime type; with no binding, the
		// combo starts from the default option.
		var value = binding != null ? new GaugeBindingOption(binding.GetType()) : default;
		if (ImGuiHelper.DrawCombo("BindingType"u8, ref value, GaugeEditor.GetBindingOptionsFor(typeof(T))))
		{
			// Picking the binding's own type keeps the existing instance and its settings.
			if (value.Type == binding?.GetType())
			{
				return;
			}

			if (value.Type == null)
			{
				rect.Binding = default;
				return;
			}

			// A chosen type that cannot be created as T leaves the binding unchanged; a new
			// instance is loaded before it is assigned.
			if (Activator.CreateInstance(value.Type) is not T instance)
			{
				return;
			}

			instance.OnDataLoad(Mod.Empty);
			rect.Binding = instance;
		}
		else
		{
			// The binding's own fields are drawn only on frames when the combo did not change, so
			// they are skipped for one frame after a switch.
			binding?.DrawEditor();
		}
	}

	/// <summary>
	/// A null reference is shown as read-only "(null)" and reports no change. The values are cast
	/// to float for the widget and written back only after an edit.
	/// </summary>
	static bool DrawScreenRef(ImString label, ScreenReference reference)
	{
		if (reference == null)
		{
			ImGuiHelper.Draw2ColumnTextWidget(label, "(null)"u8);
			return false;
		}

		var xy = new float2((float)reference.X, (float)reference.Y);
		if (!ImGuiHelper.DrawFloat(label, ref xy))
		{
			return false;
		}

		reference.X = xy.X;
		reference.Y = xy.Y;
		return true;
	}

	/// <summary>
	/// The colour and its IndexedColor are edited together; after a change, the channels are
	/// written back and the reference is reloaded.
	/// </summary>
	internal static bool DrawColorRef(ImString label, ColorRgbReference c)
	{
		var rgb = new float3(c.R, c.G, c.B);
		if (!ImGuiHelper.DrawIndexedColor3(label, ref rgb, ref c.IndexedColor))
		{
			return false;
		}

		c.R = rgb.X;
		c.G = rgb.Y;
		c.B = rgb.Z;
		c.OnDataLoad(Mod.Empty);
		return true;
	}

	static bool DrawColorRef(ImString label, ColorRgbaReference c)
	{
		var rgba = new float4(c.R, c.G, c.B, c.A);
		if (!ImGuiHelper.DrawIndexedColor4(label, ref rgba, ref c.IndexedColor))
		{
			return false;
		}

		c.R = rgba.X;
		c.G = rgba.Y;
		c.B = rgba.Z;
		c.A = rgba.W;
		c.OnDataLoad(Mod.Empty);
		return true;
	}

	static void CopyCanvasXml(GaugeCanvas canvas)
	{
		// OnSerialized runs on every component before serialization. The NaN-free output bytes are
		// decoded as UTF-8 for the clipboard.
		var serializer = new XmlSerializer(typeof(GaugeCanvas));
		using var ms = new MemoryStream();

		foreach (var c in canvas.Components)
		{
			c.OnSerialized();
		}

		var bytes = XmlHelper.SerializeWithoutNaN(serializer, canvas, ms, true).ToArray();
		ImGui.SetClipboardText(System.Text.Encoding.UTF8.GetString(bytes));
		DefaultCategory.Log.Info($"copied canvas '{canvas.Id}' to clipboard");
	}

	static void CopyComponentXml(GaugeComponent component)
	{
		var serializer = new XmlSerializer(typeof(GaugeComponent));
		using var ms = new MemoryStream();

		component.OnSerialized();
		
		var bytes = XmlHelper.SerializeWithoutNaN(serializer, component, ms, true).ToArray();
		ImGui.SetClipboardText(System.Text.Encoding.UTF8.GetString(bytes));
		DefaultCategory.Log.Info($"copied component '{component.Name}' to clipboard");
	}

	sealed class InspectorWindow : ImGuiWindow, IStaticWindow
	{
		public InspectorWindow(float2 size) : base(size, false, true)
		{
			SetWindowTitle("Gauge Inspector");
			// Set during construction, before _instance is assigned, so this reads false.
			_show = GaugeInspector.IsOpen;
		}

		public override void DrawMenuBar()
		{
			base.DrawMenuBar();

			// A multi-selection gets only Deselect.
			if (GaugeEditor.CurrentTarget is MultiTarget)
			{
				if (ImGui.MenuItem("Deselect"u8, default(ImString), false, true))
				{
					GaugeEditor.ClearSelection();
				}
				return;
			}

			var canvas = GaugeEditor.SelectedCanvas;
			var component = GaugeEditor.SelectedComponent;
			var rect = GaugeEditor.SelectedRect;
			// Copy uses the most specific selection: a rect needs its component too, then a
			// component, then a canvas; with nothing selected it does nothing.
			if (ImGui.MenuItem("Copy"u8, default(ImString), false, true))
			{
				if (rect != null && component != null)
				{
					GaugeClipboard.CopyRect(rect, component);
				}
				else if (component != null)
				{
					CopyComponentXml(component);
				}
				else if (canvas != null)
				{
					CopyCanvasXml(canvas);
				}
			}
			ImGuiHelper.DrawTooltip("Copy the current selection to the clipboard as XML"u8, ImGuiDorderenEx.IsItemHovered);

			// Shown whenever a component is selected, including when one of its rects is selected.
			if (component != null && ImGui.MenuItem("Paste Rect"u8, default(ImString), false, true))
			{
				GaugeClipboard.TryPasteRect(component);
			}

			if (ImGui.MenuItem("Deselect"u8, default(ImString), false, true))
			{
				GaugeEditor.ClearSelection();
			}
		}

		public override void DrawContent(Viewport viewport)
		{
			DrawBreadcrumb();
			ImGui.Separator();

			// A multi-selection cannot be edited here; its members are changed through the
			// viewport handles.
			if (GaugeEditor.CurrentTarget is MultiTarget multi)
			{
				ImGui.TextDisabled($"{multi.Count} items selected — use viewport handles to move/resize.");
				return;
			}

			var canvas = GaugeEditor.SelectedCanvas;
			var component = GaugeEditor.SelectedComponent;
			var rect = GaugeEditor.SelectedRect;

			if (canvas == null)
			{
				ImGui.TextDisabled("Nothing selected. Click a canvas, component or rect."u8);
				return;
			}

			// Uses the same precedence as the Copy menu item: rect, then component, then canvas.
			if (rect != null && component != null)
			{
				GaugeInspector.DrawRect(component, rect);
				return;
			}

			if (component != null)
			{
				GaugeInspector.DrawComponent(component);
				return;
			}

			GaugeInspector.DrawCanvas(canvas);
		}
	}
}
