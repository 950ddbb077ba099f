using System.Reflection;
using DORDEREN;

/// <summary>
/// Runs inside a game process that a test starts with DOTNET_STARTUP_HOOKS naming this assembly:
/// once the started system has drawn 100 frames, it does what the environment's TESTS_ACT names,
/// as the player does in the windows the ImGui stand-in does not draw, and writes "tests: done"
/// to the game's output. "physicsdebug": the physics debug window's bounding box, colliders and
/// masses ticked; "antialiasing": the settings' anti-aliasing turned off and the renderer rebuilt,
/// as the settings window's Apply and the rebuild it schedules do.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        var act = Environment.GetEnvironmentVariable("TESTS_ACT");
        if (act is null) return;
        new Thread(() =>
        {
            while (Program.FrameNumber < 100) Thread.Sleep(100);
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
            Console.WriteLine($"tests: done at frame {Program.FrameNumber}");
        }) { IsBackground = true }.Start();
    }
}
