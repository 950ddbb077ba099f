using DORDEREN;
using Xunit;

namespace Tests.Start;

/// <summary>GLFW and the game's statics are process-wide: the start runs alone.</summary>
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
    [Fact]
    public void StartRendersItsFirstScreenAndQuitsWhenTheWindowCloses()
    {
        var firstScreenShown = false;
        var closer = Task.Run(() =>
        {
            if (!SpinWait.SpinUntil(() => Program.FrameNumber >= 5, TimeSpan.FromMinutes(5)))
                return;
            firstScreenShown = Popup.AnyOpen;
            Program.GetWindow().ShouldClose = true;
        });

        var exitCode = Program.Main([]);

        Assert.True(closer.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(0, exitCode);
        Assert.True(firstScreenShown);
        Assert.True(Program.GetRenderer().FrameCount >= 5);
    }
}
