namespace Ellatix.GlfwApi;

/// <summary>
/// Values of GLFW's header constants that the bindings name.
/// </summary>
public static class GlfwConstants
{
    public const int DontCare = -1;

    /// <summary>The <see cref="ClientApi"/> hint value for a window with no OpenGL context, as for Vulkan.</summary>
    public const int NoApi = 0;

    public const int ClientApi = 0x00022001;
    public const int ContextVersionMajor = 0x00022002;
    public const int ContextVersionMinor = 0x00022003;
    public const int ContextRevision = 0x00022004;
    public const int ContextRobustness = 0x00022005;
    public const int OpenGlForwardCompat = 0x00022006;
    public const int OpenGlDebugContext = 0x00022007;
    public const int OpenGlProfile = 0x00022008;
    public const int ContextReleaseBehavior = 0x00022009;
    public const int ContextNoError = 0x0002200A;
    public const int ContextCreationApi = 0x0002200B;
}
