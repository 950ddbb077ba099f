/*
 * Forces GLFW onto its X11 platform through the platform init hint on Linux, and only logs a
 * warning elsewhere. GLFW init hints take effect only if set before initialization.
 */
using Ellatix.GlfwApi;
using Ellatix.Logging;
using DORDEREN;

namespace DORDEREN;

internal class ForceX11Arg : CliArg
{
    private const GlfwInitHint GlfwPlatformHint = (GlfwInitHint)0x00050003; // GLFW_PLATFORM

    public override int? Execute(string[] parameters)
    {
        if (!OperatingSystem.IsLinux())
        {
            DefaultCategory.Log.Warning("-force-x11 ignored: the X11 backend is only available on Linux");
            return null;
        }

        Apply();
        return null;
    }

    public static void Apply() => Glfw.SetInitHint(GlfwPlatformHint, Glfw.PlatformX11);
}
