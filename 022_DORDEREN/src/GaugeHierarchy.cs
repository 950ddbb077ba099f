using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;

namespace DORDEREN;

/// <summary>
/// ImGui window that lists every loaded gauge canvas, its components and their rects.
/// </summary>
public static partial class GaugeHierarchy
{
    private static readonly List<GaugeCanvas> Canvases = [];
    private static HierarchyWindow? _instance;

    /// <summary>
    /// Whether the gauge hierarchy window is currently shown.
    /// </summary>
    public static bool IsOpen => _instance?.IsShown ?? false;

    /// <summary>
    /// Shows or hides the gauge hierarchy window (lazily creates the instance).
    /// </summary>
    public static void Toggle()
    {
        _instance ??= new HierarchyWindow(new float2(420f, 600f));
        var wasShown = _instance.IsShown;
        _instance.Toggle();
        // Only the hidden-to-shown transition resets the timings, so Avg and Max start fresh each
        // time the window is opened. They are not cleared on every toggle.
        if (!wasShown && _instance.IsShown)
            ResetAllGpuMicros();
    }

    private static void ResetAllGpuMicros()
    {
        foreach (var canvas in Canvases)
            foreach (var bundle in canvas.Bundles)
                bundle.ResetGpuMicros();
    }

    private static readonly string[] ImGaugeBundleNames =
    [
        "Box",
        "Screw",
        "Label",
        "Button",
    ];

    /// <summary>
    /// Duplicate registrations are ignored, so each canvas appears once in the hierarchy.
    /// </summary>
    public static void Register(GaugeCanvas canvas)
    {
        if (Canvases.Contains(canvas))
            return;

        Canvases.Add(canvas);
    }

    /// <summary>
    /// Creates a fresh, empty gauge canvas with a centred pivot and default size and initializes it for
    /// editing. Used by the hierarchy's "New Canvas" command.
    /// </summary>
    public static GaugeCanvas CreateCanvas()
    {
        // The Id counts registered canvases, so with three registered this yields "canvas4". The
        // canvas is not added to Canvases here.
        var canvas = new GaugeCanvas
        {
            Id = $"canvas{Canvases.Count + 1}",
            Pivot = new(0.5f, 0.5f),
            Size = new(0.15f, 0.15f),
        };
        // Data load runs before editor initialization, following the same load-then-use order as
        // the rect and component edits below.
        canvas.OnDataLoad(Mod.Empty);
        canvas.EditorInitialize(Program.GetGaugeContext());
        return canvas;
    }

    private sealed class HierarchyWindow : ImGuiWindow, IStaticWindow
    {
        public HierarchyWindow(float2 size) : base(size, false, true)
        {
            SetWindowTitle("Gauge Hierarchy");
            // This runs inside the `??=` in Toggle, before _instance is assigned. IsOpen therefore
            // reads false here and the window starts hidden; the Toggle call that follows is what
            // shows it.
            _show = GaugeHierarchy.IsOpen;
        }

