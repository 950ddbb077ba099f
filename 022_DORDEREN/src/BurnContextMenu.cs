/*
 * Runs the right-click burn menu and the left-click burn creation for the controlled vehicle's
 * orbit markers. OnRightClick records the cursor, the hovered orbit point and any hovered burn
 * when the button is pressed. TryOpen checks the release against that press, picks a menu mode and
 * sets a flag. Draw then opens the popup from that flag on a later call and renders the delete,
 * parent-departure or orbit menu. Every burn change goes into InputEvents.BurnUpdateBuffer instead
 * of editing the burn plan here. All state lives in static fields shared by these calls, and Reset
 * clears them.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class BurnContextMenu
{
    /// <summary>
    /// The same ID has to reach both ImGui.OpenPopup and ImGui.BeginPopup in Draw, or the popup
    /// never shows.
    /// </summary>
    private const string BURN_CONTEXT_MENU_ID = "burn_context_menu";
    /// <summary>
    /// Largest press-to-release distance in screen pixels that still counts as a tap. A longer
    /// right-drag opens no menu.
    /// </summary>
    private const float RIGHT_CLICK_TAP_PX = 6f;
    /// <summary>
    /// Screen-pixel radius around the cursor inside which a periapsis, apoapsis or node marker gets
    /// its own snap submenu.
    /// </summary>
    private const float APSIS_SNAP_PX = 44f;
    /// <summary>
    /// Added to both X and Y of the mouse, so the menu opens 18 px below and to the right of the
    /// cursor.
    /// </summary>
    private const float BURN_MENU_CURSOR_MARGIN = 18f;

    /// <summary>
    /// Set after a burn is created from this menu and cleared by Reset; callers outside this class
    /// read it.
    /// </summary>
    public static bool ShouldRepositionWindow;
    /// <summary>
    /// Mouse position at the press, compared by TryOpen against the release position.
    /// </summary>
    private static float2 _rightClickScreen;
    /// <summary>
    /// Set by a press and cleared by the first matching release, so one press can open the menu at
    /// most once.
    /// </summary>
    private static bool _rightClickValid;
    private static CelestialPosition? _rightClickPoint;
    private static IOrbiter? _rightClickPointObject;
    private static Burn? _rightClickBurn;
    /// <summary>
    /// Set by TryOpen and consumed by the next Draw call, which opens the popup and clears it.
    /// </summary>
    private static bool _openBurnMenuNextFrame;
    /// <summary>
    /// Menu state is captured once when the menu opens and is read by Draw on every frame after
    /// that.
    /// </summary>
    private static Vehicle? _burnMenuVehicle;
    private static CelestialPosition? _burnMenuPoint;
    private static BurnMenuMode _burnMenuMode;
    private static Burn? _burnMenuBurn;
    /// <summary>
    /// Set only by ComputeSnapState for Orbit mode. Each time field is non-null whenever its flag
    /// is true, which Draw relies on when it unwraps with !.Value.
    /// </summary>
    private static bool _burnMenuNearPeriapsis;
    private static bool _burnMenuNearApoapsis;
    private static bool _burnMenuNearAscending;
    private static bool _burnMenuNearDescending;
    private static UniverseTime? _burnMenuPeriapsisTime;
    private static UniverseTime? _burnMenuApoapsisTime;
    private static UniverseTime? _burnMenuAscendingTime;
    private static UniverseTime? _burnMenuDescendingTime;

    /// <summary>
    /// The orbit point is kept only when the cursor is inside the 12 px marker radius and
    /// CursorTarget also reports an orbit point. Otherwise it is null, and the release can open
    /// only the burn menu. The hovered burn is read in every case.
    /// </summary>
    public static void OnRightClick()
    {
        _rightClickScreen = ImGui.GetIO().MousePos;
        _rightClickValid = true;
        var p = Universe.CurrentSystem?.NearestOrbitPoint;
        var on = p is { } v && IsCursorOnMarker(v) && CursorTarget.IsOnOrbitPoint;
        _rightClickPoint = on ? p : null;
        _rightClickPointObject = on ? Universe.CurrentSystem?.NearestOrbitPointObject : null;
        _rightClickBurn = Program.ControlledVehicle?.BurnPlan.GetHoveredBurn();
    }

    public static bool IsHoveringOwnOrbitMarker() =>
        IsHoveringMarkerFor(BurnMenuMode.Orbit);

    public static bool IsHoveringParentDepartureMarker() =>
        IsHoveringMarkerFor(BurnMenuMode.ParentDeparture);

    // Mode-agnostic: true whenever the cursor sits on any marker we can act on
    // (own orbit or parent departure).
    public static bool IsHoveringActionableMarker() =>
        IsHoveringMarkerFor(null);

    /// <summary>
    /// A null mode accepts any mode that PointBurnMode returns. For example, a marker on the
    /// vehicle's own orbit gives Orbit, so asking for ParentDeparture returns false.
    /// </summary>
    private static bool IsHoveringMarkerFor(BurnMenuMode? mode)
    {
        var sys = Universe.CurrentSystem;
        if (sys?.NearestOrbitPoint is not { } p) return false;
        if (PointBurnMode(sys.NearestOrbitPointObject) is not { } m) return false;
        if (mode is { } expected && m != expected) return false;
        return IsCursorOnMarker(p);
    }

    private static bool IsCursorOnMarker(CelestialPosition point)
    {
        var vp = Program.MainViewport;
        // The marker's screen position is relative to the viewport, so the mouse is moved into the
        // same space before the distance test.
        var markerPos = point.Point.GetPositionScreen(point.Parent, vp.GetCamera());
        var cur = ImGui.GetIO().MousePos - vp.Position;
        const float MARKER_HIT_PX = 12f;
        // Hit radius is 12 px. A cursor 10 px from the marker counts as on it, and one 12 px away
        // does not.
        return float2.Distance(cur, markerPos) < MARKER_HIT_PX;
    }

    /// <summary>
    /// The snap flags are left alone because ComputeSnapState resets them whenever an Orbit menu
    /// opens. Program.ActiveBurn is cleared as well.
    /// </summary>
    public static void Reset()
    {
        _rightClickValid = false;
        _rightClickBurn = null;
        _rightClickPoint = null;
        _rightClickPointObject = null;
        _openBurnMenuNextFrame = false;
        _burnMenuVehicle = null;
        _burnMenuBurn = null;
        _burnMenuPoint = null;
        ShouldRepositionWindow = false;
        Program.ActiveBurn = null;
    }

    /// <summary>
    /// PointBurnMode produces Orbit and ParentDeparture. DeleteBurn comes only from a hovered burn
    /// in TryOpen.
    /// </summary>
    private enum BurnMenuMode
    {
        Orbit,
        ParentDeparture,
        DeleteBurn
    }

    // Mode selection by which body the marker belongs to:
    //   marker.Parent == ControlledVehicle  → own orbit → Burn menu
    //   marker.Parent == vehicle.Parent     → our parent → Maneuver menu (parent-frame burn)
    //   anything else (e.g. another vehicle) → no mode → no menu
    private static BurnMenuMode? PointBurnMode(IOrbiter? pointObject)
    {
        var vehicle = Program.ControlledVehicle;
        // EVA kittens, no controlled vehicle and a null marker owner all give no mode.
        if (vehicle is null or KittenEva || pointObject is not { } p) return null;
        // Identity comparison: the marker belongs to the controlled vehicle itself.
        if (p == vehicle) return BurnMenuMode.Orbit;
        if (vehicle.Parent == p)         return BurnMenuMode.ParentDeparture;
        return null;
    }

    // Markers we can create a burn on use a wider hit radius.
    public static float GetGrabRadiusPercent(IOrbiter? pointObject) =>
        CanCreateBurnOn(pointObject) ? 0.025f : 0.0125f;

    // Opens the menu on a right-button release that stayed close to where the right click started.
    public static void TryOpen(GlfwMouseButton button, GlfwButtonAction action)
    {
        // Only a right-button release that follows a recorded press goes on, and the press is
        // consumed at once.
        if (button != GlfwMouseButton.Right || action != GlfwButtonAction.Release || !_rightClickValid)
            return;
        _rightClickValid = false;

        // Both positions are raw IO mouse coordinates, so no viewport offset is needed. Press at
        // (100,100) and release at (104,103) gives 5 < 6 and opens the menu. Release at (106,100)
        // gives 6 and does not.
        var rel = float2.Distance(ImGui.GetIO().MousePos, _rightClickScreen);
        var point = _rightClickPoint;
        var pointObject = _rightClickPointObject;
        if (rel >= RIGHT_CLICK_TAP_PX) return;

        // Only a controlled vehicle that isn't an EVA kitten gets the burn menu.
        var vehicle = Program.ControlledVehicle;
        if (vehicle is not Vehicle or KittenEva) return;

        // A hovered burn takes priority and opens the delete menu, which ignores any point.
        if (_rightClickBurn is { } burn)
        {
            // Cursor was on a burn marker; burn wins over any orbit marker the cursor may be near.
            _burnMenuVehicle = vehicle;
            _burnMenuMode = BurnMenuMode.DeleteBurn;
            _burnMenuBurn = burn;
            _openBurnMenuNextFrame = true;
            return;
        }

        if (point is null) return; // Burn wins when cursor hit one; this branch handles orbit marker only

        // Decide mode by which body the marker belongs to before opening: a parent-departure
        // target menu and an on-orbit burn menu are different menus, so we have to commit now.
        var mode = PointBurnMode(pointObject);
        if (mode == null) return;

        _burnMenuVehicle = vehicle;
        _burnMenuPoint = point;
        _burnMenuMode = mode.Value;
        // Only the Orbit menu uses snap submenus, so the snap state is computed only for that mode
        // and only once, at open time.
        if (mode == BurnMenuMode.Orbit)
            ComputeSnapState(point.Value, Program.MainViewport);
        _openBurnMenuNextFrame = true;
    }

    // Returns true when a left click on the controlled vehicle's own orbit marker created a burn.
    // Stale and Duplicate placements fire a timed alert instead.
    public static bool TryLeftClickCreate()
    {
        // Both checks are needed: the marker must be the own-orbit kind, and its owner must be a
        // Vehicle that is the controlled one.
        if (!IsHoveringOwnOrbitMarker()) return false;
        if (Universe.CurrentSystem?.NearestOrbitPointObject is not Vehicle vehicle
            || Program.ControlledVehicle != vehicle) return false;

        // Both values were found non-null by IsHoveringOwnOrbitMarker just above, which justifies
        // the ! operators.
        var point = Universe.CurrentSystem!.NearestOrbitPoint!.Value;
        switch (TryPlaceBurn(vehicle, in point, out var gameTime))
        {
            case BurnPlacement.Valid:
                // The new burn starts with zero Δv and has IgnoreNextRelease set, so it skips its
                // next release.
                CreateBurn(vehicle, in point, gameTime, double3.Zero, ignoreCreatingRelease: true);
                return true;
            case BurnPlacement.Duplicate:
                TimedAlert.Create("Duplicate Burn.", Color.Red, 5d);
                return false;
            // Every remaining placement result is Stale.
            default:
                TimedAlert.Create("Cannot Create a Burn on a stale Flightplan.", Color.Red, 5d);
                return false;
        }
    }

    public static void Draw()
    {
        // The popup and its position are set on the first Draw after TryOpen. SetNextWindowPos
        // applies only to the window begun next, which is this popup.
        if (_openBurnMenuNextFrame)
        {
            ImGui.OpenPopup(BURN_CONTEXT_MENU_ID);
            _openBurnMenuNextFrame = false;
            var io = ImGui.GetIO();
            var cursor = io.MousePos + new float2(BURN_MENU_CURSOR_MARGIN);
            ImGui.SetNextWindowPos(in cursor);
        }

        // BeginPopup returns false while the popup is closed. Every path after a true result must
        // call EndPopup, which each early return below does.
        if (!ImGui.BeginPopup(BURN_CONTEXT_MENU_ID)) return;

        // Vehicle is captured at open time, not re-read here; draw nothing once control has
        // moved to another vehicle.
        var vehicle = _burnMenuVehicle;
        if (vehicle is null || vehicle != Program.ControlledVehicle)
        {
            ImGui.EndPopup();
            return;
        }

        if (_burnMenuMode == BurnMenuMode.DeleteBurn)
        {
            // The burn is queued for deletion, not removed from the plan here.
            if (_burnMenuBurn is not null && ImGui.MenuItem("Delete Burn"u8))
                InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { FlightComputer = vehicle.FlightComputer, Burn = _burnMenuBurn, DeleteBurn = true });
            ImGui.EndPopup();
            return;
        }

        if (_burnMenuPoint is not { } mouseWorldPos)
        {
            ImGui.EndPopup();
            return;
        }

        if (_burnMenuMode == BurnMenuMode.ParentDeparture)
        {
            DrawParentDepartureAction(vehicle, in mouseWorldPos);
            ImGui.EndPopup();
            return;
        }

        // The Orbit menu needs a patch to compute times and Δv, so with no patch it shows nothing.
        if (mouseWorldPos.Patch is null) { ImGui.EndPopup(); return; }

        DrawCountdownHeader(vehicle, in mouseWorldPos);

        // Collects whether any submenu or base item was hovered. If none was, the plain marker is
        // drawn at the clicked point.
        var drawnBranch = false;
        // FeaturePoint moves the clicked point onto the exact feature on the same patch. Apsis
        // submenus pass node false and node submenus pass true, so Match Target Plane can appear
        // only at nodes.
        if (_burnMenuNearPeriapsis && ImGui.BeginMenu("At Periapsis"u8))
        {
            var snap = FeaturePoint(in mouseWorldPos, _burnMenuPeriapsisTime!.Value);
            DrawCountdownHeader(vehicle, in snap);
            drawnBranch |= DrawBurnActions(vehicle, in snap, node: false);
            ImGui.EndMenu();
        }
        if (_burnMenuNearApoapsis && ImGui.BeginMenu("At Apoapsis"u8))
        {
            var snap = FeaturePoint(in mouseWorldPos, _burnMenuApoapsisTime!.Value);
            DrawCountdownHeader(vehicle, in snap);
            drawnBranch |= DrawBurnActions(vehicle, in snap, node: false);
            ImGui.EndMenu();
        }
        if (_burnMenuNearAscending && ImGui.BeginMenu("At Ascending Node"u8))
        {
            var snap = FeaturePoint(in mouseWorldPos, _burnMenuAscendingTime!.Value);
            DrawCountdownHeader(vehicle, in snap);
            drawnBranch |= DrawBurnActions(vehicle, in snap, node: true);
            ImGui.EndMenu();
        }
        if (_burnMenuNearDescending && ImGui.BeginMenu("At Descending Node"u8))
        {
            var snap = FeaturePoint(in mouseWorldPos, _burnMenuDescendingTime!.Value);
            DrawCountdownHeader(vehicle, in snap);
            drawnBranch |= DrawBurnActions(vehicle, in snap, node: true);
            ImGui.EndMenu();
        }

        // The separator appears only when at least one snap submenu was listed above the base
        // actions.
        if (_burnMenuNearPeriapsis || _burnMenuNearApoapsis || _burnMenuNearAscending || _burnMenuNearDescending)
            ImGui.Separator();
        // The base actions always use the clicked point itself, not a snapped one.
        drawnBranch |= DrawBurnActions(vehicle, in mouseWorldPos, node: false);
        if (!drawnBranch)
            DrawPointMarker(in mouseWorldPos, mouseWorldPos.Orbit.OrbitLineColor, forceOpaque: false);

        ImGui.EndPopup();
    }

    // Computed once when the menu opens: a feature (periapsis / apoapsis / nodes) gets its own
    // submenu only if its marker is within screen-pixel proximity of the cursor.
    private static void ComputeSnapState(in CelestialPosition point, Viewport viewport)
    {
        // Every flag and time is cleared first, so features from a previously opened menu cannot
        // carry over.
        _burnMenuNearPeriapsis = false;
        _burnMenuNearApoapsis = false;
        _burnMenuNearAscending = false;
        _burnMenuNearDescending = false;
        _burnMenuPeriapsisTime = null;
        _burnMenuApoapsisTime = null;
        _burnMenuAscendingTime = null;
        _burnMenuDescendingTime = null;

        var patch = point.Patch;
        if (patch is null) return;

        var camera = viewport.GetCamera();
        var parent = point.Parent;
        var mousePosScreen = ImGui.GetIO().MousePos - viewport.Position;
        var now = Universe.GetElapsedTime();
        // The search starts at the later of the patch start and now. For a patch that starts 600 s
        // from now, the next periapsis is looked for from that start.
        var start = patch.StartTime > now ? patch.StartTime : now;

        if (patch.Orbit.GetNextPeriapsisTime(start) is { } periapsisTime && IsFeatureNearby(periapsisTime))
        {
            _burnMenuNearPeriapsis = true;
            _burnMenuPeriapsisTime = periapsisTime;
        }

        // Apoapsis is only sought when eccentricity is below 1, because open orbits (parabolic or
        // hyperbolic) have no apoapsis.
        if (patch.Orbit.Eccentricity < 1d && patch.Orbit.GetNextApoapsisTime(start) is { } apoapsisTime
            && IsFeatureNearby(apoapsisTime))
        {
            _burnMenuNearApoapsis = true;
            _burnMenuApoapsisTime = apoapsisTime;
        }

        // Nodes need target data, and the node's true anomaly must lie within the patch's range
        // before its time is computed.
        if (patch.TargetData is { } targetData)
        {
            if (PatchedConic.TrueAnomalyInPatch(targetData.AnTrueAnomaly, patch.StartTrueAnomaly, patch.EndTrueAnomaly) &&
                patch.Orbit.TimeOfTrueAnomaly(targetData.AnTrueAnomaly, start) is { } ascTime &&
                IsFeatureNearby(ascTime))
            {
                _burnMenuNearAscending = true;
                _burnMenuAscendingTime = ascTime;
            }

            if (PatchedConic.TrueAnomalyInPatch(targetData.DnTrueAnomaly, patch.StartTrueAnomaly, patch.EndTrueAnomaly) &&
                patch.Orbit.TimeOfTrueAnomaly(targetData.DnTrueAnomaly, start) is { } descTime &&
                IsFeatureNearby(descTime))
            {
                _burnMenuNearDescending = true;
                _burnMenuDescendingTime = descTime;
            }
        }

        return;

        // A feature counts only if its time falls inside the patch and its screen position is
        // under 44 px from the cursor. For example, 30 px snaps and 50 px does not.
        bool IsFeatureNearby(UniverseTime featureTime)
        {
            return FeatureWithinPatch(patch, featureTime)
                && float2.Distance(mousePosScreen, patch.Orbit.GetPointAt(featureTime).GetPositionScreen(parent, camera)) < APSIS_SNAP_PX;
        }
    }

    private static bool FeatureWithinPatch(PatchedConic patch, UniverseTime featureTime)
    {
        // Features before the patch start are excluded. A patch ending at EndOfTime is open-ended,
        // so it has no upper bound.
        if (featureTime < patch.StartTime) return false;
        if (!patch.EndTime.IsEndOfTime() && featureTime > patch.EndTime) return false;
        return true;
    }

    private static void DrawParentDepartureAction(Vehicle vehicle, in CelestialPosition point)
    {
        // No menu item is drawn unless the vehicle's parent is a Celestial.
        if (vehicle.Parent is not Celestial parent) return;
        // The countdown uses the point's own remaining time, not the vehicle's crossing time.
        DrawCountdownHeader(point.Point.RemainingTimeTo.Seconds());
        Span<char> label = stackalloc char[128];
        var s = new Core.SpanBuilder(label);
        s.Append("Create Burn [".AsSpan());
        s.Append(parent.Id.AsSpan());
        s.Append(" Departure]".AsSpan());
        // A departure burn is allowed only as the first burn. With one or more burns already
        // planned the item is disabled, and the submit is guarded as well.
        var enabled = vehicle.BurnPlan.BurnCount == 0;
        if (!enabled) ImGui.BeginDisabled();
        var submitted = ImGui.MenuItem(s);
        if (submitted && enabled) CreateParentDepartureBurn(vehicle, in point);
        // Hover only counts while the item is enabled, so a disabled item never gets the
        // highlighted marker.
        var hovered = enabled && ImGuiDorderenEx.IsItemHovered();
        if (!enabled)
        {
            ImGui.EndDisabled();
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
                ImGui.SetTooltip("A departure burn must be the first burn. Delete other burns to enable."u8);
        }

        if (hovered)
            DrawPointMarker(in point, BurnPlan.BurnPatchColor.AsByte4, forceOpaque: true);
        else
            DrawPointMarker(in point, point.Orbit.OrbitLineColor, forceOpaque: false);
    }

    private static bool CanCreateBurnOn(IOrbiter? pointObject) => PointBurnMode(pointObject) != null;

    /// <summary>
    /// The marker of a point on the main view: a cross in the given color, at full opacity when
    /// forced (a hovered menu item), otherwise as the color has it.
    /// </summary>
    private static void DrawPointMarker(in CelestialPosition point, byte4 color, bool forceOpaque)
    {
        var viewport = Program.MainViewport;
        var screen = point.Point.GetPositionScreen(point.Parent, viewport.GetCamera());
        if (float.IsNaN(screen.X) || float.IsNaN(screen.Y))
            return;
        // Only the alpha byte is raised to full, on a local copy of the color.
        if (forceOpaque)
            color.A = byte.MaxValue;
        ImGuiHelper.DrawOutlinedCross(ImGuiHelper.GetOverlayDrawList(viewport), viewport.Position + screen, color, 6f, 2f, 1f);
    }

    /// <summary>
    /// A burn on the parent's orbit at the point, with no Δv yet: the departure from the parent
    /// that the vehicle's own escape burn is later fitted to. Added like any new burn.
    /// </summary>
    private static void CreateParentDepartureBurn(Vehicle vehicle, in CelestialPosition point)
    {
        // The burn time is when the parent crosses the point. If no crossing is found, nothing is
        // created.
        if (vehicle.Parent is not Celestial parent || !point.TryGetOrbiterCrossingTime(parent, out var time))
            return;

        // The patch runs from that time to EndOfTime on a copy of the parent's orbit, with a Burn
        // start and a Final end.
        var patch = new PatchedConic(time, UniverseTime.EndOfTime, PatchTransition.Burn, PatchTransition.Final,
            Orbit.CreateFrom(parent.Orbit), vehicle.ParentPatchIdHash);
        var burn = Burn.CreateParentDeparture(patch.Orbit.GetPointAt(time), time.Seconds(), double3.Zero, double3.Zero, patch, vehicle);
        // The first patch of the new burn's flight plan takes the parent's orbit color.
        burn.FlightPlan.FirstPatch.Orbit.OrbitLineColor = parent.OrbitColor;
        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { FlightComputer = vehicle.FlightComputer, Burn = burn, AddBurn = true });
        Program.ActiveBurn = burn;
        ShouldRepositionWindow = true;
    }

    private static bool TryGetPointTime(Vehicle vehicle, in CelestialPosition point,
        out UniverseTime gameTime) =>
        point.TryGetOrbiterCrossingTime(vehicle, out gameTime);

    private static BurnPlacement TryPlaceBurn(Vehicle vehicle, in CelestialPosition point,
        out UniverseTime gameTime)
    {
        // Stale when the vehicle never crosses the point. Duplicate when a burn already exists at
        // that exact time.
        if (!TryGetPointTime(vehicle, in point, out gameTime)) return BurnPlacement.Stale;
        if (vehicle.BurnPlan.TryGetBurn(gameTime, out _)) return BurnPlacement.Duplicate;

        // Lifted nullable comparisons: with no last burn, lastBurnTime is null, the >= test is
        // false, and placement is Valid.
        var lastBurnTime = vehicle.BurnPlan.LastBurn?.Time;
        var now = Universe.GetElapsedTime();
        // When the last burn is still ahead and the new time is after it, the click must be on the
        // patch valid at that time. For example, with a burn at 100 s and a click at 200 s on the
        // pre-burn orbit, the valid patch differs and the result is Stale.
        if (lastBurnTime >= now && vehicle.BurnPlan.LastBurn?.Time.Seconds() < gameTime.Seconds()
            && vehicle.BurnPlan.TryGetValidTimeLinePatch(gameTime) is { } valid
            // Clicked feature has a newer patch covering the same time — stale after that burn.
            && valid != point.Patch)
            return BurnPlacement.Stale;
        return BurnPlacement.Valid;
    }

    private static void CreateBurn(Vehicle vehicle, in CelestialPosition point, UniverseTime gameTime,
        double3 deltaVVlf, bool ignoreCreatingRelease)
    {
        if (point.Patch is null) return;

        // The burn uses the point's position, its crossing time in seconds, the given Δv and the
        // point's patch.
        var burn = Burn.Create(point.Point, gameTime.Seconds(), deltaVVlf, point.Patch, vehicle);
        burn.IgnoreNextRelease = ignoreCreatingRelease;

        // Queued like a delete. It is also made the active burn, and the window is flagged for
        // repositioning.
        InputEvents.BurnUpdateBuffer.Add(new InputEvents.BurnUpdateData { FlightComputer = vehicle.FlightComputer, Burn = burn, AddBurn = true });
        Program.ActiveBurn = burn;
        ShouldRepositionWindow = true;
    }

    private static CelestialPosition FeaturePoint(in CelestialPosition point, UniverseTime time) =>
        new(point.Orbit, point.Parent, point.Patch!.Orbit.GetPointAt(time), point.Patch);

    private static bool CanWarpTo(Vehicle vehicle, in CelestialPosition point, UniverseTime warpTime)
    {
        var patch = point.Patch;
        if (patch is null) return false;

        // Only warp to points on the current flight plan, ahead of the first planned burn.
        var inPlan = false;
        // Membership is tested by comparing each flight-plan patch with the point's patch.
        foreach (var candidate in vehicle.FlightPlan.Patches)
        {
            if (candidate != patch) continue;
            inPlan = true;
            break;
        }
        if (!inPlan) return false;
        // With no burns any time qualifies. Otherwise the warp time must be strictly before the
        // first burn.
        return vehicle.BurnPlan.BurnCount <= 0 || warpTime < vehicle.BurnPlan.FirstBurnTime;
    }

    // Returns true if any item in the menu was hovered. The hovered point's marker is drawn
    // emphasized here, so the caller only draws the plain marker when nothing was hovered.
    private static bool DrawBurnActions(Vehicle vehicle, in CelestialPosition point, bool node)
    {
        if (point.Patch is null) return false;

        // The burn count is read once, so every label in this call shows the same ordinal.
        var existingBurnCount = vehicle.BurnPlan.BurnCount;
        var placement = TryPlaceBurn(vehicle, in point, out var gameTime);

        var hovered = false;
        var hoveredWarp = false;
        // Warp To Here appears only for a crossing still in the future on a patch that CanWarpTo
        // accepts.
        if (TryGetPointTime(vehicle, in point, out var warpTime)
            && warpTime > Universe.GetElapsedTime()
            && CanWarpTo(vehicle, in point, warpTime))
        {
            if (ImGui.MenuItem("Warp To Here"u8))
                InputEvents.AutoWarpBuffer.Add(new InputEvents.AutoWarpData { WarpToTime = warpTime });
            hoveredWarp |= ImGuiDorderenEx.IsItemHovered();
        }

        if (BurnActionMenuItem(existingBurnCount, "Manual", placement))
            CreateBurn(vehicle, in point, gameTime, double3.Zero, ignoreCreatingRelease: false);
        hovered |= ImGuiDorderenEx.IsItemHovered();

        if (BurnActionMenuItem(existingBurnCount, "Circularize", placement))
            CreateBurn(vehicle, in point, gameTime,
                OrbitalTransfers.DvVlfToCircularize(point.Patch.Orbit, gameTime), ignoreCreatingRelease: false);
        hovered |= ImGuiDorderenEx.IsItemHovered();

        if (node && point.Patch.TargetData is { } target)
        {
            if (BurnActionMenuItem(existingBurnCount, "Match Target Plane", placement))
                CreateBurn(vehicle, in point, gameTime,
                    OrbitalTransfers.DvVlfToMatchPlane(point.Patch.Orbit, target.Target.Orbit, gameTime),
                    ignoreCreatingRelease: false);
            hovered |= ImGuiDorderenEx.IsItemHovered();
        }

        // A hovered burn item draws the marker in the burn patch color. A hovered warp item keeps
        // the orbit color but at full opacity.
        if (hovered)
            DrawPointMarker(in point, BurnPlan.BurnPatchColor.AsByte4, forceOpaque: true);
        else if (hoveredWarp)
            DrawPointMarker(in point, point.Orbit.OrbitLineColor, forceOpaque: true);
        return hovered || hoveredWarp;
    }

    private static bool BurnActionMenuItem(int existingBurnCount, ReadOnlySpan<char> type, BurnPlacement placement)
    {
        Span<char> label = stackalloc char[128];
        var span = new Core.SpanBuilder(label);
        // With 0 burns the label reads "Create Burn [Manual]". With 2 burns it reads "Add 3rd Burn
        // [Circularize]".
        if (existingBurnCount <= 0)
        {
            span.Append("Create Burn [".AsSpan());
        }
        else
        {
            span.Append("Add ".AsSpan());
            AppendOrdinal(ref span, existingBurnCount + 1);
            span.Append(" Burn [".AsSpan());
        }
        span.Append(type);
        span.Append(']');

        // A disabled item still draws, and its tooltip explains the reason: Duplicate gets its own
        // message, and Stale gets the trajectory message.
        var enabled = placement == BurnPlacement.Valid;
        if (!enabled) ImGui.BeginDisabled();
        var submitted = ImGui.MenuItem(span);
        if (!enabled)
        {
            ImGui.EndDisabled();
            if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
                ImGui.SetTooltip(placement == BurnPlacement.Duplicate
                    ? "A burn already exists here."u8
                    : "Chained burns can only be created on your final post-burn trajectory."u8);
        }
        // A click on a disabled item never counts as a submit.
        return submitted && enabled;
    }

    private static void DrawCountdownHeader(Vehicle vehicle, in CelestialPosition point)
    {
        // Nothing is drawn when the vehicle never crosses the point.
        if (!TryGetPointTime(vehicle, in point, out var gameTime)) return;
        DrawCountdownHeader(gameTime.Seconds() - Universe.GetElapsedTime().Seconds());
    }

    private static void DrawCountdownHeader(double secondsUntil)
    {
        // The negated test rejects zero, negative and NaN values, so no header appears for past or
        // unknown times.
        if (!(secondsUntil > 0d)) return;
        Span<char> label = stackalloc char[128];
        var span = new Core.SpanBuilder(label);
        span.Append("T-".AsSpan());
        Span<char> timeBuf = stackalloc char[128];
        span.Append((ReadOnlySpan<char>)TimeSpanReference.ToBreakdown(secondsUntil, timeBuf));
        ImGui.TextDisabled(span);
    }

    private static void AppendOrdinal(ref Core.SpanBuilder label, int n)
    {
        label.Append(n);
        // Values 11 to 13 modulo 100 take "th", and the rest follow the last digit. So 11 gives
        // 11th, 112 gives 112th, 21 gives 21st and 3 gives 3rd.
        var tens = n % 100;
        var suffix = tens is >= 11 and <= 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        label.Append(suffix.AsSpan());
    }

    /// <summary>
    /// Result of TryPlaceBurn. Only Valid enables a burn item or allows a left-click creation.
    /// </summary>
    private enum BurnPlacement
    {
        Valid,
        Stale,
        Duplicate
    }
}
