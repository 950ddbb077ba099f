using System;
using Ellatix.ImGuiApi;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class Orbit
{
    /// <summary>
    /// Lines drawn per open or timed arc, when no cached points bound it.
    /// </summary>
    private const int TIMED_ARC_POINTS = 256;

    /// <summary>
    /// Faded lines end at a quarter of their opacity.
    /// </summary>
    private const float FADED_END_ALPHA = 0.25f;

    private const float MARKER_HOVER_RADIUS = 8f;

    /// <summary>
    /// Periapsis height above the parent's mean radius.
    /// </summary>
    public double PeriapsisAltitude => Periapsis - Parent.MeanRadius;

    /// <summary>
    /// Distance from the parent at an absolute time.
    /// </summary>
    public double GetRadiusAt(UniverseTime gameTime) => GetRadiusAt(GetTrueAnomaly(GetTimeSincePeriapsisThisOrbit(gameTime)));

    /// <summary>
    /// True when every cached point lies in the danger zone, leaving nothing on the line to pick.
    /// </summary>
    public bool IsRestOfArcInDanger() => _allPointsInDanger;

    /// <summary>
    /// Draws the cached orbit line, relative to the parent's place in the view. With both true
    /// anomalies set only that arc is drawn; otherwise the whole orbit, closed when joinEnds.
    /// A finite currentPositionEgo starts the line at the orbiter. The line fades toward its end
    /// when fadeOpacity, and danger-zone points are tinted unless dangerDisplay is None; Full also
    /// draws the danger ground track on the turning surface from dangerFromTime on.
    /// </summary>
    public void DrawLines(Viewport viewport, double3 currentPositionEgo, UniverseTime startTime, byte4 color,
        TrueAnomaly startTrueAnomaly, TrueAnomaly endTrueAnomaly, bool joinEnds = true, bool bypassVisibilityCheck = false,
        bool fadeOpacity = true, DangerDisplay dangerDisplay = DangerDisplay.None, bool isActive = true,
        UniverseTime? dangerFromTime = null, byte4? overrideColor = null)
    {
        if (IsMissingPoints())
            return;

        var camera = viewport.GetCamera();
        if (!bypassVisibilityCheck && !IsVisible(camera))
            return;

        var lineColor = overrideColor ?? color;
        var parentEgo = camera.GetPositionEgo(Parent);
        var points = _cachedPoints!.Span;
        var restricted = !startTrueAnomaly.IsNaN() && !endTrueAnomaly.IsNaN();

        // The line starts at the orbiter, then runs on from the first cached point after it.
        var first = 0;
        var hasStart = currentPositionEgo.IsFinite() && !restricted;
        if (hasStart)
        {
            first = FindPointIndexAfter(GetTimeSincePeriapsisThisOrbit(StateVectors.StateTime));
            if (first < 0)
                first = 0;
        }

        var total = points.Length + (hasStart ? 1 : 0) + (restricted ? 2 : 0) + (joinEnds && !restricted ? 1 : 0);
        var drawn = 0;
        var index = 0;

        void Add(double3 positionEgo, bool inDanger)
        {
            var alpha = fadeOpacity && total > 1 ? 1f - (1f - FADED_END_ALPHA) * index / (total - 1) : 1f;
            var vertexColor = inDanger && dangerDisplay != DangerDisplay.None ? FlightPlan.TintDanger(lineColor) : lineColor;
            vertexColor.A = (byte)(vertexColor.A * alpha);
            // Active lines are pulled slightly toward the camera so they draw over others.
            var position = isActive ? positionEgo * DepthPriorityScale : positionEgo;
            OrbitLinePass.AddLineVertex(viewport, float3.Pack(position), vertexColor);
            index++;
            drawn++;
        }

        if (hasStart)
            Add(currentPositionEgo, false);
        if (restricted)
            Add(parentEgo + GetPositionCce(startTrueAnomaly), false);

        for (var i = 0; i < points.Length; i++)
        {
            var point = points[(first + i) % points.Length];
            if (restricted && !PatchedConic.TrueAnomalyInPatch(point.TrueAnomaly, startTrueAnomaly, endTrueAnomaly))
                continue;
            Add(parentEgo + point.PositionCce, point.InDangerZone);
        }

        if (restricted)
            Add(parentEgo + GetPositionCce(endTrueAnomaly), false);
        else if (joinEnds && IsBound())
            Add(parentEgo + points[first].PositionCce, points[first].InDangerZone);

        if (drawn > 0)
            OrbitLinePass.AddLineEnd(viewport);

        if (dangerDisplay == DangerDisplay.Full)
            DrawDangerGroundTrack(viewport, parentEgo, dangerFromTime ?? Universe.GetElapsedTime(), lineColor);
    }

    /// <summary>
    /// Draws the orbit ahead of a time for a span of seconds, sampled evenly in time; an infinite
    /// span runs to the sphere of influence on an open orbit or one period on a closed one.
    /// </summary>
    public void DrawLinesAhead(Viewport viewport, double3 currentPositionEgo, UniverseTime startTime, double seconds, byte4 color,
        bool bypassVisibilityCheck = false, DangerDisplay dangerDisplay = DangerDisplay.None, bool isActive = true, byte4? overrideColor = null)
    {
        var camera = viewport.GetCamera();
        if (!bypassVisibilityCheck && !IsVisible(camera))
            return;

        if (!double.IsFinite(seconds))
            seconds = IsBound() ? Period : (GetRemainingTimeTo(GetTrueAnomaly(new Radius(Parent.SphereOfInfluence))) - GetRemainingTimeTo(GetElapsedTimeSincePeriapsis(startTime))).Seconds();
        if (!(seconds > 0.0))
            return;

        var lineColor = overrideColor ?? color;
        var parentEgo = camera.GetPositionEgo(Parent);
        var cci2Cce = Parent.GetCci2Cce();
        if (currentPositionEgo.IsFinite())
            OrbitLinePass.AddLineVertex(viewport, float3.Pack(currentPositionEgo), lineColor);
        for (var i = 0; i <= TIMED_ARC_POINTS; i++)
        {
            var time = startTime + seconds * i / TIMED_ARC_POINTS;
            var positionEgo = parentEgo + GetStateVectorsAt(time).PositionCci.Transform(cci2Cce);
            OrbitLinePass.AddLineVertex(viewport, float3.Pack(isActive ? positionEgo * DepthPriorityScale : positionEgo), lineColor);
        }
        OrbitLinePass.AddLineEnd(viewport);

        if (dangerDisplay == DangerDisplay.Full)
            DrawDangerGroundTrack(viewport, parentEgo, startTime, lineColor);
    }

    /// <summary>
    /// The danger ranges as the ground below them turns: each point is moved to where the
    /// parent's rotation will have carried it by the time the orbiter gets there.
    /// </summary>
    private void DrawDangerGroundTrack(Viewport viewport, double3 parentEgo, UniverseTime fromTime, byte4 color)
    {
        if (_dangerPointRanges == null || _cachedPoints == null)
            return;

        var points = _cachedPoints.Span;
        var now = Universe.GetElapsedTime();
        var cce2Cci = Parent.GetCce2Cci();
        var cci2Cce = Parent.GetCci2Cce();
        var trackColor = FlightPlan.TintDanger(color);
        Span<double3> positions = stackalloc double3[64];
        Span<byte4> colors = stackalloc byte4[64];
        Span<float3> scratch = stackalloc float3[64];
        foreach (var (rangeStart, rangeEnd) in _dangerPointRanges)
        {
            var count = 0;
            for (var i = rangeStart; i < rangeEnd; i++)
            {
                if (!TryGetDangerPointTime(points[i].TimeSincePe, fromTime, out var pointTime))
                    continue;
                positions[count] = parentEgo + ProjectToCurrentRotationCce(points[i].PositionCce, pointTime, now, in cce2Cci, in cci2Cce);
                colors[count] = trackColor;
                if (++count == positions.Length)
                {
                    // A full run is sent and the next one starts from its last point.
                    var last = positions[count - 1];
                    SubmitGroundTrackRun(viewport, positions, colors, scratch, ref count, true);
                    positions[count] = last;
                    colors[count++] = trackColor;
                }
            }
            SubmitGroundTrackRun(viewport, positions, colors, scratch, ref count, true);
        }
    }

    /// <summary>
    /// The apsis markers, velocity arrow and debug degree ticks the flags ask for; reports whether
    /// the cursor is over a marker. Labels show on hover, or always with ForceMarkerLabels.
    /// </summary>
    protected bool DrawApsesUi(Viewport inViewport, Astronomical.UiContext uiContext, DrawUiFlags flags, double3 velocityCce, bool hasApoapsis)
    {
        var camera = inViewport.GetCamera();
        var drawList = ImGuiHelper.GetOverlayDrawList(inViewport);
        var parentEgo = camera.GetPositionEgo(Parent);
        var mouse = ImGui.GetMousePos();
        var hovered = false;
        var markerColor = flags.DangerColorOverride ?? OrbitLineColor;

        bool Marker(TrueAnomaly ta, string label, double distance, bool verified)
        {
            var screen = camera.EgoToScreen(parentEgo + GetPositionCce(ta));
            if (float.IsNaN(screen.X) || float.IsNaN(screen.Y))
                return false;
            var position = inViewport.Position + screen;
            // An unverified apsis (impact search not there yet) is drawn dimmed.
            var color = markerColor;
            if (!verified)
                color.A = (byte)(color.A / 2);
            ImGuiHelper.DrawOutlinedCross(drawList, position, color, 5f, 2f, 1f);
            var isHovered = float2.Distance(position, mouse) <= MARKER_HOVER_RADIUS;
            if (isHovered || flags.ForceMarkerLabels)
            {
                Span<char> buffer = stackalloc char[48];
                var altitude = DistanceReference.ToNearest(distance - Parent.MeanRadius, buffer);
                ImGuiHelper.DrawTextOnScreen(drawList, position + new float2(8f, -8f), $"{label} {altitude}", color);
            }
            return isHovered;
        }

        if (flags.DrawPe)
            hovered |= Marker(TrueAnomaly.Zero, "Pe", Periapsis, flags.PeVerified);
        if (flags.DrawAp && hasApoapsis)
            hovered |= Marker(TrueAnomaly.Pi, "Ap", Apoapsis, flags.ApVerified);

        if (flags.DrawVel && uiContext.Orbiter != null && velocityCce != double3.Zero)
        {
            // The arrow is as long as the orbiter's distance to its parent takes a tenth of.
            var from = camera.GetPositionEgo(uiContext.Orbiter);
            var to = from + velocityCce.Normalized() * (uiContext.CelestialPositionEgo - parentEgo).Length() * 0.1;
            var fromScreen = inViewport.Position + camera.EgoToScreen(from);
            var toScreen = inViewport.Position + camera.EgoToScreen(to);
            if (!float.IsNaN(fromScreen.X) && !float.IsNaN(toScreen.X))
                drawList.AddLine(fromScreen, toScreen, uiContext.ArrowColor, 2f);
        }

        if (flags.DrawIncrements)
        {
            for (var degrees = flags.MinDegrees; degrees < flags.MaxDegrees; degrees += 10)
            {
                var screen = camera.EgoToScreen(parentEgo + GetPositionCce(new TrueAnomaly(MathEx.Radians(degrees))));
                if (float.IsNaN(screen.X) || float.IsNaN(screen.Y))
                    continue;
                ImGuiHelper.DrawTextOnScreen(drawList, inViewport.Position + screen, degrees.ToString(System.Globalization.CultureInfo.InvariantCulture), markerColor);
            }
        }

        return hovered;
    }

    public partial class Elliptical
    {
        public override bool DrawUi(Viewport inViewport, Astronomical.UiContext uiContext, DrawUiFlags flags, double3 velocityCce)
            => DrawApsesUi(inViewport, uiContext, flags, velocityCce, true);
    }

    public partial class Hyperbolic
    {
        public override bool DrawUi(Viewport inViewport, Astronomical.UiContext uiContext, DrawUiFlags flags, double3 velocityCce)
            => DrawApsesUi(inViewport, uiContext, flags, velocityCce, false);
    }

    public partial class Parabolic
    {
        public override bool DrawUi(Viewport inViewport, Astronomical.UiContext uiContext, DrawUiFlags flags, double3 velocityCce)
            => DrawApsesUi(inViewport, uiContext, flags, velocityCce, false);

        /// <summary>
        /// Barker's equation M = D + D³/3 with D = tan(ν/2), solved in closed form (Cardano).
        /// </summary>
        public override double3 GetPositionOrb(MeanAnomaly ma)
        {
            var halfM = 1.5 * ma.Value();
            var root = Math.Sqrt(halfM * halfM + 1.0);
            var d = Math.Cbrt(halfM + root) + Math.Cbrt(halfM - root);
            return GetPositionOrb(new TrueAnomaly(2.0 * Math.Atan(d)));
        }
    }
}
