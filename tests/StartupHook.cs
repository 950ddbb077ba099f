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
/// "tests: grid off out of the map" and three seconds later the setting on again; "editor"
/// (tests/Editor): the Parts window's categories with their parts ("tests: category Tanks: UpperTank
/// LowerTank") and the parts with an image, then while the editor is open the parts of the vehicle
/// being built and, while a part is held, where the pointer seats its top connector on the
/// vehicle's free bottom one ("tests: seat at X,Y"), and once a vehicle is launched, each second
/// for ten its situation and how high its bottom stands over the ground.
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
                while (Program.Editor is { } editor)
                {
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
