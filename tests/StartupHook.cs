using System.Reflection;
using DORDEREN;

/// <summary>
/// Runs inside a game process that a test starts with DOTNET_STARTUP_HOOKS naming this assembly,
/// doing what the environment's TESTS_ACT names. "hud" (tests/Hud, tests/Input): twice a second in flight it
/// prints how many of the program's four canvases have their gauge bundles built, the HUD layout
/// selected and the game-time canvas's offset, and the seconds that canvas shows, each of its
/// digits as its binding packs it for the gauge pipeline (the shown digit in bits 6-11 of the
/// second word). The others (tests/Start's RenderTests), once the started system has drawn 100
/// frames, write "tests: ready" to the game's output, and three seconds later act, then write
/// "tests: done": "physicsdebug": the physics debug
/// window's bounding box, colliders and masses ticked; "antialiasing": the settings' anti-aliasing
/// turned off and the renderer rebuilt, as the settings window's Apply and the rebuild it schedules do;
/// "crew": where the controlled vehicle's root part, the crew pod, is on the screen ("tests: crew pod
/// at X,Y"), as the part window reckons it; "grid" (tests/Map): six seconds into the map "tests: grid on", three seconds later
/// the interface's map grid setting turned off ("tests: grid off"), and once the map has been left,
/// "tests: grid off out of the map" and three seconds later the setting on again; "portraits"
/// (tests/Crew): with the interface's crew portrait cameras setting on, then off, three seconds
/// after each how many portrait viewports render and where the crew canvas is ("tests: portraits
/// on, 1 rendering, canvas at X,Y size W,H"); "camera" (tests/Camera):
/// twice a second where the main camera is ("tests: camera near ..."); "explode" and "glints" (tests/Camera):
/// the controlled vehicle exploded, and the distant glints counted, as their branches say; "ocean"
/// (tests/Ocean): the ocean's height under the camera and the frames drawn after, then the ocean off.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        var act = Environment.GetEnvironmentVariable("TESTS_ACT");
        if (act is null) return;
        new Thread(act == "hud" ? PrintHud : () =>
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
            else if (act == "antialiasing")
            {
                GameSettings.Current.AntiAliasingMethod = GameSettings.AntiAliasing.Disabled;
                Program.ScheduleRendererRebuild();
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
                Thread.Sleep(1000);
                Console.WriteLine($"tests: {Instances()} instances without glints");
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
            Console.WriteLine($"tests: done at frame {Program.FrameNumber}");
        }) { IsBackground = true }.Start();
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
        }
    }
}
