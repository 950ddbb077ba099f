/*
 * Draws the screen markers for one patched-conic segment and reports whether the mouse is over any
 * of them. The orbit's own markers are limited to the patch's true-anomaly range. The patch then
 * adds sphere-of-influence crossing markers, an impact cross, a ghost sphere for the encounter
 * body and, if a target is set, closest-approach carets with labels. All hover tests measure pixel
 * distance to the mouse and are combined with a non-short-circuit |=, so every marker is still
 * drawn after one is found hovered.
 */
using System;
using Ellatix.ImGuiApi;

namespace DORDEREN;

public partial class PatchedConic
{
    /// <summary>
    /// Hover radius in pixels. A marker counts as hovered when the mouse is at most this far from
    /// its centre.
    /// </summary>
    private const float MARKER_HOVER_RADIUS = 8f;

    /// <summary>
    /// The patch's markers in the view: its apsides when they fall inside it, filled and hollow
    /// circles where it enters and leaves a sphere of influence, a cross at an impact, the
    /// encounter's ghost sphere and, when asked, its closest approaches to the target with their
    /// countdowns. Reports whether the cursor is over one of its markers.
    /// </summary>
    public bool DrawUi(Viewport viewport, Astronomical.UiContext uiContext, int patchIndex, PatchedConic? beforePatch, PatchedConic? afterPatch,
        bool drawDangerMarkers = true, bool forceMarkerLabels = false, bool tintDanger = false, bool drawClosestApproaches = true)
    {
        // Hidden patches and those the astronomical check rejects draw nothing and are never
        // reported as hovered.
        if (HidePatch || !Astronomical.ShouldDrawUiOrLines(PrimaryBody, viewport, Orbit))
            return false;

        var camera = viewport.GetCamera();
        var context = new MarkerDrawContext { drawList = ImGuiHelper.GetOverlayDrawList(viewport), viewportPos = viewport.Position };
        var mouse = ImGui.GetMousePos();
        var parentEgo = camera.GetPositionEgo(PrimaryBody);
        var color = tintDanger ? FlightPlan.TintDanger(PatchColor) : PatchColor;
        var hovered = false;

        // A point on the orbit is placed by adding its position relative to the primary body to
        // the body's ego position, then projecting that to the screen.
        float2 Screen(TrueAnomaly ta) => camera.EgoToScreen(parentEgo + Orbit.GetPositionCce(ta));
        bool IsOnScreen(float2 screen) => !float.IsNaN(screen.X) && !float.IsNaN(screen.Y);
        // Marker positions are relative to the viewport and the mouse position is not, so the
        // viewport origin is added before measuring the distance.
        bool IsHovered(float2 screen) => float2.Distance(context.viewportPos + screen, mouse) <= MARKER_HOVER_RADIUS;

        // Apsides only where this patch actually passes them.
        var flags = new Orbit.DrawUiFlags(
            drawAp: Orbit.IsBound() && PassesThrough(TrueAnomaly.Pi),
            drawPe: PassesThrough(TrueAnomaly.Zero),
            drawVel: false)
        {
            ApVerified = HasImpactSearchReached(TrueAnomaly.Pi),
            PeVerified = HasImpactSearchReached(TrueAnomaly.Zero),
            ForceMarkerLabels = forceMarkerLabels,
            DangerColorOverride = tintDanger ? color : null
        };
        // The orbit's own UI is given a context limited to the start and end anomalies, so its
        // markers stay on the part of the orbit this patch covers.
        hovered |= Orbit.DrawUi(viewport, new Astronomical.UiContext(uiContext, StartTrueAnomaly, EndTrueAnomaly), flags, double3.Zero);

        // Only encounters and escapes mark the start of a patch. Other start transitions get no
        // marker.
        if (StartTransition is PatchTransition.Encounter or PatchTransition.Escape && Screen(StartTrueAnomaly) is var start && IsOnScreen(start))
        {
            DrawSoiCrossingMarker(start, StartTransition == PatchTransition.Encounter, color, ref context);
            hovered |= IsHovered(start);
        }

        // A NaN end anomaly skips every end marker, the impact cross included.
        if (!EndTrueAnomaly.IsNaN() && Screen(EndTrueAnomaly) is var end && IsOnScreen(end))
        {
            if (EndTransition is PatchTransition.Encounter or PatchTransition.Escape)
            {
                DrawSoiCrossingMarker(end, EndTransition == PatchTransition.Encounter, color, ref context);
                hovered |= IsHovered(end);
            }
            else if (EndTransition == PatchTransition.Impact && drawDangerMarkers)
            {
                // The impact cross always uses the danger tint, whether or not tintDanger is set.
                DrawCrossMarker(end, FlightPlan.TintDanger(color), ref context);
                hovered |= IsHovered(end);
            }
        }

        // The ghost sphere is placed where the encounter body will be at the moment of encounter,
        // not where it is now.
        if (EndTransition == PatchTransition.Encounter && EncounterBody != null)
            DrawGhostSoi(EncounterBody, GameTimeSoiEncountered, GetDrawnPositionEclAt(EncounterBody, GameTimeSoiEncountered), viewport, camera, patchIndex);

        // Closest approaches need both a target in TargetData and a body set in
        // uiContext.ShowEncounterWith.
        if (drawClosestApproaches && TargetData is { Target: { } target } && uiContext.ShowEncounterWith != null)
            hovered |= DrawClosestApproaches(viewport, camera, ref context, target, color, forceMarkerLabels, mouse);

        return hovered;
    }

