using Ellatix.GlfwApi;
using Ellatix.Numerics;
using Xunit;

namespace Tests.Glfw;

using Glfw = Ellatix.GlfwApi.Glfw;

/// <summary>Runs on Debian's libglfw3 (3.3) under xvfb-run; GLFW is process-wide, as the Start collection's in-process windows are.</summary>
[Xunit.Collection("Start")]
public unsafe class GlfwWindowTests
{
    [Fact]
    public void VulkanWindowOpensReportsItsSizeAndMonitorPollsEventsAndCloses()
    {
        var errors = new List<string>();
        GlfwErrorCallback onError = (code, description) => errors.Add($"{code}: {description}");
        Glfw.ErrorCallback += onError;
        Assert.True(Glfw.Init());
        try
        {
            Glfw.DefaultWindowHints();
            Glfw.WindowHint(GlfwWindowHint.ClientApi, GlfwConstants.NoApi);
            using var window = Glfw.CreateWindow(new GlfwWindow.CreateInfo { Title = "glfw test", Size = new int2(320, 240) });
            Glfw.PollEvents();

            // The window surface needs VK_KHR_surface and the X11 one.
            Assert.True(Glfw.VulkanSupported());
            Glfw.GetRequiredInstanceExtensions(out var extensionCount);
            Assert.Equal(2u, extensionCount);
            Assert.Equal(new int2(320, 240), window.Size);
            Assert.Equal(new int2(320, 240), window.FramebufferSize);
            Assert.True(window.IsWindowed);
            // GLFW 3.3 has no glfwGetWindowTitle; the title reads back all the same.
            Assert.Equal("glfw test", window.Title);
            window.Title = "renamed";
            Assert.Equal("renamed", window.Title);

            var monitor = Glfw.PrimaryMonitor;
            Assert.True(monitor.IsNotNull());
            var mode = monitor.VideoMode;
            Assert.True(mode is { Width: > 0, Height: > 0 });
            Assert.Equal(new int2(mode.Width, mode.Height), monitor.Size);
            Assert.Contains(mode, monitor.VideoModes.ToArray());
            Assert.Equal(monitor.NativeHandle, Glfw.GetMonitors()[0].NativeHandle);

            // An exception in a callback may not unwind through GLFW; it is thrown from PollEvents.
            window.OnSize += (_, _) => throw new InvalidOperationException("from OnSize");
            window.Size = new int2(200, 100);
            var thrown = WaitForException(() => Glfw.PollEvents());
            Assert.Equal("from OnSize", Assert.IsType<AggregateException>(thrown).InnerExceptions[0].InnerException!.Message);
            Assert.Equal(new int2(200, 100), window.Size);
            // So it is from the waiting calls.
            window.Size = new int2(240, 120);
            thrown = WaitForException(() => Glfw.WaitEventsTimeout(0.01));
            Assert.Equal("from OnSize", Assert.IsType<AggregateException>(thrown).InnerExceptions[0].InnerException!.Message);

            // A character beyond the 16-bit range reaches the handlers whole: GLFW hands back the
            // window's own callback, which is called as typing U+1F600 calls it.
            uint typed = 0;
            window.OnChar += (_, codepoint) => typed = codepoint;
            var charCallback = Glfw.PInvoke.SetCharCallback(window, null!);
            Glfw.PInvoke.SetCharCallback(window, charCallback);
            charCallback(null, 0x1F600);
            Assert.Equal(0x1F600u, typed);

            Assert.False(window.ShouldClose);
            window.ShouldClose = true;
            Assert.True(window.ShouldClose);
            Assert.Empty(errors);
        }
        finally
        {
            Glfw.Terminate();
            Glfw.ErrorCallback -= onError;
        }
    }

    private static Exception? WaitForException(Action poll)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                poll();
            }
            catch (Exception e)
            {
                return e;
            }
            Thread.Sleep(10);
        }
        return null;
    }
}
