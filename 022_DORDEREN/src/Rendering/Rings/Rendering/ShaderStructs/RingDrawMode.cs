/*
 * Ring sides to draw, numbered Back 0, Front 1 and Both 2.
 */
namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

public enum RingDrawMode
{
    Back,
    Front,
    Both,
}