    /// <summary>
    /// True when the patch runs through the given true anomaly (an open-ended patch runs through
    /// all of them).
    /// </summary>
    private bool PassesThrough(TrueAnomaly ta)
        => EndTransition == PatchTransition.Final || TrueAnomalyInPatch(ta, StartTrueAnomaly, EndTrueAnomaly);

    /// <summary>
    /// Finds the closest approaches to the target, drops those already in the past, and draws a
    /// pair of carets for each one still ahead. Only our own caret can be hovered. The distance and
    /// countdown labels appear when it is hovered or when labels are forced.
    /// </summary>
    private bool DrawClosestApproaches(Viewport viewport, Camera camera, ref MarkerDrawContext context, IOrbiter target, byte4 color, bool forceLabels, float2 mouse)
    {
        var hovered = false;
        // The buffer holds at most ENCOUNTER_BUFFER_COUNT approaches. count says how many of them
        // are filled in.
        Span<Encounter> approaches = stackalloc Encounter[ENCOUNTER_BUFFER_COUNT];
        var count = 0;
        PopulateClosestApproachesTo(approaches, ref count, target);
        PrunePastEncounters(approaches, ref count);
        Span<char> distanceBuffer = stackalloc char[64];
        foreach (var approach in approaches[..count])
        {
            // Our position at the approach time is taken from this patch's orbit, using the time
            // since periapsis, then moved from the primary body's frame to ecliptic, ego and
            // screen coordinates.
            var ownScreen = camera.EgoToScreen(camera.EclToEgo(PrimaryBody.GetPositionEclFromCce(Orbit.GetPositionCce(Orbit.GetTimeSincePeriapsisThisOrbit(approach.GameTime)))));
            var targetScreen = camera.EgoToScreen(camera.EclToEgo(GetDrawnPositionEclAt(target, approach.GameTime)));
            // An approach whose own marker is off screen is skipped whole, even if the target's
            // marker would be visible.
            if (float.IsNaN(ownScreen.X) || float.IsNaN(ownScreen.Y))
                continue;

            // Carets point at each other: ours from above, the target's from below.
            DrawApproachCaret(context.drawList, viewport, context.viewportPos, ownScreen, color, false);
            if (!float.IsNaN(targetScreen.X) && !float.IsNaN(targetScreen.Y))
                DrawApproachCaret(context.drawList, viewport, context.viewportPos, targetScreen, target.OrbitColor, true);

            var isHovered = float2.Distance(context.viewportPos + ownScreen, mouse) <= MARKER_HOVER_RADIUS;
            hovered |= isHovered;
            if (!isHovered && !forceLabels)
                continue;

            // The distance is formatted into the 64-character stack buffer and then copied into an
            // ImString.
            ImString distance = DistanceReference.ToNearest(approach.ClosestDistance, distanceBuffer).ToString();
            var width = ImGui.CalcTextSize(distance).X;
            // The label's width is measured first so that the top-left corner can be placed
            // relative to the marker.
            var cursor = GetTopLeft(context.viewportPos, ownScreen, width, 2, 20);
            DrawText(context.drawList, ref cursor, distance, color);
            // The cursor is passed by ref so the countdown row goes under the distance line.
            DrawCountdownRow(context.drawList, ref cursor, approach.GameTime, color);
        }

        return hovered;
    }
}
