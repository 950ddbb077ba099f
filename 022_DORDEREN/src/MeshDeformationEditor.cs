/*
 * An ImGui debug window that edits the shared dent-deformation settings in FxDeformation.Shared
 * while the game runs. Each control is highlighted when its value differs from a snapshot taken
 * the first time the window is drawn. Draw is the entry point: it returns at once unless
 * ShowEditor is set, and the window's close button clears ShowEditor through the ref passed to
 * ImGui.Begin. DrawContents binds its sliders and checkboxes to the shared fields by reference, so
 * a change takes effect as soon as it is made, with no apply step. The window also shows hit
 * counters, a footprint-visualisation toggle, and buttons that add a test dent to, or clear dents
 * from, the controlled vehicle's dentable parts.
 */
using System;
using System.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public static class MeshDeformationEditor
{
    /// <summary>
    /// Read at the top of Draw and cleared by the window's close button through the ref given to
    /// ImGui.Begin.
    /// </summary>
    public static bool ShowEditor;

    /// <summary>
    /// Bound to the "Draw dent footprints" checkbox; nothing here resets it when the window closes,
    /// so it keeps its value.
    /// </summary>
    public static bool ShowDentVolumes;

    /// <summary>
    /// Seed 1 means the sequence of test-dent part choices repeats from run to run for the same
    /// sequence of clicks.
    /// </summary>
    private static readonly Random _rng = new(1);
    private static readonly float4 WARN = new(1f, 0.75f, 0.3f, 1f);
    /// <summary>
    /// DrawRing writes RING_SEGMENTS + 1 vertices, so the last vertex lands back on the first at
    /// angle 2π and closes the circle.
    /// </summary>
    private const int RING_SEGMENTS = 24;
    private static readonly byte4 FootprintColor = Color.Cyan.AsByte4;
    private static readonly byte4 SphereColor = DORDERENColor.Xkcd.DustyBlue;
    private static readonly byte4 DepthColor = DORDERENColor.Orange;

    public static void Draw()
    {
        if (!ShowEditor)
        {
            return;
        }

        var initialSize = new float2(560, 0);
        // FirstUseEver applies this size only when the window has no size yet; a height of 0 asks
        // ImGui to auto-fit that axis.
        ImGui.SetNextWindowSize(in initialSize, ImGuiCond.FirstUseEver);
        if (ImGui.Begin("Mesh Deformation Editor"u8, ref ShowEditor))
        {
            DrawContents();
        }

        // Begin must always be paired with End, even when Begin returns false because the window
        // is collapsed.
        ImGui.End();
    }

    // Defaults captured the first time the window is drawn, so the changed-value highlights compare against them.
    private static Baseline? _baseline;

    private static void DrawContents()
    {
        // The ??= captures the snapshot once; later frames keep comparing against the first-frame
        // values even after the user edits them.
        _baseline ??= Baseline.Capture();
        // A ref into the shared parameters, so every slider bound to field writes straight into
        // FxDeformation.Shared.Params.
        ref var field = ref FxDeformation.Shared.Params;
        var defaults = _baseline.Value;

        ImGuiHelper.BeginColumns(2, borders: false);
        // The third argument marks the control as changed when the live value differs from the
        // baseline, which drives the highlight.
        ImGuiHelper.DrawCheckbox("Impact dents"u8,
            ref FxDeformation.Shared.Enabled, FxDeformation.Shared.Enabled != defaults.Enabled);
        ImGuiHelper.DrawTooltip(
            "Master switch for gameplay dents. The graphics setting 'Impact Dents' must also be on for parts to render dented."u8,
            ImGuiDorderenEx.IsItemHovered);
        ImGuiHelper.EndColumns();
        // The gameplay switch and the graphics setting are independent, so the warning shows
        // whenever the graphics one is off, regardless of the checkbox.
        if (!GameSettings.Current.Graphics.VesselDeformation)
        {
            ImGui.TextColored(in WARN, "Graphics setting 'Impact Dents' is off: parts render undented"u8);
        }

        ImGui.SeparatorText("Impact -> dent"u8);
        ImGuiHelper.BeginColumns(2, borders: false);
        ImGuiHelper.DrawSliderFloat("Pressure threshold"u8, ref FxDeformation.Shared.PressureThresholdFraction,
            FxDeformation.Shared.PressureThresholdFraction != defaults.PressureThresholdFraction,
            0f, 0.5f, "%.3f x tolerance",
            "Fraction of the part's crash tolerance a contact step must reach to leave a dent. Below it, pad settling and gentle docking leave no mark.");
        ImGuiHelper.DrawSliderFloat("Depth at crash tolerance"u8, ref FxDeformation.Shared.DepthPerToleranceFraction,
            FxDeformation.Shared.DepthPerToleranceFraction != defaults.DepthPerToleranceFraction,
            0.005f, 0.3f, "%.3f x radius",
            "Dent depth, as a fraction of the scale radius, when a step's pressure equals the crash tolerance. Scales linearly below that.");
        ImGuiHelper.DrawSliderFloat("Max dent depth"u8, ref FxDeformation.Shared.MaxDepthFraction,
            FxDeformation.Shared.MaxDepthFraction != defaults.MaxDepthFraction,
            0.005f, 0.4f, "%.3f x radius",
            "Ceiling repeated hits on one spot saturate toward, as a fraction of the scale radius. Above the single-hit depth, so only merging reaches it.");
        ImGuiHelper.DrawSliderFloat("Radius scale"u8, ref FxDeformation.Shared.RadiusScale,
            FxDeformation.Shared.RadiusScale != defaults.RadiusScale,
            0.25f, 4f, "%.2f x sqrt(area/pi)",
            "Footprint radius is this many times the contact patch's equivalent radius, sqrt(area / pi), before clamping.");
        ImGuiHelper.DrawSliderFloat("Min radius"u8, ref FxDeformation.Shared.MinRadiusFraction,
            FxDeformation.Shared.MinRadiusFraction != defaults.MinRadiusFraction,
            0.02f, 0.5f, "%.3f x radius", "Smallest footprint, as a fraction of the scale radius.");
        ImGuiHelper.DrawSliderFloat("Max radius"u8, ref FxDeformation.Shared.MaxRadiusFraction,
            FxDeformation.Shared.MaxRadiusFraction != defaults.MaxRadiusFraction,
            0.05f, 0.9f, "%.3f x radius",
            "Largest footprint, as a fraction of the scale radius. A footprint this size routinely reaches the neighbouring part.");
        // Keeps the minimum radius no greater than the maximum by raising the maximum. For
        // example, min 0.3 and max 0.2 becomes max 0.3. Lowering the minimum never changes the
        // maximum.
        if (FxDeformation.Shared.MinRadiusFraction > FxDeformation.Shared.MaxRadiusFraction)
        {
            FxDeformation.Shared.MaxRadiusFraction = FxDeformation.Shared.MinRadiusFraction;
        }
        ImGuiHelper.DrawSliderFloat("Part radius influence"u8, ref FxDeformation.Shared.PartRadiusInfluence,
            FxDeformation.Shared.PartRadiusInfluence != defaults.PartRadiusInfluence,
            0f, 1f, "%.2f",
            "What the 'x radius' fractions above are fractions of. 1 = the part's own radius, so dents scale with whatever they land on. 0 = the fixed reference radius, so a given impact leaves the same size dent on a strut as on a tank. Between the two lerps.");
        ImGuiHelper.DrawSliderFloat("Reference radius"u8, ref FxDeformation.Shared.ReferenceRadiusMetres,
            FxDeformation.Shared.ReferenceRadiusMetres != defaults.ReferenceRadiusMetres,
            0.1f, 10f, "%.2f m", "The fixed radius that 'part radius influence' lerps toward at 0. Unused at influence 1.");
        ImGuiHelper.EndColumns();

        ImGui.SeparatorText("Field"u8);
        ImGuiHelper.BeginColumns(2, borders: false);
        ImGuiHelper.DrawSliderFloat("Depth scale"u8, ref field.DepthScale,
            field.DepthScale != defaults.Params.DepthScale,
            0f, 3f, "%.2f x",
            "Live multiplier on every stored dent's depth. Above the slope budget it is cancelled by the safety scale - widen dents to go deeper instead.");
        ImGuiHelper.DrawSliderFloat("Max slope"u8, ref field.MaxSlope,
            field.MaxSlope != defaults.Params.MaxSlope,
            0.1f, 0.95f, "%.2f",
            "Lipschitz bound on the displacement field. Below 1 the deformation is injective: nothing can pass through anything, however deep the dents.");
        ImGuiHelper.DrawSliderFloat("Min inward component"u8, ref field.MinInwardComponent,
            field.MinInwardComponent != defaults.Params.MinInwardComponent,
            0f, 1f, "%.2f",
            "Glancing contacts are rotated toward the surface's inward normal until their inward component reaches this. A sideways push shears the skin instead of denting it.");
        ImGuiHelper.EndColumns();

        ImGui.SeparatorText("Discretisation guard"u8);
        ImGuiHelper.BeginColumns(2, borders: false);
        ImGuiHelper.DrawSliderFloat("Chord factor"u8, ref field.ChordFactor,
            field.ChordFactor != defaults.Params.ChordFactor,
            0f, 0.05f, "%.4f m^2",
            "How big the triangles are: min(R, h)^2 / 2 of the coarsest triangle a dent lands on. The slope bound keeps the smooth field injective, but the mesh is flat triangles; this and 'min gap' bound how far a triangle's chord may stray from it. Either at 0 turns the guard off.");
        ImGuiHelper.DrawSliderFloat("Min gap"u8, ref field.MinGap,
            field.MinGap != defaults.Params.MinGap,
            0f, 0.5f, "%.3f m",
            "How thin the walls are: the smallest distance from a skin to whatever sits behind it. Either this or 'chord factor' at 0 turns the guard off.");
        ImGuiHelper.EndColumns();
        // The guard counts as armed only when both chord factor and min gap are positive, which
        // matches both tooltips.
        if (field.ChordFactor > 0f && field.MinGap > 0f)
        {
            // The cap is 0.5 × (1 − MaxSlope) × MinGap. For example, a slope of 0.8 and a gap of
            // 0.1 m give 0.5 × 0.2 × 0.1 = 0.01 m. The cap shrinks toward zero as MaxSlope nears
            // 1.
            ImGui.TextColored(in WARN,
                $"Armed: chord error capped at {0.5f * (1f - field.MaxSlope) * field.MinGap:0.###} m, so dents on coarse meshes will be shallower.");
        }
        else
        {
            ImGui.TextDisabled("Off: slope budget only. Thin, coarsely-meshed walls may show chords crossing."u8);
        }

        ImGui.SeparatorText("Counters"u8);
        ImGui.Text(
            $"Hits reported {FxDeformation.Shared.TotalReported}   added {FxDeformation.Shared.TotalAdded}   merged {FxDeformation.Shared.TotalMerged}   dropped {FxDeformation.Shared.TotalDropped}");
        if (ImGuiHelper.DrawButton("Reset counters"u8))
        {
            // Only the displayed totals are zeroed; the dents already stored on parts are left as
            // they are.
            FxDeformation.Shared.TotalReported = 0;
            FxDeformation.Shared.TotalAdded = 0;
            FxDeformation.Shared.TotalMerged = 0;
            FxDeformation.Shared.TotalDropped = 0;
        }
        ImGuiHelper.DrawTooltip(
            "'Dropped' means a hit arrived with no slope budget left where it landed."u8,
            ImGuiDorderenEx.IsItemHovered);

        ImGui.SeparatorText("Visualisation"u8);
        ImGuiHelper.BeginColumns(2, borders: false);
        // Passing ShowDentVolumes as the changed flag highlights the checkbox whenever it is on,
        // instead of comparing it with the baseline.
        ImGuiHelper.DrawCheckbox("Draw dent footprints"u8, ref ShowDentVolumes, ShowDentVolumes);
        ImGuiHelper.DrawTooltip(
            "Every dent on every vehicle in view, from the same vehicle-space dents the shader reads. Cyan ring = footprint radius on the surface, blue closes the sphere, orange spike = push direction with the dent's depth as its length. Stays on with this window closed, but hides with the rest of the UI."u8,
            ImGuiDorderenEx.IsItemHovered);
        ImGuiHelper.EndColumns();

        ImGui.SeparatorText("Controlled vehicle"u8);
        var vehicle = Program.ControlledVehicle;
        // The early return skips only the vehicle section, because everything after this point
        // needs a live vehicle.
        if (vehicle is null || vehicle.IsDisposed)
        {
            ImGui.TextDisabled("No controlled vehicle"u8);
            return;
        }

        var dentables = vehicle.Parts.Modules.Get<FxDeformation>();
        var dentable = 0;
        var dentCount = 0;
        // One pass counts the dentable parts and sums their dents for the summary line.
        foreach (var deformation in dentables)
        {
            dentable++;
            dentCount += deformation.DentCount;
        }
        ImGui.Text($"{vehicle.Id}: {dentable} dentable parts, {dentCount} dents");

        if (ImGuiHelper.DrawButton("Add test dent"u8))
        {
            // Picks an index in [0, dentable). For example, 3 parts give 0, 1 or 2. With no
            // dentable parts the target is −1, which no index matches, so the click does nothing.
            var target = dentable > 0 ? _rng.Next(dentable) : -1;
            var index = 0;
            foreach (var deformation in dentables)
            {
                // index++ compares before incrementing, so the first part enumerated is index 0,
                // matching the range Next produced.
                if (index++ == target)
                {
                    deformation.DebugImpact(_rng);
                    break;
                }
            }
        }
        ImGuiHelper.DrawTooltip(
            "A dent at the current depth and radius settings, at a random point on a random dentable part's bounds, pushed toward its centre. Bypasses the contact path, so it lands on parts that have no collider too."u8,
            ImGuiDorderenEx.IsItemHovered);

        // Places the Clear button on the same row as the Add button.
        ImGui.SameLine();
        if (ImGuiHelper.DrawButton("Clear all dents"u8))
        {
            foreach (var deformation in dentables)
            {
                deformation.ClearDents();
            }
        }
        ImGuiHelper.DrawTooltip("Removes every dent on the controlled vehicle."u8,
            ImGuiDorderenEx.IsItemHovered);
    }

    // One closed circle around center in the plane spanned by axisA and axisB, drawn as an orbit line.
    private static void DrawRing(Viewport viewport, double3 center, double3 axisA, double3 axisB, float radius,
        byte4 color)
    {
        // The line buffers live on the stack for this call only; one extra slot holds the closing
        // vertex.
        Span<float3> vertices = stackalloc float3[RING_SEGMENTS + 1];
        Span<byte4> colors = stackalloc byte4[RING_SEGMENTS + 1];
        for (var index = 0; index <= RING_SEGMENTS; index++)
        {
            // The angle runs from 0 at index 0 to 2π at index RING_SEGMENTS, repeating the start
            // point.
            var angle = index / (double)RING_SEGMENTS * (Math.PI * 2.0);
            // The point is computed in double precision and packed to float only at the end. The
            // ring is a true circle only when axisA and axisB are orthonormal.
            vertices[index] = float3.Pack(
                center + (axisA * Math.Cos(angle) + axisB * Math.Sin(angle)) * radius);
            colors[index] = color;
        }

        OrbitLinePass.AddLineVertices(viewport, vertices, colors);
        // Ends the line strip so the next ring does not join onto this one.
        OrbitLinePass.AddLineEnd(viewport);
    }

    // Any orthonormal pair in the plane normal to n.
    private static void PerpendicularBasis(double3 n, out double3 u, out double3 v)
    {
        // The helper axis is chosen far from parallel to n, so the cross product does not collapse
        // toward zero; the Y axis is used when |n.X| ≥ 0.9.
        var helper = Math.Abs(n.X) < 0.9 ? new double3(1, 0, 0) : new double3(0, 1, 0);
        u = double3.Normalize(double3.Cross(n, helper));
        // v is unit length and orthogonal to both n and u only when n itself is unit length.
        v = double3.Cross(n, u);
    }

    /// <summary>
    /// Holds one baseline value for each highlighted control in DrawContents, including the field
    /// parameters read through field.
    /// </summary>
    private struct Baseline
    {
        public bool Enabled;
        public float PressureThresholdFraction;
        public float DepthPerToleranceFraction;
        public float MaxDepthFraction;
        public float RadiusScale;
        public float MinRadiusFraction;
        public float MaxRadiusFraction;
        public float PartRadiusInfluence;
        public float ReferenceRadiusMetres;
        public Deformation.DentFieldParams Params;

        public static Baseline Capture() => new()
        {
            Enabled = FxDeformation.Shared.Enabled,
            PressureThresholdFraction = FxDeformation.Shared.PressureThresholdFraction,
            DepthPerToleranceFraction = FxDeformation.Shared.DepthPerToleranceFraction,
            MaxDepthFraction = FxDeformation.Shared.MaxDepthFraction,
            RadiusScale = FxDeformation.Shared.RadiusScale,
            MinRadiusFraction = FxDeformation.Shared.MinRadiusFraction,
            MaxRadiusFraction = FxDeformation.Shared.MaxRadiusFraction,
            PartRadiusInfluence = FxDeformation.Shared.PartRadiusInfluence,
            ReferenceRadiusMetres = FxDeformation.Shared.ReferenceRadiusMetres,
            Params = FxDeformation.Shared.Params
        };
    }
}
