using DORDEREN;
using Xunit;

namespace Tests.Start;

/// <summary>GLFW and the game's statics are process-wide: the start runs alone, once.</summary>
[CollectionDefinition("Start", DisableParallelization = true)]
public class StartCollection;

/// <summary>
/// The start as the README runs it, under Xvfb on lavapipe, from the test's output folder (the
/// Content folder beside it; settings and logs under "My Games" there when no Documents folder
/// exists).
/// </summary>
[Collection("Start")]
public class StartTests
{
    /// <summary>
    /// Settings that skip the start popup, as a player's do once they untick it: the start loads,
    /// starts the last played system and renders its frames until the window closes.
    /// </summary>
    [Fact]
    public void StartRendersTheSystemsFramesAndQuitsWhenTheWindowCloses()
    {
        Directory.CreateDirectory(Constants.DocumentsFolderPath);
        File.WriteAllText(Path.Combine(Constants.DocumentsFolderPath, "settings.toml"), "[system]\nselectSystemOnStart = false\n");

        var systemStarted = false;
        var closer = Task.Run(() =>
        {
            if (!SpinWait.SpinUntil(() => Program.FrameNumber >= 5, TimeSpan.FromMinutes(5)))
                return;
            systemStarted = Universe.CurrentSystem is not null && Popup.AnyOpen;
            Program.GetWindow().ShouldClose = true;
        });

        var exitCode = Program.Main([]);

        Assert.True(closer.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(0, exitCode);
        Assert.True(systemStarted);
        Assert.True(Program.GetRenderer().FrameCount >= 5);
    }
}
