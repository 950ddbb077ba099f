using System.Diagnostics;
using System.Reflection;
using DORDEREN;
using Ellatix.Numerics;

/// <summary>
/// Runs inside a game process that a test starts with DOTNET_STARTUP_HOOKS naming this assembly,
/// doing what the environment's TESTS_ACT names. "hud" (tests/Hud, tests/Input): twice a second in flight it
/// prints how many of the program's four canvases have their gauge bundles built, the HUD layout
/// selected and the game-time canvas's offset, and the seconds that canvas shows, each of its
/// digits as its binding packs it for the gauge pipeline (the shown digit in bits 6-11 of the
/// second word); and what the flight canvas's altitude and speed digits show beside the controlled
/// vehicle's figures, and which canvases draw; the flight computer's attitude mode and target,
/// where the navball canvas's first target button (PRO) is on the screen, where the sequence
/// canvas is and the frame count ("hudcanvas": the same, in the gauge editor's Canvas mode).
/// "deltav" (tests/DeltaV) prints the controlled vehicle's delta-v (PrintDeltaV), "planner"
/// (tests/Transfer) the transfer planner's state (PrintPlanner). The others
/// (tests/Start's RenderTests), once the started system has drawn 100
/// frames, write "tests: ready" to the game's output, and three seconds later act, then write
/// "tests: done": "physicsdebug": the physics debug
/// window's bounding box, colliders and masses ticked; "antialiasing": the settings' anti-aliasing
/// turned off, on at 4× and off again, five times in all, the renderer rebuilt after each, as the
/// settings window's Apply and the rebuild it schedules do;
/// "crew": where the controlled vehicle's root part, the crew pod, is on the screen ("tests: crew pod
/// at X,Y"), as the part window reckons it; "grid" (tests/Map): six seconds into the map "tests: grid on", three seconds later
/// the interface's map grid setting turned off ("tests: grid off"), and once the map has been left,
/// "tests: grid off out of the map" and three seconds later the setting on again; "portraits"
/// (tests/Crew): with the interface's crew portrait cameras setting on, then off, three seconds
/// after each how many portrait viewports render and where the crew canvas is ("tests: portraits
/// on, 1 rendering, canvas at X,Y size W,H"); "camera" (tests/Camera):
/// twice a second where the main camera is ("tests: camera near ..."); "explode" and "glints" (tests/Camera):
/// the controlled vehicle exploded, and the distant glints counted, as their branches say;
/// "lights" (tests/Lights): for a minute and a half, as each frame ends, "tests: lights N at frame F, on
/// B": the most lights the light system listed during it and whether the controlled vehicle's lights are on; "shadows"
/// (tests/Lights): once the Sun is in sight of the main viewport (its lighting block says so) time
/// stopped, three seconds later "tests: sunlit", five seconds later the vessels' cascade shadows
/// turned off ("tests: shadows off"); "daylight" (tests/Sky): once the Sun rises high over the
/// controlled vehicle "tests: daylight", eight seconds later the Atmosphere setting off ("tests:
/// atmosphere off"), eight more and on again ("tests: atmosphere on"); "bloom" (tests/Sky): both bloom settings off;
/// "chute" (tests/Parachute): the start vehicle dropped 9 km above the ground, its chute armed, time run
/// and the chute's flight printed ("tests: chute State at H m, V m/s, M kg, ρ kg/m3, cda A m2");
/// "ocean" (tests/Ocean): the ocean's height under the camera and the frames drawn after, then the ocean off;
/// "editor" (tests/Editor): the Parts window's categories with
/// their parts ("tests: category Tanks: UpperTank LowerTank") and the parts with an image, then
/// while the editor is open the parts of the vehicle being built and, while a part is held, where
/// the pointer seats its top connector on the vehicle's free bottom one ("tests: seat at X,Y"), the
/// unsaved-changes confirmation and the parts the saved vehicle loads back with; once a vehicle is launched, each second for ten its situation and how
/// high its bottom stands over the ground; then the editor opened again until it is left.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        var act = Environment.GetEnvironmentVariable("TESTS_ACT");
        if (act is null) return;
        // "hudcanvas": the same, with the gauge editor in Canvas mode from the start.
        if (act == "hudcanvas")
            GaugeCanvas.EditorMode = CanvasEditorMode.Canvas;
        new Thread(act is "hud" or "hudcanvas" ? PrintHud : act == "deltav" ? PrintDeltaV : act == "planner" ? PrintPlanner : () =>
        {
            while (Program.FrameNumber < 100) Thread.Sleep(100);
            Console.WriteLine("tests: ready");
            Thread.Sleep(3000);
            if (act == "physicsdebug")
            {
                foreach (var flag in (string[])["_showBoundingBox", "_showColliders", "_showMasses"])
                    typeof(Vehicle).GetField(flag, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
                Program.ShowPhysicsDebug = true;
            }
            else if (act == "approach")
            {
                // tests/Map: the start vehicle staged, its lower stage Rocket_1 sent on a polar
                // orbit from the opposite point (the two come closest a quarter orbit on) and targeted.
                var vehicle = Program.ControlledVehicle!;
                vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
                Vehicle? lower;
                while ((lower = Universe.CurrentSystem!.Get("Rocket_1") as Vehicle) is null) Thread.Sleep(100);
                var state = vehicle.Orbit.StateVectors;
                var polar = double3.Cross(state.PositionCci, state.VelocityCci).Normalized() * state.VelocityCci.Length();
                var orbit = Orbit.CreateFromStateCci((Celestial)vehicle.Parent, Universe.GetElapsedTime(), -state.PositionCci, polar, lower.OrbitColor);
                // Targeted once the teleport has put it on the polar orbit, across the vehicle's path;
                // asked again every five seconds, as one made while the staged part is still being
                // set up may not hold. The frame may be replacing its flight plan's patches while
                // this thread reads them, and a read that meets an empty list waits on.
                bool Across()
                {
                    try { return Math.Abs(double3.Dot(lower.Orbit.StateVectors.VelocityCci, state.VelocityCci)) <= 1.0; }
                    catch (ArgumentOutOfRangeException) { return false; }
                }
                for (var wait = 0; !Across(); wait++)
                {
                    if (wait % 50 == 0) InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData { Vehicle = lower, Orbit = orbit });
                    Thread.Sleep(100);
                }
                vehicle.SetTarget(lower);
                Console.WriteLine("tests: targeted");
            }
            else if (act == "antialiasing")
            {
                // Five changes in a row, each once the frames after the last rebuild are drawn; how
                // long ten frames take before the first and after each rebuild's own frame.
                Console.WriteLine($"tests: ten frames in {TenFrames():0.00} s");
                foreach (var method in (GameSettings.AntiAliasing[])[GameSettings.AntiAliasing.Disabled, GameSettings.AntiAliasing.MultisampleX4,
                             GameSettings.AntiAliasing.Disabled, GameSettings.AntiAliasing.MultisampleX4, GameSettings.AntiAliasing.Disabled])
                {
                    var frame = Program.FrameNumber;
                    GameSettings.Current.AntiAliasingMethod = method;
                    Program.ScheduleRendererRebuild();
                    while (Program.FrameNumber < frame + 2) Thread.Sleep(10);
                    Console.WriteLine($"tests: anti-aliasing {method}, ten frames in {TenFrames():0.00} s");
                }
            }
            else if (act == "crew")
            {
                var camera = Program.GetMainCamera();
                var vehicle = Program.ControlledVehicle!;
                var at = camera.EgoToScreen(vehicle.Parts.Root.PositionEgo(vehicle.GetMatrixAsmb2Ego(camera)));
                Console.WriteLine($"tests: crew pod at {at.X:0},{at.Y:0}");
            }
            else if (act == "grid")
            {
                while (Program.ControlledVehicle is null || Program.GetCameraMode() != CameraMode.Map) Thread.Sleep(100);
                Thread.Sleep(6000);
                Console.WriteLine("tests: grid on");
                Thread.Sleep(3000);
                GameSettings.Current.Interface.MapGridToggle = false;
                Console.WriteLine("tests: grid off");
                while (Program.GetCameraMode() == CameraMode.Map) Thread.Sleep(100);
                Thread.Sleep(2000);
                Console.WriteLine("tests: grid off out of the map");
                Thread.Sleep(3000);
                GameSettings.Current.Interface.MapGridToggle = true;
            }
            else if (act == "portraits")
            {
                foreach (var on in (bool[])[true, false])
                {
                    GameSettings.Current.Interface.CrewPortraitCameras = on;
                    Thread.Sleep(3000);
                    var (at, size) = (Program.CrewPortraitsCanvas!.GetPixelsMin(), Program.CrewPortraitsCanvas.GetPixelsSize());
                    var rendering = Program.Viewports.Count(viewport => viewport.Is(ViewportType.CharacterPortrait) && viewport.RendersThisFrame());
                    Console.WriteLine($"tests: portraits {(on ? "on" : "off")}, {rendering} rendering, canvas at {at.X:0},{at.Y:0} size {size.X:0},{size.Y:0}");
                    Thread.Sleep(5000);
                }
            }
            else if (act == "camera")
            {
                // tests/Camera: twice a second, the main camera's nearby body, its altitude, its
                // latitude and longitude on the body and the followed object's reference frame.
                while (true)
                {
                    var camera = Program.GetMainCamera();
                    if (camera.NearbyCelestial is { } body)
                    {
                        var dir = body.GetPositionCce(camera).Normalized().Transform(body.GetCce2Ccf());
                        Console.WriteLine($"tests: camera near {body.Id} at {camera.CurrentAltitudeKm:0.0} km, latitude {Math.Asin(dir.Z) * 180 / Math.PI:0.00}, " +
                                          $"longitude {Math.Atan2(dir.Y, dir.X) * 180 / Math.PI:0.00}, following {camera.Following?.Id} in {camera.Following?.OrbitView.ReferenceFrame}");
                    }
                    else Console.WriteLine("tests: camera near nothing");
                    Thread.Sleep(500);
                }
            }
            else if (act == "explode")
            {
                // tests/Camera: the controlled vehicle sent through its destruction as the Explosion
                // Editor's button sends it, then the particle emitters in use and the frame.
                var vehicle = Program.ControlledVehicle!;
                int InUse() => Program.Instance.ParticleSystem.EmitterPool.Emitters.Count(emitter => !emitter.CanAcquireFromPool);
                Console.WriteLine($"tests: {InUse()} emitters before");
                while (!vehicle.IsDisposed)
                {
                    InputEvents.VehicleExplodeBuffer.Add(new InputEvents.VehicleExplodeData { Vehicle = vehicle });
                    Thread.Sleep(2000);
                }
                for (var i = 0; i < 6; i++)
                {
                    Thread.Sleep(500);
                    Console.WriteLine($"tests: {InUse()} emitters at frame {Program.FrameNumber}");
                }
            }
            else if (act == "glints")
            {
                // tests/Camera: the distant rendering's instances in the main viewport (the most a
                // frame slot holds over two seconds), with the glint setting on, then off.
                int Instances()
                {
                    var lookup = (System.Collections.IDictionary)typeof(StaticCelestialDistanceRendering)
                        .GetField("ViewportDataLookup", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
                    var data = lookup[Program.MainViewport]!;
                    var slots = (DORDEREN.Rendering.DeviceVector[])data.GetType().GetField("InstancesDevice")!.GetValue(data)!;
                    var most = 0;
                    for (var i = 0; i < 20; i++, Thread.Sleep(100))
                        most = Math.Max(most, slots.Max(slot => (int)slot.ElementCount));
                    return most;
                }
                Console.WriteLine($"tests: {Instances()} instances with glints");
                GameSettings.Current.Graphics.DistantGlints = false;
                // Every frame slot written again since (a frame can take most of a second on lavapipe).
                for (var frame = Program.FrameNumber; Program.FrameNumber < frame + 4;) Thread.Sleep(50);
                Console.WriteLine($"tests: {Instances()} instances without glints");
            }
            else if (act == "lights")
            {
                // Each frame as the next starts, for a minute and a half: the most lights listed
                // while it ran (the list is empty for a moment after the frame clears it, and a
                // single look could fall there).
                var until = Environment.TickCount64 + 90_000;
                var most = 0;
                for (var frame = Program.FrameNumber; Environment.TickCount64 < until; Thread.Sleep(1))
                {
                    most = Math.Max(most, Program.LightSystem.Lights.Length);
                    if (Program.FrameNumber == frame) continue;
                    Console.WriteLine($"tests: lights {most} at frame {frame}, on {Program.ControlledVehicle?.LightsOn}");
                    frame = Program.FrameNumber;
                    most = 0;
                }
            }
            else if (act == "shadows")
            {
                while (GlobalShaderBindings.LightingData(Program.MainViewport.Index).SunDirection.W < 1f) Thread.Sleep(50);
                Program.TerminalInterface.Execute("simspeed 0");
                Thread.Sleep(3000);
                Console.WriteLine("tests: sunlit");
                Thread.Sleep(5000);
                GameSettings.Current.Graphics.VesselCascadeShadows = false;
                Console.WriteLine("tests: shadows off");
                Thread.Sleep(60_000);
            }
            else if (act == "daylight")
            {
                // The Sun (at the system's origin) rising past 17 degrees above the vehicle's horizon.
                for (double sine = -1, last = -1; sine < 0.3 || sine < last; Thread.Sleep(200))
                    if (Program.ControlledVehicle is { Parent: { } earth } vehicle)
                        (last, sine) = (sine, double3.Dot(double3.Normalize(vehicle.GetPositionEcl() - earth.GetPositionEcl()), double3.Normalize(-earth.GetPositionEcl())));
                Console.WriteLine("tests: daylight");
                foreach (var on in (bool[])[false, true])
                {
                    Thread.Sleep(8000);
                    GameSettings.Current.Graphics.Atmosphere = on;
                    Console.WriteLine($"tests: atmosphere {(on ? "on" : "off")}");
                }
            }
            else if (act == "bloom")
            {
                GameSettings.Current.Graphics.GlobalBloom = GameSettings.Current.Graphics.ThresholdBloom = false;
                Console.WriteLine("tests: bloom off");
            }
            else if (act == "chute")
            {
                // The start vehicle dropped 9 km above the ground under it, at rest in the air, its
                // parachute armed as staging arms it, then time run at real speed while twice a
                // second its chute's state, height, speed, mass, the air's density and the
                // canopy's drag area print, until it rests on the ground.
                var vehicle = Program.ControlledVehicle!;
                var earth = (Celestial)vehicle.Parent;
                var dir = vehicle.Orbit.StateVectors.PositionCci / vehicle.Orbit.StateVectors.PositionCci.Length();
                var position = dir * (earth.MeanRadius + earth.GetTerrainHeightFromDirCci(dir, true) + 9000);
                var drop = Orbit.CreateFromStateCci(earth, Universe.GetElapsedTime(), position, double3.Cross(((IParentBody)earth).GetAngularVelocityCci(), position), vehicle.OrbitColor);
                InputEvents.TeleportInputBuffer.Add(new InputEvents.TeleportInputData { Vehicle = vehicle, Orbit = drop });
                foreach (var deploy in vehicle.Parts.Modules.Get<ParachuteDeploy>()) deploy.SetIsActive(vehicle, true);
                Thread.Sleep(1000);
                Universe.SetSimulationSpeed(1.0);
                for (var i = 0; i < 600; i++)
                {
                    Thread.Sleep(500);
                    var chute = vehicle.Parts.Modules.Get<Parachute>()[0];
                    var cda = ParachutePhysics.CdA(in chute.Tuning, chute.State, chute.Fill, chute.DisreefProgress);
                    Console.WriteLine($"tests: chute {Parachute.StateLabel(chute.State)} at {vehicle.GetRadarAltitude():0} m, {vehicle.GetSurfaceSpeed():0.00} m/s, {vehicle.TotalMass:0} kg, {vehicle.PhysicsEnvironment.AtmosphericDensity:0.0000} kg/m3, cda {cda:0.0} m2, {vehicle.Situation}");
                    if (vehicle.Situation.HasAnyContact()) break;
                }
            }
            else if (act == "ocean")
            {
                // tests/Ocean: the ocean renderer's height for the sea under the main camera, the
                // radius of the nearby body's ocean, and the frames drawn over five seconds; then
                // the Ocean setting turned off.
                var camera = Program.GetMainCamera();
                var body = camera.NearbyCelestial!;
                var ocean = Program.GetOceanRenderer()!;
                var under = body.GetPositionCce(camera).Normalized().Transform(body.GetCce2Ccf()) * body.MeanRadius;
                var frame = Program.FrameNumber;
                Console.WriteLine($"tests: ocean on {body.Id} at {ocean.GetOceanHeightAtPositionCcf(body, under):0.###} m, " +
                                  $"radius {ocean._celestialToOceanRenderData[body.Hash].OceanRadius / 1000:0.###} km");
                Thread.Sleep(5000);
                Console.WriteLine($"tests: {Program.FrameNumber - frame} frames");
                GameSettings.Current.Graphics.Ocean = false;
                Console.WriteLine("tests: ocean off");
                Thread.Sleep(4000);
            }
            else if (act == "editor")
            {
                var tags = (List<EditorTag>)typeof(VehicleEditor).GetField("_editorTags", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
                var notCategories = (List<EditorTag>)typeof(VehicleEditor).GetField("_notaCategorylist", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
                var listed = ModLibrary.AllParts.GetList().Where(part => !part.IsSubPart && !part.IsHidden).ToList();
                foreach (var tag in tags.Where(tag => !notCategories.Contains(tag)))
                    Console.WriteLine($"tests: category {tag.Tag}: {string.Join(' ', listed.Where(part => part.HasEditorTag(tag)).Select(part => part.Id))}");
                Console.WriteLine($"tests: images {string.Join(' ', listed.Where(part => part.Thumbnail != null).Select(part => part.Id))}");
                while (Program.Editor is null) Thread.Sleep(100);
                var built = -1;
                var (confirming, saved) = (false, false);
                // The unsaved-changes confirmation as it shows and goes and, once the vehicle's save
                // is written, the parts it loads back with.
                void Watch(VehicleEditor editor)
                {
                    var confirm = (bool)typeof(VehicleEditor).GetField("_showExitConfirm", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(editor)!;
                    var targets = (List<PartTree>)typeof(VehicleEditor).GetField("_exitConfirmTargets", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(editor)!;
                    if (confirm != confirming)
                        Console.WriteLine((confirming = confirm) ? $"tests: confirm {string.Join(' ', targets.Select(tree => tree.Root.Template.Id))}" : "tests: confirm closed");
                    if (!saved && VehicleSaves.AsSpan().ToArray().FirstOrDefault(save => save.Id == editor.EditingSpace.Id) is UncompressedVehicleSave save)
                    {
                        saved = true;
                        var data = VehicleSaveData.LoadFrom(save);
                        var tree = PartTree.Deserialize(new PartTreeData { Root = data.RootPartInstance, SequenceEnvironments = data.SequenceEnvironments, FuelLinks = data.FuelLinks });
                        Console.WriteLine($"tests: saved {string.Join(' ', tree.Parts.ToArray().Select(part => part.Template.Id).Order())}, built {string.Join(' ', editor.EditingSpace.AllParts.ToArray().Select(part => part.Template.Id).Order())}");
                    }
                }
                while (Program.Editor is { } editor)
                {
                    Watch(editor);
                    if (editor.EditingSpace.AllParts.Length != built)
                        Console.WriteLine($"tests: building {built = editor.EditingSpace.AllParts.Length} parts");
                    if (editor.Highlighted is { Grabbed: true } held && held.Connectors.Find(connector => connector.Id == "Top") is { } top)
                    {
                        var camera = Program.GetMainCamera();
                        var matrix = editor.EditingSpace.GetMatrixAsmb2Ego(camera);
                        foreach (var part in editor.EditingSpace.AllParts)
                            foreach (var connector in part.Connectors)
                                if (!ReferenceEquals(part, held) && connector.Id == "Bottom" && connector.Connection is null)
                                {
                                    var seat = camera.EgoToScreen(connector.PositionEgo(matrix)) - camera.EgoToScreen(top.PositionEgo(matrix));
                                    Console.WriteLine($"tests: seat at {seat.X + editor.CursorPositionScreen.X:0},{seat.Y + editor.CursorPositionScreen.Y:0}");
                                }
                    }
                    Thread.Sleep(300);
                }
                Vehicle? launched;
                while ((launched = Program.ControlledVehicle) is null || launched.Id == "Rocket") Thread.Sleep(100);
                for (var i = 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    var props = launched.Props;
                    var bottom = launched.GetPositionCce().Length() - ((Celestial)launched.Parent).MeanRadius - (props.BoundingBoxAsmb.HalfWidth - props.MassToGeometryAsmb.X);
                    Console.WriteLine($"tests: launched {launched.Id} {props.Situation} bottom {bottom:0.000}");
                }
                // Back in the editor with unsaved work, until the confirmation lets it go.
                while (Program.Editor is null) Thread.Sleep(100);
                (confirming, saved) = (false, true);
                Console.WriteLine("tests: editor again");
                while (Program.Editor is { } again)
                {
                    Watch(again);
                    Thread.Sleep(300);
                }
                Console.WriteLine("tests: editor left");
            }
            Console.WriteLine($"tests: done at frame {Program.FrameNumber}");
        }) { IsBackground = true }.Start();
    }

    /// <summary>How long, in seconds, the game takes to draw its next ten frames.</summary>
    private static double TenFrames()
    {
        var (frame, start) = (Program.FrameNumber, Stopwatch.GetTimestamp());
        while (Program.FrameNumber < frame + 10) Thread.Sleep(10);
        return Stopwatch.GetElapsedTime(start).TotalSeconds;
    }

    /// <summary>
    /// "deltav" (tests/DeltaV): twice a second in flight, the controlled vehicle's total delta-v,
    /// each sequence's, and each engine's vacuum specific impulse by its part's template.
    /// </summary>
    private static void PrintDeltaV()
    {
        while (true)
        {
            Thread.Sleep(500);
            if (Program.ControlledVehicle is not { } vehicle) continue;
            var performance = vehicle.Parts.PerformanceSequences;
            var sequences = string.Join(" ", performance.PerformanceSequences.ToArray().Select(sequence => sequence.DeltaV.ToString("F1")));
            var isp = string.Join(" ", vehicle.Parts.Modules.Get<EngineController>().ToArray().Select(engine =>
                $"{engine.Parent.FullPart.Template.Id}={engine.VacuumData.ThrustMax.Length() / engine.VacuumData.MassFlowRateMax / Constants.STANDARD_GRAVITY:F3}"));
            Console.WriteLine($"deltav: total {performance.TotalDeltaV:F1}, sequences {sequences}, isp {isp}");
        }
    }

    /// <summary>
    /// "planner" (tests/Transfer): twice a second in flight, whether the transfer planner's window
    /// shows, its calculation's progress, whether a pork chop is calculated, the selected
    /// transfer's ΔV and departure, the burns of the controlled vehicle's plan and the game's time.
    /// </summary>
    private static void PrintPlanner()
    {
        object? Field(string name) => typeof(TransferPlanner).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        while (true)
        {
            Thread.Sleep(500);
            if (Program.ControlledVehicle is not { } vehicle) continue;
            var progress = Field("_transferWorker") is TransferTask task ? task.AmountComplete + task.WorkerEvents.Sum(worker => worker?.AmountComplete ?? 0) : 0;
            var selected = Field("_selectedEntry") is OrbitalTransfers.PorkChopEntry entry ? $"{entry.TransferData.TransferDvVlf.Length():F1} m/s at {entry.TransferData.Start.Seconds():F0} s" : "none";
            Console.WriteLine($"planner: shown {TransferPlanner.ShowPlanWindow}, calculating {Field("_transferBeingCalculated")} {progress}/{TransferTask.TOTAL_SIZE}, " +
                              $"calculated {Field("_transferCalculated")}, selected {selected}, burns {vehicle.BurnPlan.BurnCount}, time {Universe.GetElapsedTime().Seconds():F0} s");
        }
    }

    private static void PrintHud()
    {
        while (true)
        {
            Thread.Sleep(500);
            if (Program.ControlledVehicle == null || Program.GameTimeCanvas is not { } time) continue;
            var built = new[] { Program.SequenceCanvas, Program.GameTimeCanvas, Program.BurnCanvas, Program.CrewPortraitsCanvas }.Count(canvas => canvas?.Bundles.Length > 0);
            long Number(string component) => time.Components.Single(c => c.Name == component).Rects
                .OfType<GaugeDigitReference>().Aggregate(0L, (value, digit) => value * 10 + (digit.Binding!.PackData().Y >> 6 & 63));
            var shown = Number("GameTimeYearsDigits") * 31536000 + Number("GameTimeDaysDigits") * 86400 +
                        Number("GameTimeHoursDigits") * 3600 + Number("GameTimeMinsDigits") * 60 + Number("GameTimeSecsDigits");
            Console.WriteLine($"hud: {built} canvases built, layout {LayoutSaves.Selected?.Id}, game time at {time.Offset.X:0.###},{time.Offset.Y:0.###} shows {shown} s");
            var vehicle = Program.ControlledVehicle!;
            var flight = GaugeCanvas.AllCanvases.Single(canvas => canvas.Id == "FlightCanvas");
            double Metres(string component)
            {
                var bindings = flight.Components.Single(c => c.Name == component).Rects.OfType<GaugeDigitReference>().Select(digit => digit.Binding!).ToList();
                var mantissa = bindings.SkipLast(1).Aggregate(0, (value, binding) => value * 10 + (int)(binding.PackData().Y >> 6 & 63));
                return UnitPacking.UnpackToMeters(mantissa * 10 + (int)bindings[^1].PackData().Y, 0);
            }
            var drawn = GaugeCanvas.AllCanvases.Where(canvas => canvas.IsDrawn).Select(canvas => canvas.Id);
            var computer = vehicle.FlightComputer;
            var navball = GaugeCanvas.AllCanvases.Single(canvas => canvas.Id == "NavBallCanvas");
            var targets = navball.Components.Single(c => c.Name == "TargetButtons");
            var prograde = targets.Rects.OfType<GaugeButtonReference>().First();
            var targetsSize = navball.RenderResolution * targets.Size.ToUv(navball.RenderResolution);
            var button = navball.GetPixelsMin() + targets.GetPixelsMin(navball.RenderResolution) +
                         targetsSize * new Ellatix.Numerics.float2((float)(prograde.X + prograde.Z) / 2, (float)(prograde.Y + prograde.W) / 2);
            var sequence = Program.SequenceCanvas!;
            Console.WriteLine($"hud: flight computer {computer.AttitudeMode} tracking {computer.AttitudeTrackTarget}, {prograde.Label} button at {button.X:0},{button.Y:0}, " +
                              $"sequence at {sequence.GetPixelsMin().X:0},{sequence.GetPixelsMin().Y:0} size {sequence.GetPixelsSize().X:0},{sequence.GetPixelsSize().Y:0} offset {sequence.Offset.X:0.000},{sequence.Offset.Y:0.000}, frame {Program.FrameNumber}");
            Console.WriteLine($"hud: altitude shows {Metres("AltitudeDigits"):0} m of {vehicle.NavBallData.Altitude:0} m, speed shows {Metres("VelocityDigits"):0} m/s of {vehicle.NavBallData.Speed:0} m/s, drawn {string.Join(" ", drawn)}");
        }
    }
}
