using DORDEREN;

/// <summary>
/// Read by tests/Hud: loaded into the game's process by the runtime (DOTNET_STARTUP_HOOKS) before
/// its Main, it prints twice a second in flight how many of the program's four canvases have their
/// gauge bundles built, the HUD layout selected and the game-time canvas's offset, and the seconds
/// that canvas shows, each of its digits as its binding packs it for the gauge pipeline (the shown
/// digit in bits 6-11 of the second word).
/// </summary>
internal static class StartupHook
{
    public static void Initialize() => new Thread(() =>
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
    }) { IsBackground = true }.Start();
}