        /// <summary>
        /// One tree of rows per registered canvas: name, type, then the last, average and maximum
        /// GPU time in microseconds.
        /// </summary>
        public override void DrawContent(Viewport viewport)
        {
            if (!ImGui.BeginTable("GaugeHierarchyTable"u8, 5, ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersV))
                return;

            ImGui.TableSetupColumn("Name"u8, ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("Type"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Last us"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Avg us"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableSetupColumn("Max us"u8, ImGuiTableColumnFlags.WidthFixed);
            ImGui.TableHeadersRow();

            foreach (var canvas in Canvases)
                DrawCanvasRow(canvas);

            ImGui.EndTable();
        }

        public override void DrawMenuBar()
        {
            if (ImGui.BeginMenu("File"u8, true))
            {
                if (ImGui.MenuItem("Save XML"u8))
                    GaugeXmlWriter.SaveAll(GaugeHierarchy.Canvases, out _, out _);
                ImGuiHelper.DrawTooltip($"Write all loaded canvases back to {"Content/Core/Gauges.xml"}");
                ImGui.EndMenu();
            }

            if (ImGui.BeginMenu("Edit"u8, true))
            {
                // None plays the HUD; Canvas, Component and Rect pick and drag that level on screen.
                ImGuiHelper.DrawCombo("Editing", ref GaugeCanvas.EditorMode, GaugeCanvas.EditorModes);

                if (ImGui.MenuItem("New Canvas"u8))
                {
                    var canvas = GaugeHierarchy.CreateCanvas();
                    GaugeEditor.Select(canvas, null, null);
                }

                if (ImGui.BeginMenu("Snapping"u8, true))
                {
                    // The label starts with "###", so no text is shown and the ID comes from the
                    // remainder. The snap value is limited to 0..128.
                    ImGui.SliderInt("####gridSnap"u8, ref GaugeEditor.GridSnap, 0, 128);
                    ImGui.EndMenu();
                }

                ImGui.EndMenu();
            }

            // Called after File and Edit so those menus come first in the bar.
            base.DrawMenuBar();
        }

        public override void DrawViewMenu()
        {
            // The base View entries come first, followed by the gauge-specific toggles.
            base.DrawViewMenu();

            if (ImGui.MenuItem("Inspector"u8, default, GaugeInspector.IsOpen))
                GaugeInspector.Toggle();

            ImGui.Separator();

            if (ImGui.MenuItem("Anchor Handle"u8, default, GaugeEditor.ShowAnchor))
                GaugeEditor.ShowAnchor = !GaugeEditor.ShowAnchor;

            if (ImGui.MenuItem("Pivot Handle"u8, default, GaugeEditor.ShowPivot))
                GaugeEditor.ShowPivot = !GaugeEditor.ShowPivot;

            if (ImGui.MenuItem("Scale Handles"u8, default, GaugeEditor.ShowMove))
                GaugeEditor.ShowMove = !GaugeEditor.ShowMove;
        }
    }

    private static void DrawCanvasRow(GaugeCanvas canvas)
    {
        // The buffer is shared: `name` is not read after TreeNodeEx, so the Add-menu labels below
        // overwrite the same 128 chars.
        Span<char> buffer = stackalloc char[128];
        var name = new SpanBuilder(buffer);
        if (string.IsNullOrEmpty(canvas.Id))
        {
            name.Append('~');
            name.Append("(canvas)".AsSpan());
        }
        else
            name.Append(canvas.Id.AsSpan());

        var isSelected = GaugeEditor.IsSelected(canvas);
        var hasChildren = canvas.Components.Count > 0;
        // Canvases start expanded; component rows below omit DefaultOpen and start collapsed.
        const ImGuiTreeNodeFlags TreeNodeFlags = ImGuiTreeNodeFlags.SpanFullWidth | ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DrawLinesFull | ImGuiTreeNodeFlags.OpenOnArrow | ImGuiTreeNodeFlags.OpenOnDoubleClick | ImGuiTreeNodeFlags.DefaultOpen;
        var flags = TreeNodeFlags;
        // A leaf with NoTreePushOnOpen pushes nothing onto the tree stack. This is why the TreePop
        // below is guarded by hasChildren as well as open.
        if (!hasChildren)
            flags |= ImGuiTreeNodeFlags.Leaf | ImGuiTreeNodeFlags.NoTreePushOnOpen;

        ImGui.PushID(canvas.GetHashCode());
        ImGui.TableNextRow();
        // The selected row is tinted magenta. The tint is paused while the popup draws, so the
        // popup is not coloured.
        var colorScope = new ImGuiTableColorScope(isSelected, Color.Magenta.AsByte4);
        ImGui.TableNextColumn();
        var open = ImGui.TreeNodeEx(name, flags);
        // A click that only opens or closes the arrow does not change the selection.
        if (ImGui.IsItemClicked() && !ImGui.IsItemToggledOpen())
            HandleRowClick(new CanvasTarget(canvas));

        if (ImGui.BeginPopupContextItem(default, ImGuiPopupFlags.MouseButtonRight))
        {
            colorScope.Pause();
            if (ImGui.MenuItem("Copy XML"u8))
                CopyCanvasXml(canvas);

            ImGui.Separator();
            DrawCardinalSubmenu("Snap Anchor"u8, canvas, SetCanvasAnchor);
            DrawCardinalSubmenu("Snap Pivot"u8, canvas, SetCanvasPivot);

            ImGui.Separator();

            if (ImGui.BeginMenu("Add"u8))
            {
                foreach (var shader in GaugeEditor.FragmentShaders)
                {
                    var label = new SpanBuilder(buffer);
                    label.Append(shader.Id.AsSpan());
                    label.Append(' ');
                    label.Append("Component".AsSpan());
                    if (ImGui.MenuItem(label))
                        CreateComponent(canvas, shader);
                }

                ImGui.EndMenu();
            }

            ImGui.EndPopup();
            colorScope.Resume();
        }

        ImGui.TableNextColumn();
        ImGui.TextDisabled(canvas.GetType().Name);

        // Canvas GPU row: sum across all bundles so the total works even when a canvas holds multiple bundles.
        var totals = SumCanvasGpuMicros(canvas);
        ImGui.TableNextColumn();
        DrawGpuMicrosCell(totals.Last);
        ImGui.TableNextColumn();
        DrawGpuMicrosCell(totals.Avg);
        ImGui.TableNextColumn();
        DrawGpuMicrosCell(totals.Max);
        // Disposed explicitly, before the child rows are drawn, so the scope ends with this row's
        // cells and does not span the nested rows.
        colorScope.Dispose();

        // TreePop only when the node was pushed, which requires children and an open node.
        if (hasChildren && open)
        {
            foreach (var bundle in canvas.Bundles)
                DrawBundleRow(canvas, bundle);

            ImGui.TreePop();
        }

        ImGui.PopID();
    }

    /// <summary>
    /// A bundle of one component is that component's row, which shows the bundle's GPU time. A
    /// bundle shared by several components gets a row of its own with the GPU time, its
    /// components below it.
    /// </summary>
    private static void DrawBundleRow(GaugeCanvas canvas, GaugeBundle bundle)
    {
        var components = bundle.Components;
        if (components.Count == 1)
        {
            DrawComponentRow(canvas, canvas.Components.IndexOf(components[0]));
            return;
        }

        const ImGuiTreeNodeFlags TreeNodeFlags = ImGuiTreeNodeFlags.SpanFullWidth | ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DrawLinesFull | ImGuiTreeNodeFlags.OpenOnArrow | ImGuiTreeNodeFlags.OpenOnDoubleClick;
        var hasChildren = components.Count > 0;
        var flags = TreeNodeFlags;
        if (!hasChildren)
            flags |= ImGuiTreeNodeFlags.Leaf | ImGuiTreeNodeFlags.NoTreePushOnOpen;

        ImGui.PushID(bundle.GetHashCode());
        ImGui.TableNextRow();
        ImGui.TableNextColumn();
        var open = ImGui.TreeNodeEx(bundle.Id, flags);
        ImGui.TableNextColumn();
        ImGui.TextDisabled(bundle.GetType().Name);
        ImGui.TableNextColumn();
        DrawGpuMicrosCell(bundle.LastGpuMicros);
        ImGui.TableNextColumn();
        DrawGpuMicrosCell(bundle.AvgGpuMicros);
        ImGui.TableNextColumn();
        DrawGpuMicrosCell(bundle.MaxGpuMicros);

        if (hasChildren && open)
        {
            foreach (var component in components)
                DrawComponentRow(canvas, canvas.Components.IndexOf(component));

            ImGui.TreePop();
        }

        ImGui.PopID();
    }

    private static void CreateComponent(GaugeCanvas canvas, GaugeShaderReference fragmentShader)
    {
        // The common shared vertex shader — fall back to the first one if it's somehow missing.
        var vertexShader = GaugeEditor.VertexShaders
                               .FirstOrDefault(s => s.Id == "GaugeInstancedVert")
                           ?? GaugeEditor.VertexShaders[0];

        // A new component covers the whole canvas from its top-left corner, and is named by
        // position. For example, the third component added becomes "component3".
        var component = new GaugeComponent
        {
            Name = $"component{canvas.Components.Count + 1}",
            Anchor = new UvReference(0f, 0f),
            Pivot = new(0f, 0f), // top-left
            Offset = new UvReference(0f, 0f),
            Size = new(1f, 1f), // whole canvas
            VertexShader = vertexShader,
            FragmentShader = fragmentShader,
        };

        canvas.EditorAddComponent(component, Program.GetGaugeContext());

        GaugeEditor.Select(canvas, component, null);
    }

    /// <summary>
    /// Sum of each bundle's single measured component. Returns NaN if every bundle is still NaN.
    /// </summary>
    private static (float Last, float Avg, float Max) SumBundleGpuMicros(GaugeBundle[] bundles)
    {
        var last = 0f;
        var avg = 0f;
        var max = 0f;
        var any = false;
        foreach (var bundle in bundles)
        {
            // Unmeasured (NaN) bundles add nothing; NaN is returned only if every bundle is
            // unmeasured.
            if (float.IsNaN(bundle.LastGpuMicros))
                continue;

            last += bundle.LastGpuMicros;
            avg += bundle.AvgGpuMicros;
            max += bundle.MaxGpuMicros;
            any = true;
        }

        return any ? (last, avg, max) : (float.NaN, float.NaN, float.NaN);
    }

    private static void DrawComponentRow(
        GaugeCanvas canvas,
        int componentIndex)
    {
        var component = canvas.Components[componentIndex];

        // Component label: prefer the user-set Name; fall back to ~Class_Id / ~Class_#Index.
        Span<char> buffer = stackalloc char[128];
        var name = new SpanBuilder(buffer);
        if (!string.IsNullOrEmpty(component.Name))
            name.Append(component.Name.AsSpan());
        else
        {
            name.Append('~');
            name.Append(component.ClassName.AsSpan());
            if (!string.IsNullOrEmpty(component.Id))
            {
                name.Append('_');
                name.Append(component.Id.AsSpan());
            }
            else
            {
                name.Append('_');
                name.Append('#');
                name.Append(componentIndex);
            }
        }

        var isSelected = GaugeEditor.IsSelected(component);
        var hasChildren = component.Rects.Count > 0;
        const ImGuiTreeNodeFlags TreeNodeFlags = ImGuiTreeNodeFlags.SpanFullWidth | ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DrawLinesFull | ImGuiTreeNodeFlags.OpenOnArrow | ImGuiTreeNodeFlags.OpenOnDoubleClick;
        var flags = TreeNodeFlags;
        if (!hasChildren)
            flags |= ImGuiTreeNodeFlags.Leaf | ImGuiTreeNodeFlags.NoTreePushOnOpen;

        ImGui.PushID(component.GetHashCode());
        ImGui.TableNextRow();
        var colorScope = new ImGuiTableColorScope(isSelected, Color.Magenta.AsByte4);
        ImGui.TableNextColumn();
        var open = ImGui.TreeNodeEx(name, flags);
        if (ImGui.IsItemClicked() && !ImGui.IsItemToggledOpen())
            HandleRowClick(new ComponentTarget(canvas, component));

        if (ImGui.BeginPopupContextItem(default, ImGuiPopupFlags.MouseButtonRight))
        {
            colorScope.Pause();

            if (ImGui.MenuItem("Copy XML"u8))
                CopyComponentXml(component);

            if (ImGui.MenuItem("Paste Rect"u8))
                GaugeClipboard.TryPasteRect(component);

            ImGui.Separator();
            if (ImGui.MenuItem("Fit to Canvas"u8))
                FitToParent(component);

            if (ImGui.MenuItem("Stretch to Canvas"u8))
                StretchToParent(component);

            if (ImGui.MenuItem("Center to Canvas"u8))
                CenterToCanvas(new ComponentTarget(canvas, component));

            // Multi-selection extras: the whole group centres together as a unit (the same center offset is applied to every member), keeping their relative layout.
            if (GaugeEditor.CurrentTarget is MultiTarget mtComponents)
            {
                if (ImGui.MenuItem("Center All Selected to Canvas"u8))
                    CenterToCanvas(mtComponents);

                DrawAlignSubmenu(mtComponents);
            }

            ImGui.Separator();
            DrawCardinalSubmenu("Snap Anchor"u8, component, SetComponentAnchor);
            DrawCardinalSubmenu("Snap Pivot"u8, component, SetComponentPivot);

            ImGui.Separator();

            // With no rects, this offers the rect classes listed by the fragment shader, prefixed
            // "Add ". If the shader lists none, it offers every known rect type. With rects
            // present, there is a single entry, which appends a shifted copy of the last rect via
            // AddRect.
            if (component.Rects.Count == 0)
            {
                if (component.FragmentShader.Rects.Count > 0)
                {
                    foreach (var rectClass in component.FragmentShader.Rects)
                    {
                        var label = new SpanBuilder(buffer);
                        label.Append("Add ".AsSpan());
                        label.Append(rectClass.ClassName.AsSpan());
                        if (ImGui.MenuItem(label))
                            CloneRect(component, rectClass);
                    }
                }
                else
                {
                    foreach (var rectClass in GaugeEditor.RectTypes)
                    {
                        var label = new SpanBuilder(buffer);
                        label.Append(rectClass.ClassName.AsSpan());
                        if (ImGui.MenuItem(label))
                            CloneRect(component, rectClass);
                    }
                }
            }
            else
            {
                var proto = component.Rects[0];
                var label = new SpanBuilder(buffer);
                label.Append(proto.ClassName.AsSpan());
                if (ImGui.MenuItem(label))
                    AddRect(component);
            }

            ImGui.EndPopup();
            colorScope.Resume();
        }

        ImGui.TableNextColumn();
        ImGui.TextDisabled(component.GetType().Name);

        // Identify the component's own bundle when it has one; components sharing a bundle with others leave their GPU cells empty.
        var bundle = component.Bundle.Components.Count == 1 ? component.Bundle : null;
        ImGui.TableNextColumn();
        // Empty text keeps the table column filled so the next cell lands in the right column.
        if (bundle != null) DrawGpuMicrosCell(bundle.LastGpuMicros); else ImGui.TextDisabled(""u8);

        ImGui.TableNextColumn();
        if (bundle != null) DrawGpuMicrosCell(bundle.AvgGpuMicros); else ImGui.TextDisabled(""u8);

        ImGui.TableNextColumn();
        if (bundle != null) DrawGpuMicrosCell(bundle.MaxGpuMicros); else ImGui.TextDisabled(""u8);
        colorScope.Dispose();

        if (hasChildren && open)
        {
            for (var rectIndex = 0; rectIndex < component.Rects.Count; rectIndex++)
                DrawRectRow(canvas, component, rectIndex);

            ImGui.TreePop();
        }

        ImGui.PopID();
    }

    private static void DrawRectRow(
        GaugeCanvas canvas,
        GaugeComponent component,
        int rectIndex)
    {
        var rect = component.Rects[rectIndex];

        Span<char> buffer = stackalloc char[128];
        var name = new SpanBuilder(buffer);
        name.Append('~');
        name.Append(rect.ClassName.AsSpan());
        // The index follows the class name directly, so the third rect of class Foo shows as
        // "~Foo2".
        name.Append(rectIndex);
        if (rect is ILabelledGauge dl && !string.IsNullOrEmpty(dl.Label))
        {
            name.Append(' ');
            name.Append(dl.Label.AsSpan());
        }

        var isSelected = GaugeEditor.IsSelected(rect);
        var flags = ImGuiTreeNodeFlags.Leaf
                    | ImGuiTreeNodeFlags.NoTreePushOnOpen
                    | ImGuiTreeNodeFlags.SpanAllColumns
                    | ImGuiTreeNodeFlags.SpanFullWidth;

        ImGui.TableNextRow();
        using var colorScope = new ImGuiTableColorScope(isSelected, Color.Magenta.AsByte4);

        ImGui.TableNextColumn();

        ImGui.PushID(rect.GetHashCode());
        ImGui.TreeNodeEx(name, flags);
        // Rect rows are leaves, so there is no arrow toggle to filter out here.
        if (ImGui.IsItemClicked())
            HandleRowClick(new RectTarget(canvas, component, rect));

        if (ImGui.BeginPopupContextItem(default, ImGuiPopupFlags.MouseButtonRight))
        {
            colorScope.Pause();

            if (ImGui.MenuItem("Fit to Canvas"u8))
                FitToParent(rect);

            if (ImGui.MenuItem("Stretch to Canvas"u8))
                StretchToParent(rect);

            if (ImGui.MenuItem("Center to Canvas"u8))
                CenterToCanvas(new RectTarget(canvas, component, rect));

            // Multi-selection extras: the whole group centres together as a unit (the same center offset is applied to every member), keeping their relative layout.
            if (GaugeEditor.CurrentTarget is MultiTarget mtRects)
            {
                if (ImGui.MenuItem("Center All Selected to Canvas"u8))
                    CenterToCanvas(mtRects);

                DrawAlignSubmenu(mtRects);
            }
            
            ImGui.Separator();
            
            if (ImGui.MenuItem("Copy"u8))
                GaugeClipboard.CopyRect(rect, component);

            if (ImGui.MenuItem("Duplicate"u8))
            {
                // The copy is inserted directly after its source, then loaded and cached before it
                // is selected.
                var clone = CloneRect(rect);
                component.Rects.Insert(rectIndex + 1, clone);
                clone.OnDataLoad(Mod.Empty);
                clone.UpdateCache();
                GaugeEditor.Select(canvas, component, clone);
            }

            if (GaugeClipboard.HasCopiedTransform)
            {
                if (ImGui.BeginMenu("Paste Transform"u8))
                {
                    if (ImGui.MenuItem("Size & Position"u8))
                        GaugeClipboard.TryPasteTransform(rect, component, TransformPasteMode.SizeAndPosition);

                    if (ImGui.MenuItem("Position Only"u8))
                        GaugeClipboard.TryPasteTransform(rect, component, TransformPasteMode.PositionOnly);

                    if (ImGui.MenuItem("Size Only"u8))
                        GaugeClipboard.TryPasteTransform(rect, component, TransformPasteMode.SizeOnly);

                    ImGui.EndMenu();
                }

                // Offered only when the multi-selection is not components-only.
                // PasteTransformToMulti also skips any member that is not a rect.
                if (GaugeEditor.CurrentTarget is MultiTarget mtRectPaste
                    && mtRectPaste.Kind != MultiKind.Components
                    && ImGui.BeginMenu("Paste Transform to All Selected"u8))
                {
                    if (ImGui.MenuItem("Size & Position"u8))
                        PasteTransformToMulti(mtRectPaste, TransformPasteMode.SizeAndPosition);

                    if (ImGui.MenuItem("Position Only"u8))
                        PasteTransformToMulti(mtRectPaste, TransformPasteMode.PositionOnly);

                    if (ImGui.MenuItem("Size Only"u8))
                        PasteTransformToMulti(mtRectPaste, TransformPasteMode.SizeOnly);

                    ImGui.EndMenu();
                }
            }

            if (ImGui.MenuItem("Delete"u8))
            {
                // Read before Forget so that the check after removal knows whether this rect was
                // the selection.
                var wasSelected = GaugeEditor.IsSelected(rect);
                GaugeEditor.Forget(rect);
                component.Rects.RemoveAt(rectIndex);

                // If the right-click selected this rect, drop back to the component so the inspector and handles don't show a rect that no longer exists. If something else was selected, leave it.
                if (wasSelected && GaugeEditor.CurrentTarget is null)
                    GaugeEditor.Select(canvas, component, null);

                // Popup and ID scopes are closed by hand before leaving. The `using` colour scope
                // is still disposed on return. The caller's loop re-reads Rects.Count, so the rect
                // that shifts into this index is skipped until the next frame.
                ImGui.EndPopup();
                ImGui.PopID();
                return; // Skip the rest of the row since the underlying iterator is invalidated.
            }

            ImGui.Separator();

            // The guards hide Move Up on the first row and Move Down on the last, so the tuple
            // swaps never index out of range.
            if (rectIndex > 0 && ImGui.MenuItem("Move Up"u8))
                (component.Rects[rectIndex - 1], component.Rects[rectIndex]) =
                    (component.Rects[rectIndex], component.Rects[rectIndex - 1]);

            if (rectIndex < component.Rects.Count - 1 && ImGui.MenuItem("Move Down"u8))
                (component.Rects[rectIndex + 1], component.Rects[rectIndex]) =
                    (component.Rects[rectIndex], component.Rects[rectIndex + 1]);

            ImGui.EndPopup();
            colorScope.Resume();
        }

        ImGui.TableNextColumn();
        ImGui.TextDisabled(rect.GetType().Name);

        // Rects hold no GPU data of their own (the component's bundle draws them).
        ImGui.TableNextColumn();
        ImGui.TextDisabled(""u8);

        ImGui.TableNextColumn();
        ImGui.TextDisabled(""u8);

        ImGui.TableNextColumn();
        ImGui.TextDisabled(""u8);

        ImGui.PopID();
    }

    /// <summary>
    /// Routes a row click to the shared editor selection (single target, or a toggling multi-selection when Ctrl/Shift is held).
    /// </summary>
    private static void HandleRowClick(EditorTarget target)
    {
        var io = ImGui.GetIO();
        GaugeEditor.HandleClick(target, io.KeyShift, io.KeyCtrl);
    }

    /// <summary>
    /// Draws one row's GPU-time cell: a value, greyed out, or "-" if the bundle hasn't been measured yet.
    /// </summary>
    private static void DrawGpuMicrosCell(float micros)
    {
        // NaN marks a bundle that has not been measured since the last reset.
        if (float.IsNaN(micros))
        {
            ImGui.TextDisabled("-"u8);
            return;
        }

        Span<char> buffer = stackalloc char[128];
        var cell = new SpanBuilder(buffer);
        // One decimal place: 12.345 is shown as "12.3".
        cell.Append(micros, "F1".AsSpan());
        ImGui.TextDisabled(cell);
    }

    /// <summary>
    /// This has a side effect. Bundles of a disabled canvas are reset on every draw, so their cells
    /// fall back to "-". NaN is returned only when no bundle contributed. For example, enabled
    /// bundles with Last = 10, NaN and 5 give Last = 15.
    /// </summary>
    private static (float Last, float Avg, float Max) SumCanvasGpuMicros(GaugeCanvas canvas)
    {
        var last = 0f;
        var avg = 0f;
        var max = 0f;
        var any = false;
        foreach (var bundle in canvas.Bundles)
        {
            // The NaN check comes before the Enabled check, so a bundle that is already reset is
            // skipped rather than reset again every frame.
            if (float.IsNaN(bundle.LastGpuMicros))
                continue;

            // Disabled canvases still report last-frame numbers; reset so the hierarchy doesn't keep showing the last frame the canvas was actually drawn.
            if (!canvas.Enabled)
            {
                bundle.ResetGpuMicros();
                continue;
            }

            last += bundle.LastGpuMicros;
            avg += bundle.AvgGpuMicros;
            max += bundle.MaxGpuMicros;
            any = true;
        }

        return any ? (last, avg, max) : (float.NaN, float.NaN, float.NaN);
    }

    private static void PasteTransformToMulti(MultiTarget multi, TransformPasteMode mode)
    {
        // Non-rect members are skipped, so a mixed selection pastes only onto its rects.
        foreach (var member in multi.Members)
        {
            if (member is RectTarget rt)
                GaugeClipboard.TryPasteTransform(rt.Rect, rt.Component, mode);
        }
    }

    /// <summary>
    /// Works in screen pixels. The canvas min is offset by the main viewport position so it is
    /// comparable with GetScreenRect. Example: viewport (0,0), canvas min (100,50), size 200x100
    /// gives centre (200,100). A target spanning (150,80)-(170,90) has centre (160,85), so diff =
    /// (40,15).
    /// </summary>
    private static void CenterToCanvas(EditorTarget target)
    {
        var canvas = target.Canvas;
        var canvasSize = canvas.GetPixelsSize();
        // A zero-size canvas would later be divided by in ApplyPixelOffset. This returns without
        // moving anything.
        if (canvasSize.X <= 0f || canvasSize.Y <= 0f)
            return;

        var canvasCenter = ImGui.GetMainViewport().Pos + canvas.GetPixelsMin() + canvasSize * 0.5f;
        var current = target.GetScreenRect();
        var targetCenter = new float2((current.X + current.Z) * 0.5f, (current.Y + current.W) * 0.5f);
        var diff = canvasCenter - targetCenter;

        if (target is MultiTarget multi)
        {
            foreach (var member in multi.Members)
                ApplyPixelOffset(member, diff);
        }
        else
        {
            ApplyPixelOffset(target, diff);
        }

        // Rebuilt once after all members have moved, not once per member.
        canvas.EditorRebuildTransform();
    }

    /// <summary>
    /// Applies a screen-pixel offset to a target's position: rects move via their UV box inside the component, components via their UV offset inside the canvas. Other targets are left unchanged.
    /// </summary>
    private static void ApplyPixelOffset(EditorTarget target, float2 pixelOffset)
    {
        switch (target)
        {
            case RectTarget rt:
            {
                // The pixel offset becomes component-relative UV. For example, a 20 px move inside
                // a 200 px wide component adds 0.1 to both X and Z, so the rect's width is
                // unchanged.
                var parentSize = new CanvasRect(rt.Component).Size;
                if (parentSize.X <= 0f || parentSize.Y <= 0f)
                    return;

                var uv = pixelOffset / parentSize;
                rt.Rect.X += uv.X;
                rt.Rect.Y += uv.Y;
                rt.Rect.Z += uv.X;
                rt.Rect.W += uv.Y;
                // Width and Height are set to NaN wherever X/Y/Z/W are edited in this file, before
                // UpdateCache.
                rt.Rect.Width = double.NaN;
                rt.Rect.Height = double.NaN;
                rt.Rect.UpdateCache();

                // The GPU instance is updated only when the rect is still in the component's list
                // (IndexOf returns -1 otherwise).
                var index = rt.Component.Rects.IndexOf(rt.Rect);
                if (index >= 0)
                    rt.Component.UpdateRectInstance(rt.Rect, index);
                break;
            }
            case ComponentTarget ct:
            {
                var canvasSize = ct.Canvas.GetPixelsSize();
                if (canvasSize.X <= 0f || canvasSize.Y <= 0f)
                    return;

                // Round-trips through pixels. Example: canvas 400x200 with offset (0.25, 0.5)
                // gives (100,100). Adding (20,-10) gives (120,90), which stores back as (0.3,
                // 0.45).
                var currentPixels = ct.Component.Offset.ToPixels(canvasSize);
                var newPixels = currentPixels + pixelOffset;
                ct.Component.Offset = new UvReference(newPixels.X / canvasSize.X, newPixels.Y / canvasSize.Y);
                // The new offset is loaded first, then the component, so the component loads with
                // the updated offset.
                ct.Component.Offset.OnDataLoad(Mod.Empty);
                ct.Component.OnDataLoad(Mod.Empty);
                break;
            }
        }
    }

    /// <summary>
    /// Appends a rect to a component's rect list, loads it, refreshes its cache and selects it.
    /// </summary>
    private static void AddRect(GaugeComponent component, GaugeRectReference rect)
    {
        // The rect is appended before it is loaded, then cached and selected.
        component.Rects.Add(rect);
        rect.OnDataLoad(Mod.Empty);
        rect.UpdateCache();
        GaugeEditor.Select(component.Canvas, component, rect);
    }

    /// <summary>
    /// Appends a clone that fills the component's full extent (LTRB (0,0)-(1,1)) and selects it. Used to add a fresh rect from the component's "Add &lt;type&gt;" menu.
    /// </summary>
    private static void CloneRect(GaugeComponent component, GaugeRectReference rect)
    {
        // The edges are reset to the full 0..1 box before OnDataLoad, so the clone loads with
        // those edges.
        var clone = CloneRect(rect);
        clone.X = 0;
        clone.Y = 0;
        clone.Z = 1;
        clone.W = 1;
        clone.OnDataLoad(Mod.Empty);
        component.Rects.Add(clone);
        clone.UpdateCache();
        GaugeEditor.Select(component.Canvas, component, clone);
    }
    
    /// <summary>
    /// Appends a new rect to the specified component by cloning an existing rect and offsetting it.
    /// </summary>
    private static void AddRect(GaugeComponent component)
    {
        if (component.Rects.Count == 0)
        {
            DefaultCategory.Log.Error($"component '{component.Id}' has no rects to copy for new rect defaults");
            return;
        }

        // The last rect is the prototype. The copy is shifted by 20% of its own size, then pushed
        // back inside 0..1 keeping its size. Example: X 0.6..0.9 becomes 0.66..0.96, which fits. X
        // 0.8..1.0 becomes 0.84..1.04, which is clamped back to 0.8..1.0.
        var proto = component.Rects[^1];
        var clone = CloneRect(proto);

        var width = clone.Z - clone.X;
        var height = clone.W - clone.Y;
        clone.X += width * 0.2;
        clone.Y += height * 0.2;
        clone.Z = clone.X + width;
        clone.W = clone.Y + height;
        if (clone.Z > 1)
        {
            // Math.Max keeps the left edge at 0 or more. A rect wider than 1 then starts at 0 and
            // its Z stays above 1.
            clone.X = Math.Max(0, 1 - width);
            clone.Z = clone.X + width;
        }

        if (clone.W > 1)
        {
            clone.Y = Math.Max(0, 1 - height);
            clone.W = clone.Y + height;
        }

        AddRect(component, clone);
    }

    /// <summary>
    /// Resizes the component proportionally until its larger axis is exactly one canvas unit (the other axis scales by the same factor so the component's aspect ratio is preserved). The component's layout is then reflowed to use the new extents (its existing child rects keep their relative layout) and the canvas transform is rebuilt.
    /// </summary>
    private static void FitToParent(GaugeComponent component)
    {
        // Example: size UV (0.5, 0.25) gives maxAxis 0.5 and scale 2, so the new size is (1, 0.5).
        // A zero or negative size is left unchanged.
        var resolution = component.Canvas.RenderResolution;
        var sizeUv = component.Size.ToUv(resolution);
        var maxAxis = Math.Max(sizeUv.X, sizeUv.Y);
        if (maxAxis <= 0f)
            return;

        var scale = 1f / maxAxis;
        ApplyParentFill(component, new(sizeUv.X * scale, sizeUv.Y * scale));
    }

    /// <summary>
    /// Makes the component's layout box exactly fill its parent: the component's size becomes the canvas (LTWH 0,0,1x1 UV), its layout is reflowed to use the new extents (its existing child rects keep their relative layout), and the canvas transform is rebuilt.
    /// </summary>
    private static void StretchToParent(GaugeComponent component) => ApplyParentFill(component, new(1f, 1f));

    /// <summary>
    /// Rescales a rect proportionally until its larger axis is exactly one component unit (the other axis scales by the same factor so the rect's aspect ratio is preserved), keeping its center point. UV-only, no canvas-size math involved.
    /// </summary>
    private static void FitToParent(GaugeRectReference rect)
    {
        var width = rect.Z - rect.X;
        var height = rect.W - rect.Y;
        var maxAxis = Math.Max(width, height);
        // A zero-width-and-height or inverted rect has no axis to scale by, so it is left alone.
        if (maxAxis <= 0)
            return;

        // Example: X 0.2..0.6, Y 0.3..0.5 gives width 0.4, height 0.2 and scale 2.5, so the new
        // size is 1 x 0.5. Kept around centre (0.4,0.4), that puts X at -0.1..0.9 and Y at
        // 0.15..0.65. Edges are not clamped to 0..1.
        var scale = 1 / maxAxis;
        var newWidth = width * scale;
        var newHeight = height * scale;
        var centerX = (rect.X + rect.Z) * 0.5;
        var centerY = (rect.Y + rect.W) * 0.5;
        rect.X = centerX - newWidth * 0.5;
        rect.Y = centerY - newHeight * 0.5;
        rect.Z = rect.X + newWidth;
        rect.W = rect.Y + newHeight;
        rect.Width = double.NaN;
        rect.Height = double.NaN;
        rect.UpdateCache();
    }

    /// <summary>
    /// Makes the rect's layout box exactly fill its parent component: LTRB (0,0)-(1,1), then refreshes it via <see cref="GaugeRectReference.UpdateCache"/>.
    /// </summary>
    private static void StretchToParent(GaugeRectReference rect)
    {
        rect.X = 0;
        rect.Y = 0;
        rect.Z = 1;
        rect.W = 1;
        rect.Width = double.NaN;
        rect.Height = double.NaN;
        rect.UpdateCache();
    }

    private static void ApplyParentFill(GaugeComponent component, float2 sizeUv)
    {
        var resolution = component.Canvas.RenderResolution;
        // The old pixel size must be captured before Size is replaced, because the reflow below
        // needs both extents.
        var oldPixelsSize = component.Size.ToPixels(resolution);
        component.Size = new UvReference(sizeUv.X, sizeUv.Y);
        // The size is loaded, then the component, before the new pixel size is read back.
        component.Size.OnDataLoad(Mod.Empty);
        component.OnDataLoad(Mod.Empty);
        var newPixelsSize = component.Size.ToPixels(resolution);

        // Keep the existing child-rect arrangement, just inside the new box (proportionally rescaled onto the new extents).
        GaugeEditor.ReflowComponentChildren(component, oldPixelsSize, newPixelsSize);

        // Component pivot / anchor / offset position within the parent are unchanged (they're independent UVs), so the composed layout just re-fits the new extents. Rebuild the cached canvas transform.
        component.Canvas.EditorRebuildTransform();
    }

    private static void SetComponentAnchor(GaugeComponent component, float2 newAnchorUv) => component.SnapAnchor(newAnchorUv);

    private static void SetComponentPivot(GaugeComponent component, float2 newPivotUv) => component.SnapPivot(newPivotUv);

    private static void SetCanvasAnchor(GaugeCanvas canvas, float2 newAnchorUv) => canvas.SnapAnchor(newAnchorUv);

    private static void SetCanvasPivot(GaugeCanvas canvas, float2 newPivotUv) => canvas.SnapPivot(newPivotUv);

    private static readonly StringEnumCollection<AlignEdge> AlignEdges = new(true);

    /// <summary>
    /// Draws the "Align Selected to" submenu; each entry aligns all members of a multi-selection to the selection's combined screen rect.
    /// </summary>
    private static void DrawAlignSubmenu(MultiTarget multi)
    {
        if (!ImGui.BeginMenu("Align Selected to"u8))
            return;

        foreach (var edge in AlignEdges.Values)
        {
            if (ImGui.MenuItem(AlignEdges.GetName(edge)))
                AlignMulti(multi, edge);
        }

        ImGui.EndMenu();
    }

    /// <summary>
    /// Aligns all members of a multi-selection to an edge (or the horizontal/vertical centre) of the selection's combined screen rect.
    /// </summary>
    private static void AlignMulti(MultiTarget multi, AlignEdge edge)
    {
        // Both the combined rect and every member's rect are captured before anything moves.
        // Moving one member, such as a component that carries rects, can shift another member's
        // screen rect, and every member must align to the original group bounds.
        var target = multi.GetScreenRect();
        var item = new (EditorTarget t, float4 rect)[multi.Count];
        for (var i = 0; i < multi.Count; i++)
            item[i] = (multi.Members[i], multi.Members[i].GetScreenRect());

        foreach (var (m, r) in item)
        {
            var delta = edge switch
            {
                AlignEdge.Left => new float2(target.X - r.X, 0f),
                AlignEdge.Right => new float2(target.Z - r.Z, 0f),
                AlignEdge.Top => new float2(0f, target.Y - r.Y),
                AlignEdge.Bottom => new float2(0f, target.W - r.W),
                AlignEdge.Horizontal => new float2(((target.X + target.Z) * 0.5f) - ((r.X + r.Z) * 0.5f), 0f),
                AlignEdge.Vertical => new float2(0f, ((target.Y + target.W) * 0.5f) - ((r.Y + r.W) * 0.5f)),
                _ => new float2(0f, 0f),
            };
            // Members already on the line are not touched, which avoids a needless reload of
            // components.
            if (delta.X != 0f || delta.Y != 0f)
                ApplyPixelOffset(m, delta);
        }

        multi.Canvas.EditorRebuildTransform();
    }

    private static readonly StringEnumCollection<RelativePoint> RelativePoints = new(true);

    /// <summary>
    /// Indexed by (int)RelativePoint, so the order of these nine UVs must match the RelativePoint
    /// declaration order exactly. For example, Center is the fifth member (value 4) and maps to
    /// (0.5, 0.5). Reordering either list makes the snap menus land on the wrong point.
    /// </summary>
    private static readonly float2[] RelativePointUVs =
    [
        new(0f, 0f),
        new(0.5f, 0f),
        new(1f, 0f),
        new(0f, 0.5f),
        new(0.5f, 0.5f),
        new(1f, 0.5f),
        new(0f, 1f),
        new(0.5f, 1f),
        new(1f, 1f),
    ];

    /// <summary>
    /// Generic 3×3 cardinal submenu: a branch holding nine direction entries (TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight) the caller's <paramref name="apply"/> can snap anchor or pivot to. Reused for both the component and the canvas right-click menu.
    /// </summary>
    private static void DrawCardinalSubmenu<T>(ImString label, T component, Action<T, float2> apply) where T : GaugeBase
    {
        if (!ImGui.BeginMenu(label))
            return;

        foreach (var dir in RelativePoints.Values)
        {
            if (ImGui.MenuItem(RelativePoints.GetName(dir)))
                apply(component, RelativePointUVs[(int)dir]);
        }

        ImGui.EndMenu();
    }

    /// <summary>
    /// Deep copy by XML round-trip of the runtime type, so subclass fields are kept. The clone is
    /// not loaded or cached; callers run OnDataLoad and UpdateCache themselves.
    /// </summary>
    private static GaugeRectReference CloneRect(GaugeRectReference rect)
    {
        var serializer = new XmlSerializer(rect.GetType());
        using var serMs = new MemoryStream();
        XmlHelper.SerializeWithoutNaN(serializer, rect, serMs);
        // Rewound so Deserialize reads from the start of what was just written.
        serMs.Position = 0;
        // A null result throws rather than inserting a null rect into a component.
        return serializer.Deserialize(serMs) as GaugeRectReference
               ?? throw new NullReferenceException($"deserialization of {rect.ClassName} returned null");
    }

    private static void CopyCanvasXml(GaugeCanvas canvas)
    {
        var serializer = new XmlSerializer(typeof(GaugeCanvas));
        using var ms = new MemoryStream();
        // OnSerialized runs on every component before the canvas is written, matching the
        // single-component copy below.
        foreach (var component in canvas.Components)
            component.OnSerialized();
        var bytes = XmlHelper.SerializeWithoutNaN(serializer, canvas, ms).ToArray();
        ImGui.SetClipboardText(System.Text.Encoding.UTF8.GetString(bytes));
        DefaultCategory.Log.Info($"copied canvas '{canvas.Id}' to clipboard");
    }

    private static void CopyComponentXml(GaugeComponent component)
    {
        var serializer = new XmlSerializer(typeof(GaugeComponent));
        using var ms = new MemoryStream();
        component.OnSerialized();
        var bytes = XmlHelper.SerializeWithoutNaN(serializer, component, ms).ToArray();
        ImGui.SetClipboardText(System.Text.Encoding.UTF8.GetString(bytes));
        DefaultCategory.Log.Info($"copied component '{component.Name}' to clipboard");
    }

    /// <summary>
    /// Edges for the "Align Selected to" submenu: the shared left/right/top/bottom edge or the shared horizontal/vertical centre of the selection's combined screen rect.
    /// </summary>
    [StringEnum]
    private enum AlignEdge
    {
        Left,
        Right,
        Horizontal,
        Top,
        Bottom,
        Vertical,
    }

    /// Nine points keyed UV (0,0) TL … (1,1) BR
    [StringEnum]
    private enum RelativePoint
    {
        /// <summary>
        /// Declaration order is load-bearing: each value is used as an index into RelativePointUVs,
        /// so members cannot be reordered or inserted without editing that array too.
        /// </summary>
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
    }

}
