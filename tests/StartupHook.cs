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
/// "tests: grid off out of the map" and three seconds later the setting on again; "daylight" (tests/Sky): once the
/// Sun rises high over the controlled vehicle "tests: daylight", eight seconds later the Atmosphere setting off ("tests:
/// atmosphere off"), eight more and on again ("tests: atmosphere on"); "bloom" (tests/Sky): both bloom settings off.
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
