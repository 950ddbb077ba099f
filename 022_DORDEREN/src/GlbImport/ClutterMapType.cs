namespace DORDEREN.GlbImport;

/// <summary>
/// The kind of texture map a clutter material's source file holds, from its name's suffix.
/// </summary>
public enum ClutterMapType
{
    Diffuse,
    Normal,
    Pbr,
    Opacity,
    Thickness,
}
