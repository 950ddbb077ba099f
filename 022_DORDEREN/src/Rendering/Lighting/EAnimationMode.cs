namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// How the light debugger moves its test lights; the order matches its combo box.
/// </summary>
public enum EAnimationMode
{
    None,
    Orbit,
    Scatter,
    Pulse,
    Wave,
}
