using System.Reflection;
using DORDEREN;
using Ellatix.Numerics;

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
/// "tests: grid off out of the map" and three seconds later the setting on again; "chute"
/// (tests/Parachute): the start vehicle dropped 9 km above the ground, its chute armed, time run
/// and the chute's flight printed ("tests: chute State at H m, V m/s, M kg, ρ kg/m3, cda A m2").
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
