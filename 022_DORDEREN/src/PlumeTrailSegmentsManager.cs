/*
 * Runs the plume trail pipeline for each frame. One segment store and one settings object are
 * shared by an emitter tracker, a maintenance pass and an upload builder, and a debug window edits
 * those settings. A frame runs BeginFrame, then SubmitEmitter for each emitter, then EndFrame, and
 * only after that the copy and debug-line calls. This lets uploads read the state left by
 * maintenance, emitter finalization and LOD advancement. The copy and debug calls forward to the
 * upload builder, and Clear resets all four helpers. Most window controls bind to settings fields
 * by ref, so an edit applies the next time a helper reads that field.
 */
using System;
using System.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public class PlumeTrailSegmentsManager
{
    /// <summary>
    /// Picks which of ShouldRenderLines and ShouldRenderVolumetric can be true. Both are false
    /// whenever plume trails are turned off in game settings.
    /// </summary>
    public enum PlumeTrailRenderMode
    {
        Lines,
        Volumetric
    }

    /// <summary>
    /// All three helpers are built in the constructor over the same _store and _settings instances.
    /// Work done by one helper is therefore visible to the others within the frame.
    /// </summary>
    private readonly PlumeTrailEmitterTracker _emitterTracker;
    private readonly PlumeSegmentMaintenance _maintenance;
    private readonly PlumeTrailUploadBuilder _uploadBuilder;

    /// <summary>
    /// Passed by ref as the ImGui window's open flag, so closing the window sets it false. OnDrawUi
    /// draws nothing while it is false.
    /// </summary>
    public bool ShowWindow;
    public bool ShouldRenderLines => GameSettings.ShowPlumeTrails() && RenderMode == PlumeTrailRenderMode.Lines;
    public bool ShouldRenderVolumetric => GameSettings.ShowPlumeTrails() && RenderMode == PlumeTrailRenderMode.Volumetric;
    /// <summary>
    /// Starts as Volumetric. The "Volumetric renderer" checkbox switches between the two modes.
    /// </summary>
    public PlumeTrailRenderMode RenderMode = PlumeTrailRenderMode.Volumetric;
    private readonly PlumeTrailSettings _settings = new();
    private readonly PlumeSegmentStore _store = new();

    /// <summary>
    /// Field initializers run before this body, so _store and _settings already exist when they are
    /// handed to the helpers.
    /// </summary>
    public PlumeTrailSegmentsManager()
    {
        _emitterTracker = new PlumeTrailEmitterTracker(_store, _settings);
        _maintenance = new PlumeSegmentMaintenance(_store, _settings);
        _uploadBuilder = new PlumeTrailUploadBuilder(_store, _settings);
    }

    /// <summary>
    /// Starts a stable-world frame. Spatial queries, lifetime clipping, LOD advancement,
    /// emitter observations, and upload construction must all observe the same segment state.
    /// </summary>
    public void BeginFrame()
    {
        // The store and tracker are reset before maintenance runs, so maintenance works on this
        // frame's state rather than leftovers from the last one.
        _store.ResetForFrame();
        _emitterTracker.ResetForFrame();
        // Maintenance gets a timing profile built now from the universe clock and the current
        // settings.
        _maintenance.Run(_settings.CreateTimingProfile());
    }

    /// <summary>
    /// Call after BeginFrame and before EndFrame, because EndFrame finalizes the tracker's frame.
    /// </summary>
    public void SubmitEmitter(
        PlumeTrailEmitterState emitter,
        Celestial parent,
        double3 positionCcf,
        float initialRadius,
        float expandedRadius,
        bool isActive)
    {
        _emitterTracker.SubmitEmitter(emitter, parent, positionCcf, initialRadius, expandedRadius, isActive);
    }

    /// <summary>Completes the per-frame guaranteed tracker evaluations before rendering.</summary>
    public void EndFrame(Celestial lodParent)
    {
        // Tracker finalization comes before LOD advancement, so the LOD snapshot follows every
        // mutation made during the frame.
        _emitterTracker.FinalizeFrame();
        _uploadBuilder.AdvanceLod(lodParent);
    }

    /// <summary>
    /// Fills destination from index 0 and returns how many entries were written. Returns zero when
    /// the parent has no segments.
    /// </summary>
    public int CopySegmentsTo(
        TrailSegmentData[] destination,
        Celestial parent,
        double3 cameraPositionCcf,
        double maxDistance,
        double lodProjectionScale,
        double3 parentPositionEgo,
        doubleQuat ccf2Cce)
    {
        return _uploadBuilder.CopySegmentsTo(
            destination, parent, cameraPositionCcf, maxDistance, lodProjectionScale, parentPositionEgo, ccf2Cce);
    }

    /// <summary>
    /// Writes from startIndex and returns only the number added. Several calls can fill consecutive
    /// ranges of one array by adding each result to startIndex.
    /// </summary>
    public int CopyShadowSegmentsTo(
        TrailSegmentData[] destination,
        int startIndex,
        Celestial parent,
        ReadOnlySpan<doublePlane> planesCcf,
        double padding,
        double3 parentPositionEgo,
        doubleQuat ccf2Cce)
    {
        return _uploadBuilder.CopyShadowSegmentsTo(destination, startIndex, parent, planesCcf, padding, parentPositionEgo, ccf2Cce);
    }

    public void RenderDebugLines(Viewport viewport, Celestial parent)
    {
        // Draws only in Lines mode with trails shown. A null parent returns here before the
        // builder looks it up.
        if (!ShouldRenderLines || parent == null) return;
        _uploadBuilder.RenderDebugLines(viewport, parent);
    }

    /// <summary>
    /// Resets the builder, the store, the maintenance counters and the tracker. The window's Reset
    /// button calls this.
    /// </summary>
    public void Clear()
    {
        _uploadBuilder.Clear();
        _store.Clear();
        _maintenance.ResetStats();
        _emitterTracker.Clear();
    }

    /// <summary>
    /// Draws the trail debug window.
    /// </summary>
    public void OnDrawUi(Action? drawRendererSettings = null)
    {
        if (!ShowWindow) return;
        ImGuiWindowFlags window = ImGuiWindowFlags.NoCollapse;
        ImGui.SetNextWindowSize(new float2(760, 620), ImGuiCond.Appearing);
        // ImGui needs End after every Begin, even when Begin returns false because the window is
        // collapsed or hidden, so End runs before returning.
        if (!ImGui.Begin("Plume Trails"u8, ref ShowWindow, window))
        {
            ImGui.End();
            return;
        }

        // DefaultOpen makes every section start expanded the first time it is shown.
        ImGuiTreeNodeFlags expanded = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;
        if (ImGui.CollapsingHeader("Controls"u8, expanded))
        {
            ImGuiHelper.BeginColumns(2, false);
            // The checkbox needs a ref bool, so the mode is mirrored into a local. RenderMode
            // changes only when the checkbox reports an edit.
            bool volumetric = RenderMode == PlumeTrailRenderMode.Volumetric;
            if (ImGuiHelper.DrawCheckbox("Volumetric renderer"u8, ref volumetric, false))
                RenderMode = volumetric ? PlumeTrailRenderMode.Volumetric : PlumeTrailRenderMode.Lines;
            if (ImGui.Button("Reset"u8)) Clear();
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Status"u8, expanded))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawTextWidget("Segments"u8, _store.SegmentCount.ToString(), 18);
            ImGuiHelper.DrawTextWidget("Segments saved by merging"u8, _maintenance.SegmentsSavedByMerging.ToString(), 18);
            ImGuiHelper.DrawTextWidget("LOD selected segments"u8, _uploadBuilder.LodSelectedSegmentCount.ToString(), 18);
            ImGuiHelper.DrawTextWidget("Segments not yet in LOD"u8, _uploadBuilder.NonLodSegmentCount.ToString(), 18);
            ImGuiHelper.DrawTextWidget("Configured emitters"u8, _emitterTracker.ConfiguredEmitterCount.ToString(), 18);
            ImGuiHelper.DrawTextWidget("Active emitters"u8, _emitterTracker.ActiveEmitterCount.ToString(), 18);
            DrawEmitterGroupStats();
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Segment Creation"u8, expanded))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("Initial min distance"u8, ref _settings.InitialSegmentMinimumDistance, false, 0.001f, 1000f);
            ImGuiHelper.DrawFloat("Minimum distance"u8, ref _settings.MinimumDistance, false, 0.01f, 1000f);
            // The angle goes through a local and the property setter, because a property cannot be
            // passed by ref. The setter is also what recomputes AngleThresholdDot.
            float angleDegrees = _settings.AngleThresholdDegrees;
            if (ImGuiHelper.DrawFloat("Angle threshold"u8, ref angleDegrees, false, 0f, 180f))
                _settings.AngleThresholdDegrees = angleDegrees;
            ImGuiHelper.DrawFloat("Max segment length"u8, ref _settings.MaxSegmentLength, false, 0.001f, 100000f);
            ImGuiHelper.DrawInt("Maintenance junctions/frame"u8, ref _settings.MaintenanceJunctionsPerFrame, false, 0, 100000);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Emitter Grouping"u8, expanded))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("Handoff expansion fraction"u8, ref _settings.GroupPlumeHandoffExpansionFraction, false, 0f, 0.999f);
            ImGuiHelper.DrawFloat("Individual overlap fraction"u8, ref _settings.GroupPlumeHandoffOverlapFraction, false, 0f, 4f);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Segment LOD"u8, expanded))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawCheckbox("Enabled"u8, ref _settings.EnableSegmentLod, false);
            // -1 leaves the LOD level automatic; 0 to 14 forces a fixed level.
            ImGuiHelper.DrawInt("Forced level (-1 automatic)"u8, ref _settings.ForcedSegmentLodLevel, false, -1, 14);
            ImGuiHelper.DrawFloat("Pixel error"u8, ref _settings.SegmentLodPixelError, false, 0f, 16f);
            ImGuiHelper.DrawFloat("Maximum fade error"u8, ref _settings.SegmentLodMaximumFadeError, false, 0f, 1f);
            ImGuiHelper.DrawInt("Maximum automatic level"u8, ref _settings.SegmentLodMaximumLevel, false, 0, 14);
            ImGuiHelper.EndColumns();
        }

        if (ImGui.CollapsingHeader("Wind"u8, expanded))
        {
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawFloat("Wind speed"u8, ref _settings.WindSpeed, false, 0f, 10000f);
            ImGuiHelper.DrawFloat("Wind noise scale"u8, ref _settings.WindNoiseScale, false, 0.00000001f, 1f);
            ImGuiHelper.DrawFloat("Same-altitude multiplier"u8, ref _settings.WindSameAltitudeNoiseMultiplier, false, 0f, 100f);
            ImGuiHelper.DrawFloat("Altitude multiplier"u8, ref _settings.WindAltitudeNoiseMultiplier, false, 0f, 100f);
            ImGuiHelper.EndColumns();
        }

        // This section appears only when a callback was supplied and the volumetric mode is
        // active. The callback's widgets are indented 20 pixels and the indent is undone
        // afterwards.
        if (drawRendererSettings != null && RenderMode == PlumeTrailRenderMode.Volumetric &&
            ImGui.CollapsingHeader("Volumetric Rendering"u8, expanded))
        {
            ImGui.Indent(20f);
            drawRendererSettings();
            ImGui.Unindent(20f);
        }

        // Closes the window on the path where Begin returned true.
        ImGui.End();
    }

    /// <summary>
    /// Opens no window of its own, so it must run inside an ImGui window the caller has already
    /// begun.
    /// </summary>
    public void OnDrawProfileUi()
    {
        ImGuiHelper.DrawFloat("Segment lifetime"u8, ref _settings.SegmentLifetimeSeconds, false, 0.001f, 10000f);
        ImGuiHelper.DrawFloat("expansionTime"u8, ref _settings.ExpansionTimeSeconds, false, 0.001f, 10000f);
    }

    /// <summary>
    /// Reads grouping and group-cursor statistics from the tracker. It draws into the two-column
    /// layout that the Status section has already opened.
    /// </summary>
    private void DrawEmitterGroupStats()
    {
        PlumeEmitterGrouping grouping = _emitterTracker.Grouping;
        ImGuiHelper.DrawTextWidget("Emitter groups"u8, grouping.EmitterGroupCount.ToString(), 18);
        ImGuiHelper.DrawTextWidget("Grouped emitters"u8, grouping.GroupedEmitterCount.ToString(), 18);
        ImGuiHelper.DrawTextWidget("Largest group"u8, grouping.LargestEmitterGroupSize.ToString(), 18);
        // "N2" shows the fractions with two decimals.
        ImGuiHelper.DrawTextWidget("Join radius fraction"u8, grouping.GroupJoinRadiusFraction.ToString("N2"), 18);
        ImGuiHelper.DrawTextWidget("Split radius fraction"u8, grouping.GroupSplitRadiusFraction.ToString("N2"), 18);
        ImGuiHelper.DrawTextWidget("Group cursors"u8, _emitterTracker.GroupCursors.ActiveGroupCursorCount.ToString(), 18);
        ImGuiHelper.DrawTextWidget(
            "Group segments/frame"u8,
            _emitterTracker.GroupCursors.GroupSegmentsCreatedThisFrame.ToString(),
            18);
    }
}
