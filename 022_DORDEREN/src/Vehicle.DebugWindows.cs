using System;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class Vehicle
{
    #region PHYSICS_DEBUG

    // The orbit the set-orbit window places the vehicle on, relative heights in metres and angles
    // in degrees as they are typed.
    private static double _setOrbitPeriapsisHeight = 100_000.0;
    private static double _setOrbitEccentricity;
    private static double _setOrbitInclinationDeg;
    private static double _setOrbitLanDeg;
    private static double _setOrbitAopDeg;

    /// <summary>
    /// The physics debug window: which overlays to draw (bounding box and sphere, colliders,
    /// action sphere, masses, grab rails, terrain patch), the controllability override, and the
    /// vehicle's physical state (situation, mass, centre of mass, bounds, velocities, sleep energy,
    /// bubble membership and terrain patch).
    /// </summary>
    private void DrawPhysicsDebugWindow()
    {
        var size = new float2(460, 520);
        ImGui.SetNextWindowSize(size, ImGuiCond.Appearing);
        ImString title = "Physics Debug"u8;
        if (!ImGui.Begin(in title, ref Program.ShowPhysicsDebug, ImGuiWindowFlags.NoFocusOnAppearing))
        {
            ImGui.End();
            return;
        }

        ImGuiHelper.BeginColumns(2, false);
        ImGuiHelper.DrawCheckbox("Bounding Box", ref _showBoundingBox);
        ImGuiHelper.DrawCheckbox("Bounding Sphere", ref _showBoundingSphere);
        ImGuiHelper.DrawCheckbox("Colliders", ref _showColliders);
        ImGuiHelper.DrawCheckbox("Action Sphere", ref _showActionSphere);
        ImGuiHelper.DrawCheckbox("Masses", ref _showMasses);
        ImGuiHelper.DrawCheckbox("Grab Rails", ref _showGrabRails);
        // The terrain flag is volatile, so it is toggled through a copy.
        var showTerrain = _showTerrain;
        if (ImGuiHelper.DrawCheckbox("Terrain Patch", ref showTerrain))
            _showTerrain = showTerrain;
        ImGuiHelper.DrawCheckbox("Override Controllable", ref _overrideIsControllable);
        ImGuiHelper.EndColumns();

        ImGui.Separator();

        var kinematics = _kinematicStates;
        ImGuiHelper.BeginColumns(2, false);
        ImGuiHelper.DrawTextWidget("Situation", Situation.ToString());
        ImGuiHelper.DrawTextWidget("Total Mass (kg)", TotalMass.ToString("F1"));
        ImGuiHelper.DrawTextWidget("Centre of Mass", CenterOfMassAsmb.ToString());
        ImGuiHelper.DrawTextWidget("Bounding Radius (m)", BoundingSphereRadiusBody.ToString("F2"));
        ImGuiHelper.DrawTextWidget("Bounding Half Extents", BoundingBoxHalfExtentsAsmb.ToString());
        ImGuiHelper.DrawTextWidget("Speed (m/s)", kinematics.VelocityPhys.Length().ToString("F3"));
        ImGuiHelper.DrawTextWidget("Angular Speed (deg/s)", (kinematics.AngularVelocityPhys.Length() * Constants.RADIANS_TO_DEGREES).ToString("F3"));
        ImGuiHelper.DrawTextWidget("Body Rates (rad/s)", BodyRates.ToString());
        ImGuiHelper.DrawTextWidget("Sleep Energy", kinematics.SleepEnergy.ToString("G4"));
        ImGuiHelper.DrawTextWidget("Position (phys)", kinematics.PositionPhys.ToString());
        ImGuiHelper.DrawTextWidget("Barometric Altitude (m)", GetBarometricAltitude().ToString("F1"));
        ImGuiHelper.DrawTextWidget("In Physics Bubble", HasPhysicsBubble ? "Yes" : "No");
        ImGuiHelper.DrawTextWidget("Terrain Patch", _terrainDebugAnchor.IsValid
            ? (_terrainDebugCoarseMode ? "Coarse" : $"Fine, {_terrainDebugVerticesCcf.Length} vertices")
            : "None");
        ImGuiHelper.EndColumns();

        ImGui.End();
    }

    /// <summary>
    /// The set-orbit window: a parent body and the orbit's periapsis height above its surface,
    /// eccentricity and plane angles; "Current" copies the vehicle's own orbit in, "Set Orbit"
    /// teleports the vehicle onto the typed orbit at its periapsis now.
    /// </summary>
    private void DrawSetOrbitDebugWindow(Camera camera)
    {
        var size = new float2(420, 300);
        ImGui.SetNextWindowSize(size, ImGuiCond.Appearing);
        ImString title = "Set Orbit"u8;
        if (!ImGui.Begin(in title, ref Program.ShowSetOrbitDebugWindow, ImGuiWindowFlags.NoFocusOnAppearing))
        {
            ImGui.End();
            return;
        }

        // With nothing picked yet the window starts on the vehicle's own parent.
        if (_setOrbitBody is null && Parent is Astronomical parentBody)
            _setOrbitObject = new TransferObject(parentBody);

        ImString preview = _setOrbitObject.GetName();
        if (ImGui.BeginCombo("Body"u8, preview))
        {
            if (Universe.CurrentSystem is { } system)
            {
                for (var i = 0; i < system.Count; i++)
                {
                    var option = new TransferObject(i);
                    if (option.Body is not IParentBody)
                        continue;
                    ImString name = option.GetName();
                    if (ImGui.Selectable(name, option.GetKey() == _setOrbitObject.GetKey()))
                        _setOrbitObject = option;
                }
            }

            ImGui.EndCombo();
        }

        ImGui.InputDouble("Periapsis Height (m)"u8, ref _setOrbitPeriapsisHeight, 1000.0, 100_000.0);
        ImGui.InputDouble("Eccentricity"u8, ref _setOrbitEccentricity, 0.01, 0.1);
        ImGui.InputDouble("Inclination (deg)"u8, ref _setOrbitInclinationDeg, 1.0, 10.0);
        ImGui.InputDouble("Ascending Node (deg)"u8, ref _setOrbitLanDeg, 1.0, 10.0);
        ImGui.InputDouble("Arg. of Periapsis (deg)"u8, ref _setOrbitAopDeg, 1.0, 10.0);
        // Closed orbits only: a parabolic or hyperbolic entry has no semi-major axis to show.
        _setOrbitEccentricity = Math.Clamp(_setOrbitEccentricity, 0.0, 0.999);

        if (_setOrbitBody is { } body)
        {
            var periapsis = Relative2AbsoluteHeight(_setOrbitPeriapsisHeight, body);
            var sma = PeriapsisToSma(periapsis, _setOrbitEccentricity);
            ImGuiHelper.DrawTextWidget("Semi-Major Axis (m)", sma.ToString("F0"));

            if (ImGui.Button("Current"u8) && Orbit is { } current)
            {
                if (current.Parent is Astronomical currentParent)
                    _setOrbitObject = new TransferObject(currentParent);
                var data = current.GetData();
                _setOrbitEccentricity = Math.Clamp(data.Eccentricity, 0.0, 0.999);
                _setOrbitPeriapsisHeight = Absolute2RelativeHeight(SmaToPeriapsis(data.SemiMajorAxis, data.Eccentricity), current.Parent);
                _setOrbitInclinationDeg = data.Inclination * Constants.RADIANS_TO_DEGREES;
                _setOrbitLanDeg = data.LongitudeOfAscendingNode * Constants.RADIANS_TO_DEGREES;
                _setOrbitAopDeg = data.ArgumentOfPeriapsis * Constants.RADIANS_TO_DEGREES;
            }

            ImGui.SameLine();
            if (ImGui.Button("Set Orbit"u8))
            {
                var orbitData = new OrbitData(
                    Universe.GetElapsedTime(),
                    body.Mass,
                    periapsis,
                    _setOrbitEccentricity,
                    _setOrbitInclinationDeg / Constants.RADIANS_TO_DEGREES,
                    _setOrbitLanDeg / Constants.RADIANS_TO_DEGREES,
                    _setOrbitAopDeg / Constants.RADIANS_TO_DEGREES);
                Teleport(Orbit.Create(body, orbitData, OrbitColor));
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// The flight computer debug window: its attitude mode and, per control axis, the error angle
    /// and rate with the deadband state beside the phase-plane plot of the attitude controller
    /// (deadband box, switching and target lines, the current point).
    /// </summary>
    private void DrawFlightComputerDebugWindow(Camera camera)
    {
        var size = new float2(640, 760);
        ImGui.SetNextWindowSize(size, ImGuiCond.Appearing);
        ImString title = "Flight Computer Debug"u8;
        if (!ImGui.Begin(in title, ref Program.ShowFlightComputerDebug, ImGuiWindowFlags.NoFocusOnAppearing))
        {
            ImGui.End();
            return;
        }

        var fc = FlightComputer;
        ImGuiHelper.DrawTextWidget("Angle Deadband (deg)", (fc.AngleDeadband * Constants.RADIANS_TO_DEGREES).ToString("F3"));
        ImGuiHelper.DrawTextWidget("RCS Authority", fc.RcsTorqueAuthority.ToString());

        var context = new TerrainOverlayPhaseContext
        {
            plotBackgroundColor = new byte4(24, 24, 28, 255),
            plotGridLineColor = new byte4(110, 110, 120, 255),
            plotSwitchingLineColor = Color.Yellow.AsByte4,
            plotTargetLineColor = Color.Cyan.AsByte4,
            plotPointColor = Color.Red.AsByte4,
        };

        var drawList = ImGui.GetWindowDrawList();
        ImGuiHelper.BeginColumns(2, false);
        for (var axis = 0; axis < 3; axis++)
        {
            ImString label = axis switch { 0 => "Pitch (X)", 1 => "Yaw (Y)", _ => "Roll (Z)" };
            var angle = axis switch { 0 => fc.ErrorAngles.X, 1 => fc.ErrorAngles.Y, _ => fc.ErrorAngles.Z };
            var rate = axis switch { 0 => fc.ErrorRates.X, 1 => fc.ErrorRates.Y, _ => fc.ErrorRates.Z };
            var turnaround = axis switch { 0 => fc.AngleTurnaround.X, 1 => fc.AngleTurnaround.Y, _ => fc.AngleTurnaround.Z };
            var rateBit = axis switch { 0 => fc.RateBit.X, 1 => fc.RateBit.Y, _ => fc.RateBit.Z };
            var rateDeadband = axis switch { 0 => fc.RateDeadband.X, 1 => fc.RateDeadband.Y, _ => fc.RateDeadband.Z };
            var authority = axis switch { 0 => fc.RcsTorqueAuthority.X, 1 => fc.RcsTorqueAuthority.Y, _ => fc.RcsTorqueAuthority.Z };

            // The plot spans a few deadbands around zero, and the rate a few rate bits; an axis
            // without authority has an infinite bit, so it falls back to a fixed span.
            var angleSpan = MathF.Min(MathF.Max(4f * fc.AngleDeadband, 0.05f), MathF.PI);
            var rateSpan = float.IsFinite(rateBit) && rateBit > 0f ? MathF.Max(4f * rateBit, 0.005f) : 0.05f;
            DrawTerrainOverlayTrace(drawList, label, angle, rate, turnaround, rateBit, rateDeadband, authority,
                new float2(-angleSpan, angleSpan), new float2(-rateSpan, rateSpan),
                fc.RateDeadbandStates[axis], ref context);
        }

        ImGuiHelper.EndColumns();
        ImGui.End();
    }

    /// <summary>
    /// Draws every nozzle's thrust line (from the exhaust point against the exhaust direction,
    /// the hovered engine's thicker and yellow) and, with gimbals shown, each gimbal's pivot and
    /// axes, over the viewport.
    /// </summary>
    private void DrawEngineDebugOverlay(Viewport viewport)
    {
        var camera = viewport.GetCamera();
        var asmb2Ego = GetMatrixAsmb2Ego(camera);
        var drawList = ImGuiHelper.GetMainOverlayDrawList();
        var asmb2EgoRotation = Asmb2Ego;

        foreach (var nozzle in Parts.RocketNozzles.Modules)
        {
            var part = nozzle.Parent;
            var locationVehicleAsmb = part.PositionVehicleAsmbOffset((double3)nozzle.LocationAsmb);
            var exhaustVehicleAsmb = Double3Ex.Transform((double3)nozzle.ExhaustDirectionAsmb, part.Asmb2VehicleAsmb);
            var startEgo = locationVehicleAsmb.Transform(asmb2Ego);
            var thrustEgo = Double3Ex.Transform(-exhaustVehicleAsmb, asmb2EgoRotation);
            // The line is as long as the vehicle's bounding radius, so it reads at any size.
            var endEgo = startEgo + thrustEgo * Math.Max(BoundingSphereRadiusBody, 1f);

            var start = viewport.Position + camera.EgoToScreen(startEgo, true);
            var end = viewport.Position + camera.EgoToScreen(endEgo, true);
            if (float.IsNaN(start.X) || float.IsNaN(end.X))
                continue;

            var hovered = nozzle.InstanceId == _engineDebugHoveredNozzleId;
            var color = hovered ? Color.Yellow.AsByte4 : new byte4(255, 140, 0, 255);
            drawList.AddLine(start, end, color, hovered ? 4f : 2f);
            drawList.AddCircleFilled(start, hovered ? 6f : 3f, color);
        }

        if (!_showGimbalDebug)
            return;

        foreach (var gimbal in Parts.Modules.Get<Gimbal>())
        {
            var part = gimbal.Parent;
            var pivotEgo = part.PositionVehicleAsmbOffset(gimbal.PositionAsmb).Transform(asmb2Ego);
            var gimbal2Ego = QuaternionEx.Concatenate(QuaternionEx.Concatenate(gimbal.Gimbal2Asmb, part.Asmb2VehicleAsmb), asmb2EgoRotation);
            var pivot = viewport.Position + camera.EgoToScreen(pivotEgo, true);
            if (float.IsNaN(pivot.X))
                continue;

            var axisLength = Math.Max(0.5 * BoundingSphereRadiusBody, 0.5);
            var axisX = viewport.Position + camera.EgoToScreen(pivotEgo + Double3Ex.Transform(double3.UnitX, gimbal2Ego) * axisLength, true);
            var axisY = viewport.Position + camera.EgoToScreen(pivotEgo + Double3Ex.Transform(double3.UnitY, gimbal2Ego) * axisLength, true);
            var axisZ = viewport.Position + camera.EgoToScreen(pivotEgo + Double3Ex.Transform(double3.UnitZ, gimbal2Ego) * axisLength, true);
            drawList.AddLine(pivot, axisX, Color.Red.AsByte4, 2f);
            drawList.AddLine(pivot, axisY, Color.Green.AsByte4, 2f);
            drawList.AddLine(pivot, axisZ, Color.Blue.AsByte4, 2f);
            drawList.AddCircle(pivot, 5f, Color.White.AsByte4);
        }
    }

    /// <summary>
    /// The physics overlays chosen in the physics debug window: the bounding box and sphere about
    /// the geometric centre, every collider shape, the action sphere, each inert and propellant
    /// mass as a dot sized by its share, and the grab rails' nodes.
    /// </summary>
    private void DrawPhysicsDebugOverlay(Camera camera)
    {
        var asmb2Ego = GetMatrixAsmb2Ego(camera);
        var asmb2EgoRotation = Asmb2Ego;
        var viewportPos = ImGui.GetMainViewport().Pos;
        var gizmos = Program.GizmosRenderer;
        var geometricCenterEgo = ((double3)CenterOfMassAsmbF + (double3)MassToGeometryAsmbF).Transform(asmb2Ego);

        if (_showBoundingBox)
        {
            gizmos.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Box, geometricCenterEgo, asmb2EgoRotation,
                (double3)BoundingBoxHalfExtentsAsmb, Color.Yellow);
        }

        if (_showBoundingSphere)
        {
            gizmos.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Sphere, geometricCenterEgo, asmb2EgoRotation,
                new double3(BoundingSphereRadiusBody, 0, 0), Color.Cyan);
        }

        if (_showColliders)
        {
            foreach (var collider in Parts.Modules.Get<ColliderModule>())
            {
                if (!collider.Handle.Exists)
                    continue;
                var positionEgo = collider.PositionVehicleAsmb.Transform(asmb2Ego);
                var collider2Ego = QuaternionEx.Concatenate(collider.Collider2VehicleAsmb, asmb2EgoRotation);
                ClutterEcotypePhysicalData.DrawColliderShape(collider.Handle, positionEgo, collider2Ego, GizmosRenderer.DebugColliderColor);
            }
        }

        if (_showActionSphere)
        {
            var actionSphere = _threadWorkerUpdateState.ActionSpherePhys;
            DrawActionSphere(camera, viewportPos, GetPositionCce(), actionSphere.Radius);
        }

        if (_showMasses)
        {
            foreach (var inert in Parts.Modules.Get<InertMass>())
            {
                var part = inert.Parent;
                var asmb2VehicleAsmb = part.Asmb2VehicleAsmb;
                DrawSingleMassDebugOverlay(camera, in inert.MassPropertiesAsmb, float3.Pack(part.PositionVehicleAsmb),
                    floatQuat.Pack(ref asmb2VehicleAsmb), Color.White.AsByte4);
            }

            var moleStates = Parts.Moles.States;
            foreach (var store in Parts.SubstanceStores)
            {
                var massVehicleAsmb = store.ComputeMassPropertiesVehicleAsmb(moleStates);
                if (!(massVehicleAsmb.Props.Mass > 0f))
                    continue;
                DrawSingleMassDebugOverlay(camera, in massVehicleAsmb, float3.Zero, floatQuat.Identity, Color.Cyan.AsByte4);
            }
        }

        if (_showGrabRails)
        {
            var drawList = ImGui.GetForegroundDrawList(default);
            foreach (var rail in Parts.Modules.Get<GrabRail>())
            {
                var part = rail.Parent;
                foreach (var node in rail.Nodes)
                {
                    var nodeEgo = part.PositionVehicleAsmbOffset(node.PositionValue).Transform(asmb2Ego);
                    var screen = viewportPos + camera.EgoToScreen(nodeEgo, true);
                    if (!float.IsNaN(screen.X))
                        drawList.AddCircleFilled(screen, 4f, Color.Green.AsByte4);
                }
            }
        }
    }

    /// <summary>
    /// One engine core's entry in the engine debug tree: its throttle, flow, propellant and
    /// burn-time state and chamber and exit conditions, with its nozzles' exhaust points; hovering
    /// the entry (or its controller) marks the core's first nozzle for the overlay.
    /// </summary>
    private void DrawRocketCoreDebugTree(
        ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.StateList.ModuleAndStateRef item,
        bool isHovered)
    {
        var core = item.Module;
        ref readonly var state = ref item.State;
        var firstNozzle = core.Rocket is { Nozzles.Length: > 0 } rocket ? rocket.Nozzles[0] : null;

        ImString label = $"{core.InstanceId}: {core.TemplateId}";
        var open = ImGui.TreeNode(label);
        if ((isHovered || ImGuiDorderenEx.IsItemHovered()) && firstNozzle != null)
            _engineDebugHoveredNozzleId = firstNozzle.InstanceId;
        if (!open)
            return;

        ImGuiHelper.BeginColumns(2, false);
        ImGuiHelper.DrawTextWidget("Throttle", state.Throttle.ToString("F3"));
        ImGuiHelper.DrawTextWidget("Mass Flow (kg/s)", state.MassFlowRate.ToString("F3"));
        ImGuiHelper.DrawTextWidget("Propellant", state.IsPropellantAvailable ? "Available" : "None");
        ImGuiHelper.DrawTextWidget("Thrust Time Left (s)", state.ThrustTimeRemaining.ToString("F3"));
        ImGuiHelper.DrawTextWidget("Min Thrust Time Left (s)", state.MinThrustTimeRemaining.ToString("F3"));
        ImGuiHelper.DrawTextWidget("Chamber Pressure (Pa)", state.Conditions.Core.Pressure.ToString("F0"));
        ImGuiHelper.DrawTextWidget("Chamber Temperature (K)", state.Conditions.Core.Temperature.ToString("F0"));
        ImGuiHelper.DrawTextWidget("Exit Pressure (Pa)", state.Conditions.Exit.Pressure.ToString("F1"));
        ImGuiHelper.DrawTextWidget("Exit Temperature (K)", state.Conditions.Exit.Temperature.ToString("F0"));
        ImGuiHelper.EndColumns();

        if (core.Rocket is { } coreRocket)
        {
            foreach (var nozzle in coreRocket.Nozzles)
            {
                ImString nozzleLabel = $"Nozzle {nozzle.InstanceId}: throat {nozzle.ThroatArea:G4} m2 at {nozzle.LocationAsmb}";
                ImGui.Bullet();
                ImGui.SameLine();
                ImGui.Text(in nozzleLabel);
                if (ImGuiDorderenEx.IsItemHovered())
                    _engineDebugHoveredNozzleId = nozzle.InstanceId;
            }
        }

        ImGui.TreePop();
    }

    /// <summary>
    /// Draws the terrain patch the vehicle collides with, as the worker last published it, in
    /// the viewport's line pass: the full grid with its diagonals in fine mode or the outline in
    /// coarse mode, with the guard quads, lifted a little off the ground.
    /// </summary>
    private void SubmitTerrainDebugOverlay(Viewport viewport)
    {
        if (!_terrainDebugAnchor.IsValid || _terrainDebugVerticesCcf.Length == 0 || Parent is not Celestial celestial)
            return;

        var camera = viewport.GetCamera();
        var positionParentEgo = camera.GetPositionEgo(celestial);
        // The bubble frame has the celestial-fixed axes, so its rotation into the celestial-
        // centred frame is the celestial's.
        var bub2Cce = celestial.GetCcf2Cce();
        var vertexResolution = (int)Math.Round(Math.Sqrt(_terrainDebugVerticesCcf.Length));
        var quadResolution = vertexResolution - 1;
        if (quadResolution < 1)
            return;

        // OrbitLinePass ends a strip at a vertex with float.MaxValue in every component.
        var lineBreakPosition = new float3(float.MaxValue);
        var lineBreakColor = Color.Magenta.AsByte4;
        if (_terrainDebugCoarseMode)
            SubmitTerrainDebugCoarse(viewport, positionParentEgo, bub2Cce, quadResolution, lineBreakPosition, lineBreakColor);
        else
            SubmitTerrainDebugFine(viewport, positionParentEgo, bub2Cce, quadResolution, vertexResolution, lineBreakPosition, lineBreakColor);
    }

    #endregion
}
